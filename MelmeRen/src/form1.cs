/*
 * Form1 is the main window and drives the whole test session. The constructor reads autostart.pt,
 * shows LoginDialog and, only when login returns OK, starts CefSharp, takes over the dialog's
 * UniversalTestReader, applies its language and builds the controls and the per-user repository
 * folders. Form1_Shown fills testListView from DbData in order, so a list index is also a DbData
 * index; double-click, Enter or autostart lead to openTest, which downloads, runs, uploads and
 * marks a test according to its status, then may open a follow-up web page. Shared state is
 * universalTestReader, the static repositoryPath and the per-call isSpeedster flag.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices;
using SharpAESCrypt;

namespace MelmeRen
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// True only when autostart.pt holds the text "true"; it makes Form1_Shown open the first
        /// row at once, closes the app after a finished basic-user test and asks for confirmation
        /// on closing.
        /// </summary>
        private Boolean autoStart = false;

        /// <summary>
        /// Set inside openTest from the InfoMediaDialog counters and reset to false at the end of
        /// every openTest call, so one test never carries it into the next.
        /// </summary>
        private Boolean isSpeedster = false;

        /// <summary>
        /// Assigned only on a successful login; it stays null when login is cancelled or fails,
        /// which is why Form1_Shown and FormClosed check it before use.
        /// </summary>
        private UniversalTestReader universalTestReader;

        /// <summary>
        /// Static so RepositoryPath can be read without an instance; it holds "&lt;working
        /// directory&gt;\&lt;repository_name&gt;" once a constructor has reached the
        /// successful-login path, and null before that.
        /// </summary>
        private static String repositoryPath;

        private LoginDialog loginDialog;

        public UniversalTestReader UniversalTestReader
        {
            get { return universalTestReader; }
        }

		public static String RepositoryPath
		{
			get { return repositoryPath; }
		}

		public Form1()
		{
			if (File.Exists("autostart.pt")) {
				String tmp = File.ReadAllText("autostart.pt").Trim();
				
				// The comparison is case-sensitive, so only lowercase "true" (surrounding
				// whitespace is trimmed) turns autostart on; "True" or "1" leave it off.
				if (tmp.CompareTo("true") == 0) {
					autoStart = true;
					// Autostart opens the first test from Form1_Shown without going through the
					// list handlers, so the files that those handlers decrypt before each test are
					// prepared here instead.
					decryptDlls();
				} else {
					autoStart = false;
				}
			} else {
				autoStart = false;
			}

			loginDialog = new LoginDialog(autoStart);
			// Login runs modally before InitializeComponent, so this form has no controls yet
			// while the dialog is open.
			DialogResult dialogResult = loginDialog.ShowDialog(this);

			if (dialogResult == DialogResult.OK)
			{
				// CefSharp is initialized here, once, and only for a successful login;
				// Form1_FormClosed calls Cef.Shutdown as its counterpart.
				CefSharp.Cef.Initialize(new CefSharp.CefSettings()
				{
					// The debugging port (0 = off) is opened only in debug mode.
					RemoteDebuggingPort = Properties.Settings.Default.debug_mode ? 8088 : 0,
					CachePath = "cache"
				});

				loginDialog.addUserToAutoCompleteList();

				// The reader keeps the database connection and DbData loaded by the login dialog;
				// every later method reads tests through it.
				universalTestReader = loginDialog.universalTestReader;

				String language = universalTestReader.GetLanguage();

				// "default" keeps the system culture; any other value is passed to CultureInfo,
				// which throws for a name it does not know, and the exception leaves the
				// constructor.
				if (language.CompareTo("default") != 0)
				{
					System.Globalization.CultureInfo cultureInfo =
						new System.Globalization.CultureInfo(language);
					// Both cultures are set: CurrentCulture for number and date formatting,
					// CurrentUICulture for which localized resources ApplyResources loads.
					System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
					System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;
				}

				// Called after the culture switch so every ApplyResources call in it picks up the
				// chosen language; the Cancel and error paths below never build the controls.
				InitializeComponent();

				// Full-row selection lets a click on any column select the test, which the
				// double-click and popup handlers read through SelectedIndices.
				testListView.FullRowSelect = true;

				repositoryPath = System.IO.Directory.GetCurrentDirectory();
				// Example: working directory C:\App and repository_name "repo" give C:\App\repo;
				// tests later live in C:\App\repo\<user>\<name>_<test_id>.
				repositoryPath = repositoryPath + "\\" + Properties.Settings.Default.repository_name;

				if (!System.IO.Directory.Exists(repositoryPath))
				{
					System.IO.Directory.CreateDirectory(repositoryPath);
				}

				String tmpRepositoryPath = repositoryPath + "\\" + universalTestReader.User;

				if (!System.IO.Directory.Exists(tmpRepositoryPath))
				{
					System.IO.Directory.CreateDirectory(tmpRepositoryPath);
				}
			} else if (dialogResult == DialogResult.Cancel) {
				// Cancel closes the form without any controls, CefSharp or repository folders.
				if (loginDialog != null) { loginDialog.Dispose(); }
				if (universalTestReader != null) { universalTestReader.closeDbConnection(); }
				universalTestReader = null;
				Close();
			} else {
				// Any other dialog result counts as a failed login: the user is told, and a
				// timestamped line is appended to the errors log in the working directory.
				if (loginDialog != null) { loginDialog.Dispose(); }
				MessageBox.Show(
					Properties.Resources.form1_loginError, 
                    Properties.Resources.error_caption,
					MessageBoxButtons.OK,
					MessageBoxIcon.Hand);
				// Log lines use the format "dd.MM.yyyy HH:mm:ss message", the same one used by
				// every other log write in this class.
				File.AppendAllText(Properties.Settings.Default.errorsLogFileName,
				                   DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " +
				                   Properties.Resources.form1_loginError + Environment.NewLine);
				
				universalTestReader = null;
				Close();
			}
			
		}

        /// <summary>
        /// Decrypts three .aes files in opencvTmp into insight.dll, MelmeRenAlgo.dll and Algo.yaml
        /// with SharpAESCrypt.Decrypt(password, input, output). It runs before each test is opened,
        /// so the outputs are written again each time. Any exception is swallowed, and since all
        /// three calls share one try block, the first failure skips the decryptions after it.
        /// </summary>
        private void decryptDlls(){
        	try
			{
				SharpAESCrypt.SharpAESCrypt.Decrypt("DLL_PASSWORD_PLACEHOLDER", Path.GetFullPath("opencvTmp\\tst.aes"), Path.GetFullPath("opencvTmp\\insight.dll"));
				SharpAESCrypt.SharpAESCrypt.Decrypt("DLL_PASSWORD_PLACEHOLDER", Path.GetFullPath("opencvTmp\\pmt.aes"), Path.GetFullPath("opencvTmp\\MelmeRenAlgo.dll"));
				SharpAESCrypt.SharpAESCrypt.Decrypt("DLL_PASSWORD_PLACEHOLDER", Path.GetFullPath("opencvTmp\\tmp.aes"), Path.GetFullPath("opencvTmp\\Algo.yaml"));
			}
        	catch{}
        	
        	// SetAttributes replaces all attributes of the file with Hidden alone; a missing
        	// output, for example after a failed decryption, is skipped.
        	if (System.IO.File.Exists("opencvTmp\\insight.dll")) { System.IO.File.SetAttributes("opencvTmp\\insight.dll", FileAttributes.Hidden); }
			if (System.IO.File.Exists("opencvTmp\\MelmeRenAlgo.dll")) { System.IO.File.SetAttributes("opencvTmp\\MelmeRenAlgo.dll", FileAttributes.Hidden); }
			if (System.IO.File.Exists("opencvTmp\\Algo.yaml")) { System.IO.File.SetAttributes("opencvTmp\\Algo.yaml", FileAttributes.Hidden); }
        
        }        

        /// <summary>
        /// Fills the list once, when the form is first shown, then either opens the first test
        /// (autostart) or may show the welcome dialog; any failure closes the application.
        /// </summary>
        void Form1_Shown(object sender, EventArgs e)
		{
			try {
				if (universalTestReader != null)
				{
					// Rows are added in DbData order, so openTest and refreshListView can use a
					// row index directly as a DbData index.
					foreach(DataRecord testInfo in universalTestReader.DbData)
					{
						// The second argument is an image index into imageList1, so a test's type
						// picks its icon: type 1 shows the image keyed "watchTask64x64.png".
						ListViewItem testInfoItem = new ListViewItem(testInfo.name, testInfo.type);
						// A separate bold Font is created for each row and applied to the name
						// column only.
						System.Drawing.Font boldFont = new System.Drawing.Font(testInfoItem.Font, System.Drawing.FontStyle.Bold);
						testInfoItem.SubItems[0].Font = boldFont;
						// The four sub-items fill columns 2 to 5 in this order (status, type,
						// duration, deadline); refreshListView rewrites the same SubItems indices
						// 1 to 4.
						testInfoItem.SubItems.Add(universalTestReader.GetTestStatusString(testInfo.status));
						testInfoItem.SubItems.Add(universalTestReader.GetTestTypeString(testInfo.type));
						testInfoItem.SubItems.Add(testInfo.duration);
						testInfoItem.SubItems.Add(testInfo.deadline);
						testListView.Items.Add(testInfoItem);
					}

					// CreateDirectory does nothing when the folder already exists, so this is
					// harmless after the constructor created it.
					System.IO.Directory.CreateDirectory(repositoryPath + "\\" + universalTestReader.User);

					// Autostart always works on row 0; the DLL decryption it needs already ran in
					// the constructor.
					if(autoStart){
						openTest(0);
					} else {
						if (Properties.Settings.Default.welcomeDialogShow)
						{
							StartupDialog startupDialog = new StartupDialog();
							startupDialog.StartPosition = FormStartPosition.CenterParent;
							startupDialog.ShowDialog(this);
							startupDialog.Dispose();
						}	
					}
				}
			} catch (DirectoryNotFoundException) {
				// A missing directory gets its own localized message; the database connection is
				// closed before the form closes.
				MessageBox.Show(Properties.Resources.directory_error,
			                Properties.Resources.error_caption, 
			                MessageBoxButtons.OK, 
			                MessageBoxIcon.Hand);
				if (universalTestReader != null)
                {
                    universalTestReader.closeDbConnection();
                }
				Close();
			} catch (Exception e2) {
				// Any other failure shows the raw exception message and logs it with its stack
				// trace before closing.
				MessageBox.Show(e2.Message,
	                Properties.Resources.error_caption, 
	                MessageBoxButtons.OK, 
	                MessageBoxIcon.Hand);
				File.AppendAllText(Properties.Settings.Default.errorsLogFileName,
				                   DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + 
				                   e2.Message + " " + e2.StackTrace + Environment.NewLine);
				if (universalTestReader != null)
				{
					universalTestReader.closeDbConnection();
				}
				Close();
			}
		}

		void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Close();
		}


		void testWebcamToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Each dialog in these menu handlers is modal, so the main window is blocked until it
			// closes.
			WebCamTestDialog webCamTestDialog = new WebCamTestDialog();
			webCamTestDialog.ShowDialog(this);
			webCamTestDialog.Dispose();
		}

		void playRecordedVideoToolStripMenuItem_Click(object sender, EventArgs e)
		{
			OpenFileDialog openFileDialog = new OpenFileDialog();
			// The file dialog starts in "<repository>\<user>\<rec_video_folder_name>"; AVI files
			// are listed first, with an all-files option.
			openFileDialog.InitialDirectory = repositoryPath + "\\" + universalTestReader.User + 
				                                         "\\" + Properties.Settings.Default.rec_video_folder_name;
			openFileDialog.Multiselect = false;
			openFileDialog.Filter = "AVI files (*.avi)|*.avi|All files (*.*)|*.*";

			String recVideo;

			if (openFileDialog.ShowDialog() == DialogResult.OK)
			{
				recVideo = openFileDialog.FileName;
			}
			else
			{
				recVideo = null;
			}

			// Nothing is played when the file dialog is cancelled.
			if (recVideo != null)
			{
				PlayRecordedVideoDialog playRecordedVideoDialog = new PlayRecordedVideoDialog(recVideo);
				playRecordedVideoDialog.ShowDialog(this);
				playRecordedVideoDialog.Dispose();
			}
		}

        /// <summary>
        /// Lets the user pick the capture device. FindVideoInputandList writes device names
        /// separated by '|' into the buffer; "CamA|CamB|" splits into two entries because empty
        /// entries are dropped. No devices or any exception shows the same no-webcam error and logs
        /// it.
        /// </summary>
        void selectWebcamManualyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                StringBuilder deviceNames = new StringBuilder(1000);
                OpenCVCamera.FindVideoInputandList(deviceNames);
                String tmp = deviceNames.ToString();

                String[] deviceList = tmp.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (deviceList.Length > 0)
                {
                    WebCamSelectDialog webCamSelectDialog = new WebCamSelectDialog(deviceList);
                   
                    if (webCamSelectDialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // The chosen id is saved into the user settings, so it persists across
                        // runs.
                        Properties.Settings.Default.webCamId = webCamSelectDialog.SelectedWebcamId;
                        Properties.Settings.Default.Save();
                    }
                }
                else
                {
                    MessageBox.Show(
                        Properties.Resources.noWebcamError,
                        Properties.Resources.error_caption,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Hand);

					File.AppendAllText(Properties.Settings.Default.errorsLogFileName,
				                   DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + 
				                   Properties.Resources.noWebcamError + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                MessageBox.Show(
                    Properties.Resources.noWebcamError,
                    Properties.Resources.error_caption,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
 
				File.AppendAllText(Properties.Settings.Default.errorsLogFileName,
				                   DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + 
				                   Properties.Resources.noWebcamError + Environment.NewLine);
           }
            
        }

		void aboutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			AboutBox1 aboutBox1 = new AboutBox1();
			aboutBox1.ShowDialog(this);
		}		

		/// <summary>
		/// UseShellExecute lets Windows resolve a short name such as "firefox" to the installed
		/// program; the URL is wrapped in quotes so it reaches the browser as one argument.
		/// Process.Start throws when the name cannot be resolved, and the callers rely on that
		/// exception to fall back to other browsers.
		/// </summary>
		void startBrowserProcess(String browser, String url)
		{
			ProcessStartInfo proc = new ProcessStartInfo();
            proc.UseShellExecute = true;
            proc.FileName = browser;
            proc.Arguments = "\"" + url + "\"";
            Process.Start(proc);
		}
		
		/// <summary>
		/// Handles one test by its row index. It proceeds only while the current time is not past
		/// the test's deadline, then branches on status: NEW downloads and unpacks the test and
		/// marks it READY; READY runs it and uploads results; DONE only shows a message. Both list
		/// handlers and autostart call it.
		/// </summary>
		void openTest(int selectedIndex)
		{
			DateTime loginTime = DateTime.Now;

			if (loginTime.CompareTo(universalTestReader.GetDeadline(selectedIndex)) <= 0)
			{
				int testStatus = universalTestReader.DbData[selectedIndex].status;
				// A plain concatenation of ftp_path and the record's path, so the separator
				// between them must come from one of the two values.
				String testTmpFolderPath = Properties.Settings.Default.ftp_path + universalTestReader.DbData[selectedIndex].path;
				// Example: name "Shop" with test_id 42 gives the folder "Shop_42" and the archive
				// "Shop_42.zip" beside it in the user's folder.
				String testName = universalTestReader.DbData[selectedIndex].name + "_" + universalTestReader.DbData[selectedIndex].test_id;
				String testFolderPath = repositoryPath + "\\" + universalTestReader.User + "\\" + testName;

				if (!Directory.Exists(testFolderPath))
				{
					Directory.CreateDirectory(testFolderPath);
				}

				// Create video folder
				String videoFolderPath = testFolderPath + "\\" + Properties.Settings.Default.rec_video_folder_name;
				if (!Directory.Exists(videoFolderPath)) { Directory.CreateDirectory(videoFolderPath); }

				String fileZipPath = repositoryPath + "\\" + universalTestReader.User + "\\" + testName + ".zip";

				// Check of the test folder contains files.
				// If the test folder contains files, delete zip file and folder test
				// This action make the folder empty so download and unzip process can start
				String[] files = System.IO.Directory.GetFiles(testFolderPath);

				// Per-test logs live in the test's video folder, unlike the global log in the
				// working directory.
				String errorsLogPath = videoFolderPath + "\\" + Properties.Settings.Default.errorsLogFileName;
				String warningsLogPath = videoFolderPath + "\\" + Properties.Settings.Default.warningsLogFileName;

				// A NEW test is only downloaded here; running it needs a second open once it is
				// READY. If the download dialog is not OK, the status stays NEW.
				if (testStatus == UniversalTestReader.STATUS_NEW)
				{

					if (files.Length > 0)
					{
						try
						{
							// Leftover files from an earlier attempt are removed so the archive
							// unpacks into an empty folder; a failed deletion is logged and the
							// download still goes ahead.
							universalTestReader.DeleteFile(fileZipPath);
							universalTestReader.DeleteFile(testFolderPath);
						}
						catch (Exception e)
						{
							File.AppendAllText(Properties.Settings.Default.errorsLogFileName,
					                   DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " Info: " + 
					                   e.Message + e.StackTrace + Environment.NewLine);
						}
					}

					// This ProgressBarDialog form is given the remote folder and the local zip
					// path; an OK result is taken to mean the archive is in place for UnzipFile.
					ProgressBarDialog dialog = new ProgressBarDialog(selectedIndex, universalTestReader, testTmpFolderPath, fileZipPath);
					if (dialog.ShowDialog(this) == DialogResult.OK)
					{
						universalTestReader.UnzipFile(fileZipPath);
						// Status, list row and start date are updated only after a successful
						// unzip.
						universalTestReader.SetTestStatus(selectedIndex, UniversalTestReader.STATUS_READY);
						refreshListView(selectedIndex);
						universalTestReader.SetTestStartDate(selectedIndex);
					}
					dialog.Dispose();
				}
				else if (testStatus == UniversalTestReader.STATUS_READY)
				{
					// A READY test whose local folder is empty is fetched again; its status is not
					// changed here.
					if (files.Length == 0)
					{
						ProgressBarDialog dialog = new ProgressBarDialog(selectedIndex, universalTestReader, testTmpFolderPath, fileZipPath);
						if (dialog.ShowDialog(this) == DialogResult.OK)
						{
							universalTestReader.UnzipFile(fileZipPath);
						}
						dialog.Dispose();
					}

					bool dialogOK = false;
					// Blocks the UI thread for 100 ms before the results path is read.
					System.Threading.Thread.Sleep(100);

					String resultsPath = universalTestReader.getRecPath(videoFolderPath);

                    int[] stimuliIds = new int[0];

					// A relative name, so the file sits in the working directory: test_id 42 gives
					// "stimuliIds_42.bin". It is written after an unfinished basic-user run and
					// deleted after a finished one.
					String fileAllStimuliIds = "stimuliIds_" + universalTestReader.DbData[selectedIndex].test_id + ".bin";

                    bool syncUploaderExists = false;
                    Process[] processList = Process.GetProcesses();
                    
                    foreach(Process tmpProc in processList)
                    {
                        	// ProcessName normally has no ".exe" suffix, so both forms are
                        	// checked; the loop stops at the first match, leaving the flag true.
                        	syncUploaderExists = (tmpProc.ProcessName.CompareTo("SyncUploader.exe") == 0 || tmpProc.ProcessName.CompareTo("SyncUploader") == 0);
                        
                            if (syncUploaderExists)
                            {
                                break;
                            }
                    }

                    if (!syncUploaderExists)
                    {
                        // The uploader gets five quoted arguments: ftp path, video folder, user,
                        // test name and test id. It is started only when none is running, so an
                        // uploader already running keeps the arguments it was started with.
                        Process syncUploader = new Process();
                        syncUploader.StartInfo.FileName = "SyncUploader.exe";
                        syncUploader.StartInfo.Arguments = "\"" + Properties.Settings.Default.ftp_path +
                                                      "\" \"" + videoFolderPath + "\" \"" +
                                                      universalTestReader.User + "\" \"" +
                                                      universalTestReader.DbData[selectedIndex].name + "\" \"" +
                                                      universalTestReader.DbData[selectedIndex].test_id + "\"";
                        syncUploader.StartInfo.CreateNoWindow = true;
                        syncUploader.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        syncUploader.Start();
                    }

                    int[] calibPointsIds = universalTestReader.GetGroupStimuli(selectedIndex);
					// The test itself runs inside this modal dialog; its attempt count, start
					// task, stimulus ids and web-task counters are read back after it closes.
					InfoMediaDialog infoDialog = new InfoMediaDialog(testFolderPath, resultsPath, universalTestReader.InsightCode,
					                                                 universalTestReader.DbData[selectedIndex].test_id,
					                                                 universalTestReader.DbData[selectedIndex].name,
					                                                 universalTestReader.DbData[selectedIndex].attempt_count,
					                                                 universalTestReader.UserType,
					                                                 universalTestReader.DbData[selectedIndex].start_task_name,
					                                                 calibPointsIds);

					DialogResult result = infoDialog.ShowDialog(this);

					

					// Both outcomes store the attempt count and start task in the database for all
					// users except LIVE_USER, and in memory for everyone; the result only decides
					// dialogOK.
					if (result == DialogResult.OK)
					{
						if(universalTestReader.UserType != UniversalTestReader.LIVE_USER){
							universalTestReader.SetAttemptCount(selectedIndex, infoDialog.AttemptCount);
							universalTestReader.SetStartTask(selectedIndex, infoDialog.StartTaskName);
							
						}
						universalTestReader.DbData[selectedIndex].start_task_name = infoDialog.StartTaskName;
						
						dialogOK = true;
					}
					else
					{
						if(universalTestReader.UserType != UniversalTestReader.LIVE_USER){
							universalTestReader.SetAttemptCount(selectedIndex, infoDialog.AttemptCount);
							universalTestReader.SetStartTask(selectedIndex, infoDialog.StartTaskName);
						}
						universalTestReader.DbData[selectedIndex].start_task_name = infoDialog.StartTaskName;

						dialogOK = false;
					}

                    // Read before Dispose, since the dialog's properties are used after it closes.
                    stimuliIds = infoDialog.AllStimuliIds.ToArray();
                    
                    // Example: WebTaskCounter 3 with NonSpeedsterCounter 1 sets speedster, 3 with
                    // 2 does not; 1 with 0 sets it, 1 with 1 does not; 0 web tasks never do.
                    if(infoDialog.WebTaskCounter > 1){
						if(infoDialog.NonSpeedsterCounter <= 1){
							isSpeedster = true;
						}
					} else if(infoDialog.WebTaskCounter == 1 && infoDialog.NonSpeedsterCounter == 0){
						isSpeedster = true;
					}
					
                    infoDialog.Dispose();

					System.Threading.Thread.Sleep(100);

					if(dialogOK == true){
						// Only BASIC_USER results are uploaded and marked done; for other user
						// types a finished run ends here, with no status change or web link.
						if (universalTestReader.UserType == UniversalTestReader.BASIC_USER)
                        {
                        	System.Threading.Thread.Sleep(100);
                        	
                            universalTestReader.SetTestResultsPath(selectedIndex);
                            // This ProgressBarDialog form is given every subfolder of the results
                            // path; its dialog result is not checked before the test is marked
                            // done.
                            ProgressBarDialog progressBarDialog = 
	                                                 new ProgressBarDialog(selectedIndex, universalTestReader, 
	                                                                            System.IO.Directory.GetDirectories(resultsPath));
	                        progressBarDialog.ShowDialog(this);
	                        
	                       	universalTestReader.IncTotalTestsDone();
							universalTestReader.SetTestEndDate(selectedIndex);
							
                            universalTestReader.SetTestStatus(selectedIndex, UniversalTestReader.STATUS_DONE);
                            refreshListView(selectedIndex);

                            // The final stimulus order is stored, and the partial order saved by
                            // an earlier unfinished run is no longer needed.
                            universalTestReader.SetStimuliOrder(stimuliIds);
							
                            if (File.Exists(fileAllStimuliIds)) { File.Delete(fileAllStimuliIds); }

							MessageBox.Show(this, Properties.Resources.form1_info1,
                                            Properties.Resources.info_caption,
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Asterisk);

                            String webPageLink = "";
							// Speedster runs are flagged in the database and get the speedster
							// link; all others get the panel link.
							if(isSpeedster){
								universalTestReader.setSpeedster(selectedIndex);
								webPageLink = universalTestReader.GetSpeedsterLink();
							} else {
								webPageLink = universalTestReader.GetPanelLink();
							}

							int auxPanelId = universalTestReader.GetAuxPanelId();
								
							if (webPageLink.Trim().Length > 0)
							{
								// The user name is appended as a query parameter without URL
								// encoding: "…/p?id=5" becomes "…/p?id=5&pt_user=u1", while "…/p"
								// becomes "…/p?pt_user=u1".
								if (webPageLink.Contains("?"))
								{
									webPageLink = webPageLink.Trim() + "&" + "pt_user=" + universalTestReader.User;
								}
								else
								{
									webPageLink = webPageLink.Trim() + "?" + "pt_user=" + universalTestReader.User;
								}
								
								// Outside 113 to 116 the browser is chosen from the stored tester
								// browser string. The checks run in order, so a string containing
								// both "msie" and "opera" goes to Opera, and one containing both
								// "chrome" and "safari" goes to Chrome.
								if(auxPanelId < 113 || auxPanelId > 116){
									
									bool linkOpened = false;
									
									try
									{
										String testerBrowser = universalTestReader.GetTesterBrowser();
										if (testerBrowser.Trim().Length > 0)
										{
											if (testerBrowser.ToLower().Contains("msie") && !testerBrowser.ToLower().Contains("opera"))
											{
												startBrowserProcess("iexplore",webPageLink);
												linkOpened = true;
												
											}
											else if (testerBrowser.ToLower().Contains("firefox"))
											{
												startBrowserProcess("firefox",webPageLink);
												linkOpened = true;
											}
											else if (testerBrowser.ToLower().Contains("chrome"))
											{
												 startBrowserProcess("chrome",webPageLink);
												 linkOpened = true;
												
											}
											else if (testerBrowser.ToLower().Contains("safari"))
											{
												startBrowserProcess("safari",webPageLink);
												linkOpened = true;
											}
											else if (testerBrowser.ToLower().Contains("opera"))
											{
												startBrowserProcess("opera",webPageLink);
												linkOpened = true;
											}
											else if (testerBrowser.ToLower().Contains("netscape"))
											{
												startBrowserProcess("netscape",webPageLink);
												linkOpened = true;
											}
											else
											{
												// With an unrecognized browser string, Internet
												// Explorer is used only if it is already running.
												bool iExplorerExist = false;
											    Process[] proclist = Process.GetProcesses();
											    foreach (Process tmpProc in proclist)
											    {
											        iExplorerExist = (tmpProc.ProcessName.CompareTo("iexplore.exe") == 0 || 
											                          tmpProc.ProcessName.CompareTo("iexplore") == 0);
											        
											        if (iExplorerExist)
											        {
											            break;
											        }
											    }
											    if (iExplorerExist)
											    {
											        startBrowserProcess("iexplore",webPageLink);
											        linkOpened = true;
											    }
											    else
											    {
											        linkOpened = false;
											        // Throwing here reaches the catch below, which shows
											        // the link in BrowserDialog; a failing
											        // startBrowserProcess call ends up there the same
											        // way.
											        throw new Exception("Unknown browser!");
											    }
											}
										}
										else
										{
											linkOpened = false;
											throw new Exception("Unknown browser!");
										}
									}
									catch
									{
										if (!linkOpened)
										{
											BrowserDialog browserDialog = new BrowserDialog(webPageLink);
											browserDialog.ShowDialog(this);
										}
									}		
									
								} else {
									// In the 113 to 116 range the link is sent to every kind of
									// browser already running, once per kind thanks to the flags;
									// continue skips the remaining checks for that process.
									bool iExplorerIsOpen = false;
									bool firefoxIsOpen = false;
									bool chromeIsOpen = false;
									bool operaIsOpen = false;
									bool safariIsOpen = false;
									bool linkOpened = false;
		
									try
									{
										Process[] proclist = Process.GetProcesses();
		
										foreach (Process tmpProc in proclist)
										{
											if (tmpProc.ProcessName.CompareTo("iexplore.exe") == 0 || tmpProc.ProcessName.CompareTo("iexplore") == 0)
											{
												if (!iExplorerIsOpen)
												{
				                                    startBrowserProcess("iexplore",webPageLink);
				                                    
													linkOpened = true;
													iExplorerIsOpen = true;
													continue;
												}
											}
		
											if (tmpProc.ProcessName.CompareTo("firefox.exe") == 0 || tmpProc.ProcessName.CompareTo("firefox") == 0)
											{
												if (!firefoxIsOpen)
												{
													startBrowserProcess("firefox",webPageLink);
		                                            
													linkOpened = true;
													firefoxIsOpen = true;
													continue;
												}
											}
		
											if (tmpProc.ProcessName.CompareTo("chrome.exe") == 0 || tmpProc.ProcessName.CompareTo("chrome") == 0)
											{
												if (!chromeIsOpen)
												{
													startBrowserProcess("chrome",webPageLink);
		                                            
													linkOpened = true;
													chromeIsOpen = true;
													continue;
												}
											}
		
											if (tmpProc.ProcessName.CompareTo("opera.exe") == 0 || tmpProc.ProcessName.CompareTo("opera") == 0)
											{
												if (!operaIsOpen)
												{
													startBrowserProcess("opera",webPageLink);
		                                            
													linkOpened = true;
													operaIsOpen = true;
													continue;
												}
											}
		
											if (tmpProc.ProcessName.CompareTo("safari.exe") == 0 || tmpProc.ProcessName.CompareTo("safari") == 0)
											{
												if (!safariIsOpen)
												{
		                                            startBrowserProcess("safari",webPageLink);
		                                            
													linkOpened = true;
													safariIsOpen = true;
												}
											}
										}
		
										// When no browser is running, all five are tried in turn
										// and each failure is ignored, so several may open. If all
										// five fail no exception escapes, and no BrowserDialog is
										// shown.
										if (!linkOpened)
										{
											try
											{
												startBrowserProcess("iexplore",webPageLink);
												
												linkOpened = true;
											}
											catch
											{
											}
		
											try
											{
												startBrowserProcess("firefox",webPageLink);
												
												linkOpened = true;
											}
											catch
											{
											}
		
											try
											{
												startBrowserProcess("chrome",webPageLink);
												
												linkOpened = true;
											}
											catch
											{
											}
		
											try
											{
												startBrowserProcess("opera",webPageLink);
												
												linkOpened = true;
											}
											catch
											{
											}
											
											try
											{
												startBrowserProcess("safari",webPageLink);
												
												linkOpened = true;
											}
											catch
											{
											}
										}
									}
									catch (Exception e)
									{
										// Only failures outside the individual launch attempts,
										// such as listing processes, reach this catch.
										File.AppendAllText(errorsLogPath, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " Info: " + e.Message + e.StackTrace + Environment.NewLine);
										if (!linkOpened)
										{
											BrowserDialog browserDialog = new BrowserDialog(webPageLink);
											browserDialog.ShowDialog(this);
										}
									}									
								}
							}
							
							// Delete downloaded archive
							try {
								// The downloaded archive is removed only after a completed run; a
								// failure is logged to the test's errors log.
								universalTestReader.DeleteFile(fileZipPath);
							} catch (Exception e) {
								File.AppendAllText(errorsLogPath, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " Info: " + e.Message + e.StackTrace + Environment.NewLine);
							}
							
							// In autostart mode the application closes after one completed test.
							if(autoStart){
								if (universalTestReader != null)
								{
									universalTestReader.closeDbConnection();
								}
								Close();
							}
                        }
					} else {
						// An unfinished run leaves the status READY, so the test can be opened
						// again.
						MessageBox.Show(this, Properties.Resources.form1_info2,
                                        Properties.Resources.info_caption,
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Asterisk);
						File.AppendAllText(errorsLogPath, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " Info: " + Properties.Resources.form1_info2 + Environment.NewLine);
						if (universalTestReader.UserType == UniversalTestReader.BASIC_USER)
                        {	
                        	// The stimulus ids shown so far are saved with BinaryFormatter, and
                        	// the partial results are uploaded through the same progress dialog
                        	// used for completed runs.
                        	FileStream fileStimuliIds = File.Open(fileAllStimuliIds, FileMode.Create);
                            BinaryFormatter binaryFormatter = new BinaryFormatter();
                            binaryFormatter.Serialize(fileStimuliIds, infoDialog.AllStimuliIds);
                            fileStimuliIds.Close();
							
                            universalTestReader.SetTestResultsPath(selectedIndex);
                            ProgressBarDialog progressBarDialog = 
	                                                 new ProgressBarDialog(selectedIndex, universalTestReader, 
	                                                                            System.IO.Directory.GetDirectories(resultsPath));
	                        progressBarDialog.ShowDialog(this);
	                        
                            refreshListView(selectedIndex);
                        }
					}
				}
				else if (testStatus == UniversalTestReader.STATUS_DONE)
				{
					MessageBox.Show(this, Properties.Resources.form1_info1,
                                    Properties.Resources.info_caption,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Asterisk);
				}
			}
			else
			{
				// Shown when the current time is past the test's deadline; nothing is downloaded
				// or run.
				MessageBox.Show(this, Properties.Resources.form1_info3,
                                Properties.Resources.info_caption,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Asterisk);
			}
			// Runs on every path through openTest, including the deadline and DONE cases.
			isSpeedster = false;
		}

		void refreshListView(int selectedIndex)
		{
			// Out-of-range indices are ignored, so a stale index cannot throw here.
			if (selectedIndex > -1 && selectedIndex < testListView.Items.Count)
			{
				int status = universalTestReader.DbData[selectedIndex].status;
				testListView.Items[selectedIndex].SubItems[1].Text = universalTestReader.GetTestStatusString(status);
				int type = universalTestReader.DbData[selectedIndex].type;
				testListView.Items[selectedIndex].SubItems[2].Text = universalTestReader.GetTestTypeString(type);

				testListView.Items[selectedIndex].SubItems[3].Text = universalTestReader.DbData[selectedIndex].duration;
				testListView.Items[selectedIndex].SubItems[4].Text = universalTestReader.DbData[selectedIndex].deadline;

				testListView.Refresh();
			}
		}

		/// <summary>
		/// Decrypts the helper files and opens the selected test; any exception is shown and
		/// logged, and the window stays open.
		/// </summary>
		void testListView_DoubleClick(object sender, EventArgs e)
		{
			try
			{
				if (testListView.SelectedItems.Count > 0)
				{
					int selectedIndex = testListView.SelectedIndices[0];
					decryptDlls();
					openTest(selectedIndex);
				}
			}
			catch (Exception exception)
			{
				MessageBox.Show(exception.Message,
                                    Properties.Resources.error_caption,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Hand);
				File.AppendAllText(Properties.Settings.Default.errorsLogFileName,
				                   DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + 
				                   exception.Message + " " + exception.StackTrace + Environment.NewLine);
			}
		}

		void testListView_KeyPress(object sender, KeyPressEventArgs e)
		{	
			try
			{
				// Only Enter opens a test; other keys are ignored.
				if (e.KeyChar == (char) Keys.Enter)
				{
					if (testListView.SelectedItems.Count > 0)
					{
						int selectedIndex = testListView.SelectedIndices[0];
						decryptDlls();
						openTest(selectedIndex);
					}
				}
			}
			catch (Exception exception)
			{
				MessageBox.Show(exception.Message,
                                    Properties.Resources.error_caption,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Hand);
				File.AppendAllText(Properties.Settings.Default.errorsLogFileName,
				                   DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + 
				                   exception.Message + " " + exception.StackTrace + Environment.NewLine);
			}
		}

		/// <summary>
		/// A right-click on a row selects it (MultiSelect is off, so this replaces the previous
		/// selection) and opens the popup at the click point; a click on empty space does nothing.
		/// </summary>
		void testListView_MouseClick(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				try
				{
					ListViewItem item = testListView.GetItemAt(e.X, e.Y);
					if (item != null)
					{
						item.Selected = true;
						popupMenu.Show(testListView, e.Location);
					}
				}
				catch (Exception exception)
				{
					MessageBox.Show(exception.Message,
                                        Properties.Resources.error_caption,
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Hand);
					File.AppendAllText(Properties.Settings.Default.errorsLogFileName,
				                   DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + 
				                   exception.Message + " " + exception.StackTrace + Environment.NewLine);
				}
			}
		}

		/// <summary>
		/// Returns the test's description, or an empty string when it is null, so the message box
		/// always gets text.
		/// </summary>
		String getTestInfo(int selectedIndex)
		{
			String testDescription = universalTestReader.DbData[selectedIndex].test_description;

			if (testDescription != null)
			{
				return testDescription;
			}

			return "";
		}

		void popupMenuInfoItem_Click(object sender, EventArgs e)
		{
			try
			{
				if (testListView.SelectedItems.Count > 0)
				{
					int selectedIndex = testListView.SelectedIndices[0];
					MessageBox.Show(this, getTestInfo(selectedIndex),
                                        Properties.Resources.info_caption,
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Asterisk);
				}
			}
			catch (Exception exception)
			{
				MessageBox.Show(exception.Message,
                                    Properties.Resources.error_caption,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Hand);
				File.AppendAllText(Properties.Settings.Default.errorsLogFileName,
				                   DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + 
				                   exception.Message + " " + exception.StackTrace + Environment.NewLine);
			}
		}
		
		/// <summary>
		/// Kills every process named CefSharp.BrowserSubprocess on the machine, whichever
		/// application started it.
		/// </summary>
		void killChromium(){
			bool chromiumIsOpen = false;
    		
    		Process[] proclist = Process.GetProcesses();

			foreach (Process tmpProc in proclist)
			{
				chromiumIsOpen = (tmpProc.ProcessName.CompareTo("CefSharp.BrowserSubprocess.exe") == 0 ||
								  tmpProc.ProcessName.CompareTo("CefSharp.BrowserSubprocess") == 0);
				
				if (chromiumIsOpen)
				{
					tmpProc.Kill();
				}													
			}
		}

		/// <summary>
		/// Closes the database connection, shuts CefSharp down, then disposes the form and ends the
		/// message loop.
		/// </summary>
		void Form1_FormClosed(object sender, FormClosedEventArgs e)
		{
			if (universalTestReader != null)
			{
				universalTestReader.closeDbConnection();
			}
			
			CefSharp.Cef.Shutdown();
			
			Dispose();
            Application.Exit();
		}
		
		void Form1_FormClosing(object sender, FormClosingEventArgs e){
			// Autostart always works on the first row, so its status decides whether closing needs
			// confirmation.
			// A tester with no tests has no first row; nothing then needs confirmation.
			int testStatus = universalTestReader.DbData.Length > 0 ? universalTestReader.DbData[0].status : UniversalTestReader.STATUS_DONE;
			// Only a user-initiated close is questioned; closes from code or from Windows proceed
			// without the prompt.
			if(autoStart && testStatus!=UniversalTestReader.STATUS_DONE && e.CloseReason == CloseReason.UserClosing){
				DialogResult result = MessageBox.Show(Properties.Resources.form1CloseWarning, 
			                                          Properties.Resources.warning_caption,
			                                          MessageBoxButtons.YesNo,
			                                          MessageBoxIcon.Question);
			    // Yes lets the form close; any other answer cancels the close.
			    if(result == DialogResult.Yes){
			    	e.Cancel = false;
			    } else {
			    	e.Cancel = true;
			    }
			}
		}	
	}
}
