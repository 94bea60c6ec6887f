/*
 * Runs one long job on a background thread behind a marquee progress dialog, then closes the
 * dialog with OK when the job finishes or Abort when it throws. Each constructor stores the inputs
 * for one kind of job and sets progressBarType. When the form is shown, ProgressBarDialog_Shown
 * opens the shared named mutex and starts runProgress, which picks its branch from that type. FTP
 * transfers are serialized through the mutex, heat-map jobs render images through createHeatMap,
 * and the free-browsing job splits recorded CSV files into per-URL segments through
 * splitGazeFilesAndWriteFreeBrowsingStimuli and writeToNewFiles. Results come back through public
 * fields, DialogResult and the errors log, and Close is marshalled to the thread whose context was
 * captured at construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MelmeRen
{
    public partial class ProgressBarDialog : System.Windows.Forms.Form
    {
        private const int CP_NOCLOSE_BUTTON = 0x200; //prevent dialog to close with ALT + F4, no system menu close option

        /// <summary>
        /// Job kinds. Each constructor sets exactly one of these into progressBarType, and
        /// runProgress uses it to choose its branch and the fields it reads.
        /// </summary>
        public const int DOWNLOAD_PROGRESS_BAR = 0;
        public const int UPLOAD_PROGRESS_BAR = 1;
        public const int UPLOAD_LOGS_PROGRESS_BAR = 2;
        public const int CALIBRATION_PROGRESS_BAR = 3;
        public const int WATCHTASK_HEATMAP_PROGRESS_BAR = 4;
        public const int CLICKTASK_HEATMAP_PROGRESS_BAR = 5;
        public const int CALIBTEST_HEATMAP_PROGRESS_BAR = 6;
        public const int CHROMIUM_PROGRESS_BAR = 7;
        public const int FREEBROWSING_UPLOAD_PROGRESS_BAR = 8;
        public const int FINISHING_TEST_PROGRESS_BAR = 9;

        /// <summary>
        /// Named system-wide mutex "FTP_MUTEX", opened in ProgressBarDialog_Shown. The three FTP
        /// branches of runProgress hold it for the whole transfer, so transfers from every dialog
        /// or process using the same name run one at a time.
        /// </summary>
        private Mutex ftpMutex;
        /// <summary>
        /// Context that is current when the constructor runs. runProgress posts Close through it so
        /// the form is closed on that thread and not on the worker thread.
        /// </summary>
        private SynchronizationContext synchronizationContext;
        private int progressBarType;

        /// <summary>
        /// Inputs for the download, upload, log-upload and finishing jobs. serverPath is stored
        /// only by the download constructor and set to null by the upload constructor.
        /// </summary>
        private UniversalTestReader universalTestReader;
        private string serverPath;
        private string localPath;
        private int selectedTestIndex;

        /// <summary>
        /// Output folder for the heat-map jobs. Images are saved here as JPEG files.
        /// </summary>
        private string activeDir;

        /// <summary>
        /// Source dialogs. Only the one that matches progressBarType is set, and runProgress reads
        /// only that one.
        /// </summary>
        private ImageMediaDialog imd;
        private ClickableImageMediaDialog cimd;
        private TestCalibrationMediaDialog tcmd;
        private WebTaskMediaDialog wtmd;
        private bool isChromiumLoading;

        private int imageStartIndex;

        /// <summary>
        /// Outputs of the calibration job. They are written before a nonzero error code throws, so
        /// a caller can read them even when DialogResult is Abort.
        /// </summary>
        public double calib_RE_mean;
        public int calib_RE_outliers_count;
        /// <summary>
        /// Path of the log that splitGazeFilesAndWriteFreeBrowsingStimuli appends its own errors
        /// to. This is separate from the settings log used by runProgress.
        /// </summary>
        public string errorsLog;
        public string outputName;
        public string dir;
        public string[] localResultsDirNames;

        protected override CreateParams CreateParams
        {
            get
            {
                // OR-ing keeps every class style from the base form and only adds the no-close
                // flag.
                CreateParams cp = base.CreateParams;
                cp.ClassStyle = cp.ClassStyle | CP_NOCLOSE_BUTTON;
                return cp;
            }
        }

        /// <summary>
        /// Returns the existing mutex with this name if one is open anywhere on the system. If
        /// opening it throws for any reason, it creates a new one that is not initially owned, so
        /// the caller still gets an unowned handle either way.
        /// </summary>
        private Mutex createMutex(string mutexName)
        {
            try
            {
                // try to open it - if another process has it, then we will get an exception
                return Mutex.OpenExisting(mutexName);
            }
            catch
            {
                return new Mutex(false, mutexName);
            }
        }

        /// <summary>
        /// Calibration job. It takes no inputs, and the two result fields start at zero so they
        /// hold defined values if calibration never writes them.
        /// </summary>
        public ProgressBarDialog()
        {
            InitializeComponent();

            label1.Text = Properties.Resources.progressBarDialog_calibrating_label;

            synchronizationContext = SynchronizationContext.Current;
            progressBarType = CALIBRATION_PROGRESS_BAR;

            calib_RE_mean = 0.0;
            calib_RE_outliers_count = 0;
        }

        /// <summary>
        /// Watch-task heat-map job. runProgress later reads imd.HeatMasks, Images and ImageNames as
        /// lists of the same length, matched by index.
        /// </summary>
        public ProgressBarDialog(ImageMediaDialog im, string dir, int startIndex)
        {
            InitializeComponent();

            label1.Text = Properties.Resources.progressBarDialog_analysing_label;

            imd = im;
            activeDir = dir;
            imageStartIndex = startIndex;

            synchronizationContext = SynchronizationContext.Current;
            progressBarType = WATCHTASK_HEATMAP_PROGRESS_BAR;
        }

        /// <summary>
        /// Click-task heat-map job. It works the same way as the watch-task job, but reads from
        /// cimd.
        /// </summary>
        public ProgressBarDialog(ClickableImageMediaDialog ci, string dir, int startIndex)
        {
            InitializeComponent();

            label1.Text = Properties.Resources.progressBarDialog_analysing_label;

            cimd = ci;
            activeDir = dir;
            imageStartIndex = startIndex;

            synchronizationContext = SynchronizationContext.Current;
            progressBarType = CLICKTASK_HEATMAP_PROGRESS_BAR;
        }

        /// <summary>
        /// Calibration-test job. It stamps a marker on each of tcmd's heat masks and saves them.
        /// </summary>
        public ProgressBarDialog(TestCalibrationMediaDialog tc, string dir)
        {
            InitializeComponent();

            label1.Text = Properties.Resources.progressBarDialog_analysing_label;

            tcmd = tc;
            activeDir = dir;

            synchronizationContext = SynchronizationContext.Current;
            progressBarType = CALIBTEST_HEATMAP_PROGRESS_BAR;
        }

        /// <summary>
        /// Download job. runProgress hands selectedIndex and locPath to the reader while it holds
        /// the FTP mutex.
        /// </summary>
        public ProgressBarDialog(int selectedIndex, UniversalTestReader reader, string serPath, string locPath)
        {
            InitializeComponent();

            label1.Text = Properties.Resources.progressBarDialog_downloading_label;

            universalTestReader = reader;
            serverPath = serPath;
            localPath = locPath;
            selectedTestIndex = selectedIndex;

            synchronizationContext = SynchronizationContext.Current;
            progressBarType = DOWNLOAD_PROGRESS_BAR;
        }

        /// <summary>
        /// Upload job. isTestComplete chooses between uploading the whole test folder and uploading
        /// only the logs, and it also chooses the label.
        /// </summary>
        public ProgressBarDialog(int selectedIndex, UniversalTestReader reader, string locPath, Boolean isTestComplete)
        {
            InitializeComponent();

            universalTestReader = reader;
            localPath = locPath;
            serverPath = null;
            selectedTestIndex = selectedIndex;

            synchronizationContext = SynchronizationContext.Current;

            if (isTestComplete)
            {
                label1.Text = Properties.Resources.progressBarDialog_uploading_label;
                progressBarType = UPLOAD_PROGRESS_BAR;
            }
            else
            {
                label1.Text = Properties.Resources.progressBarDialog_uploading_log_label;
                progressBarType = UPLOAD_LOGS_PROGRESS_BAR;
            }
        }

        /// <summary>
        /// Browser job. webTaskLoading decides whether runProgress waits for the first page to load
        /// or for the browser to be disposed.
        /// </summary>
        public ProgressBarDialog(WebTaskMediaDialog webTask, bool webTaskLoading)
        {
            InitializeComponent();

            isChromiumLoading = webTaskLoading;

            if (isChromiumLoading)
            {
                label1.Text = Properties.Resources.chromium_load_text;
            }
            else
            {
                label1.Text = Properties.Resources.chromium_closing_text;
            }

            wtmd = webTask;

            synchronizationContext = SynchronizationContext.Current;
            progressBarType = CHROMIUM_PROGRESS_BAR;
        }

        /// <summary>
        /// Free-browsing upload job. It splits wtmd's recorded CSV files by visited URL into dir.
        /// output is passed on as the task name, and errLog receives errors from the split.
        /// </summary>
        public ProgressBarDialog(UniversalTestReader reader, WebTaskMediaDialog webTask, string output, string dir, string errLog)
        {
            InitializeComponent();

            label1.Text = Properties.Resources.progressBarDialog_freebrowsing_upload_label;

            universalTestReader = reader;
            wtmd = webTask;
            errorsLog = errLog;

            outputName = output;
            this.dir = dir;

            synchronizationContext = SynchronizationContext.Current;
            progressBarType = FREEBROWSING_UPLOAD_PROGRESS_BAR;
        }

        /// <summary>
        /// Finishing job. It hands the local result folder names to the reader for the selected
        /// test.
        /// </summary>
        public ProgressBarDialog(int selectedIndex, UniversalTestReader reader, string[] dirNames)
        {
            InitializeComponent();

            label1.Text = Properties.Resources.progressBarDialog_finishing_test_label;
            
            universalTestReader = reader;
            selectedTestIndex = selectedIndex;
            localResultsDirNames = dirNames;

            synchronizationContext = SynchronizationContext.Current;
            progressBarType = FINISHING_TEST_PROGRESS_BAR;
        }

        /// <summary>
        /// The work starts on Shown, not in a constructor, so the dialog is already on screen when
        /// the thread begins and the mutex exists before any branch waits on it.
        /// </summary>
        private void ProgressBarDialog_Shown(object sender, EventArgs e)
        {
            // Opened here on every show. Dispose releases it when the form is disposed.
            ftpMutex = createMutex("FTP_MUTEX");

            Thread progressThread = new Thread(new ThreadStart(this.runProgress));
            progressThread.IsBackground = true; //closes the thread when the form is closed

            // When a reader is present and its language is anything other than "default", that
            // culture is given to the worker thread. Resource strings and formatting produced
            // during the job then follow the test's language and not the UI thread's language.
            if (universalTestReader != null)
            {
                string selected_language = universalTestReader.GetLanguage();

                if (selected_language.CompareTo("default") != 0)
                {
                    System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(selected_language);
                    progressThread.CurrentCulture = ci;
                    progressThread.CurrentUICulture = ci;
                }
            }

            progressThread.Start();
        }

        /// <summary>
        /// Fits img inside a w by h box while keeping its aspect ratio, and centres it along the
        /// axis that has spare room. For example, a 200x100 image in a 400x400 box gives scaleh 4
        /// and scalew 2. Width is the tighter axis, so the height becomes 100*2=200, diffh is
        /// (400-200)/2=100, and the result is (0,100,400,200).
        /// </summary>
        private Rectangle getScaledRectangle(Image img, int w, int h)
        {
            double scaleh = (double)h / img.Height;
            double scalew = (double)w / img.Width;

            Rectangle dest = new Rectangle();

            // Both offsets are computed up front, but each branch below uses only one of them.
            int diffh = (int)((h - img.Height * scalew) / 2);
            int diffw = (int)((w - img.Width * scaleh) / 2);

            if (scalew < scaleh)
                dest = new Rectangle(0, diffh, w, (int)(img.Height * scalew));
            else
                dest = new Rectangle(diffw, 0, (int)(img.Width * scaleh), h);

            return dest;
        }

        /// <summary>
        /// Draws img fitted into a canvas the size of mask. It then paints every mask pixel that is
        /// not pure black on top, in its own colour at alpha 160, so the picture stays visible
        /// underneath. Black mask pixels leave the picture untouched.
        /// </summary>
        private Bitmap createHeatMap(Bitmap mask, Image img, int index)
        {
            Bitmap heatmap = new Bitmap(mask.Width, mask.Height);
            Graphics g = Graphics.FromImage(heatmap);

            //setting graphics render configs
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.HighQuality;

            // The picture goes down first so the mask overlay is blended over it and not hidden by
            // it.
            g.DrawImage(img, getScaledRectangle(img, mask.Width, mask.Height)); 

            // r walks columns (x) and c walks rows (y), matching GetPixel(x, y) and
            // FillRectangle(x, y).
            for (int r = 0; r < mask.Width; r++)
            {
                for (int c = 0; c < mask.Height; c++)
                {
                    Color color = mask.GetPixel(r, c);
                    if (color.R != 0 || color.G != 0 || color.B != 0)
                    {
                        //applying constant alpha channel to all pixels
                        SolidBrush brush = new SolidBrush(Color.FromArgb(160, color));
                        g.FillRectangle(brush, r, c, 1, 1);
                    }
                }
            }

            // An index of -1 means no marker. Otherwise a 7x7 black square is centred on the
            // corrected homography point for that index. x and y start at 3 and are passed by ref,
            // so the square stays inside the canvas if the call leaves them unchanged.
            if (index != -1)
            {
                int x = 3;
                int y = 3;

                TesterAlgo.returnCorrectedHomographyPoints(index, ref x, ref y);
                g.FillRectangle(Brushes.Black, x - 3, y - 3, 7, 7);
            }

            g.Dispose();
            return heatmap;
        }
        
        /// <summary>
        /// Returns the leading number of the last line in the file that contains a semicolon,
        /// raised to at least normalizedStartTimestamp. If no line contains a semicolon it returns
        /// 0 with no clamping. For example, a last data line "830;..." with start 1000 gives 1000,
        /// while "1500;..." gives 1500.
        /// </summary>
        private int getLastNormalizedTimestampInFile(int normalizedStartTimestamp, string newFilePath)
        {
            int lastTimestamp = 0;
            StreamReader streamReader = new StreamReader(File.OpenRead(newFilePath));
            string line = streamReader.ReadLine();
            string lastLine = null;

            while (line != null)
            {
                // Only lines with a semicolon count, so a trailing blank or header-like line
                // without one does not hide the last data row.
                if (line.IndexOf(";") >= 0) lastLine = line;
                line = streamReader.ReadLine();
            }

            if (lastLine != null)
            {
                int nextColumn = lastLine.IndexOf(";");
                lastTimestamp = int.Parse(lastLine.Substring(0, nextColumn));
                if (lastTimestamp < normalizedStartTimestamp) lastTimestamp = normalizedStartTimestamp;
            }

            streamReader.Close();

            return lastTimestamp;
        }

        /// <summary>
        /// Appends lines from streamReader to newFilePath, starting with the already-read line,
        /// until a timestamp exceeds maxTimestamp. Each written timestamp is rebased as timestamp -
        /// lastTimestamp + offsetTimestamp. The first line past the limit is not written; its
        /// timestamp goes into lastTimestamp and the line is returned, so the next call starts from
        /// it. Returns null at end of stream or when there is no reader.
        /// </summary>
        private String writeToNewFiles(Boolean isVirtualShopping, StreamReader streamReader, string line, string newFilePath, int maxTimestamp, int normalizedStartTimestamp, ref int lastTimestamp)
        {
            if (streamReader != null)
            {
                Boolean MaxTimestampNotExceeded = true;
                int offsetTimestamp = 0;

                int i = 1;
                string numberedFilePath = "";

                // Virtual shopping: when the target already exists, it walks the chain of suffixed
                // names. Each suffix is added to the previous name, so a.csv leads to a_1.csv and
                // then a_1_2.csv. The offset is taken from the last existing file in the chain,
                // and new lines also go to the first free name. Otherwise the offset comes only
                // from the existing target.
                if (isVirtualShopping)
                {
                    if (File.Exists(newFilePath))
                    {
                        numberedFilePath = newFilePath;

                        do
                        {
                            offsetTimestamp = getLastNormalizedTimestampInFile(normalizedStartTimestamp, numberedFilePath);

                            int positionBeforeExtensionName = numberedFilePath.LastIndexOf(".");
                            if (positionBeforeExtensionName > 0)
                            {
                                String beforeExt = numberedFilePath.Substring(0, positionBeforeExtensionName);
                                String ext = numberedFilePath.Substring(positionBeforeExtensionName);
                                numberedFilePath = beforeExt + "_" + i + ext;
                                i++;
                            }
                        } while (File.Exists(numberedFilePath));
                    }
                }
                else
                {
                    if (File.Exists(newFilePath))
                    {
                        offsetTimestamp = getLastNormalizedTimestampInFile(normalizedStartTimestamp, newFilePath);
                    }
                }

                while (line != null && MaxTimestampNotExceeded)
                {
                    int nextColumn = line.IndexOf(";");
                    int timestamp = int.Parse(line.Substring(0, nextColumn));

                    if (timestamp <= maxTimestamp)
                    {
                        line = (timestamp - lastTimestamp + offsetTimestamp) + line.Substring(nextColumn);
                        File.AppendAllText(newFilePath, line + Environment.NewLine);
                        if (numberedFilePath != "")
                        {
                            File.AppendAllText(numberedFilePath, line + Environment.NewLine);
                        }
                        line = streamReader.ReadLine();
                    }
                    else
                    {
                        MaxTimestampNotExceeded = false;
                        lastTimestamp = timestamp;
                    }
                }

                return line;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Splits the recorded gaze, corrected-gaze, emotions and clicks files into one segment per
        /// URL visit. Each existing file is renamed to *_old.csv and read from there. The data up
        /// to timestamps[0] is written back under the original name. Segment i, up to
        /// timestamps[i], is tied to urls[i-1], and the last URL takes everything that remains. The
        /// Owner must be an InfoMediaDialog because its TestId picks the reader row.
        /// </summary>
        public void splitGazeFilesAndWriteFreeBrowsingStimuli(List<int> timestamps, List<String> urls, List<int> normalizedStartTimestamps, string resultsDir, string gazeFilePath, 
            string correctedGazeFilePath, string emotionsFilePath, string clicksFilePath, string taskName, Boolean isVirtualShopping)
        {
            string gazeFilePathOld = resultsDir + "\\" + Path.GetFileNameWithoutExtension(gazeFilePath) + "_old.csv";
            string correctedGazeFilePathOld = resultsDir + "\\" + Path.GetFileNameWithoutExtension(correctedGazeFilePath) + "_old.csv";
            string emotionsFilePathOld = resultsDir + "\\" + Path.GetFileNameWithoutExtension(emotionsFilePath) + "_old.csv";
            string clicksFilePathOld = resultsDir + "\\" + Path.GetFileNameWithoutExtension(clicksFilePath) + "_old.csv";
            // The stimuli are registered for the test being run, found by its id among the tester's tests.
            int key = Array.FindIndex(universalTestReader.DbData, d => d.test_id == ((InfoMediaDialog)Owner).TestId);

            StreamReader gazeStreamReader = null, correctedGazeStreamReader = null, emotionsStreamReader = null, clicksStreamReader = null;

            try
            {
                string gazeLine = null, correctedGazeLine = null, emotionsLine = null, clicksLine = null;
                int lastGazeTimestamp = 0, lastCorrectedGazeTimestamp = 0, lastEmotionsTimestamp = 0, lastClicksTimestamp = 0;

                // With no timestamps, nothing is renamed or written.
                if (timestamps.Count > 0)
                {

                    if (File.Exists(gazeFilePath))
                    {
                        // Any earlier _old copy is deleted first, because File.Move does not
                        // replace an existing target.
                        if (File.Exists(gazeFilePathOld))
                        {
                            File.Delete(gazeFilePathOld);
                        }
                        File.Move(gazeFilePath, gazeFilePathOld);

                        gazeStreamReader = new StreamReader(gazeFilePathOld);
                        gazeLine = gazeStreamReader.ReadLine();
                        // The first segment goes back into the original file path. Files that did
                        // not exist keep a null reader, and writeToNewFiles then returns null for
                        // them in every later call.
                        gazeLine = writeToNewFiles(isVirtualShopping, gazeStreamReader, gazeLine, gazeFilePath, timestamps[0], normalizedStartTimestamps[0], ref lastGazeTimestamp);
                    }


                    if (File.Exists(correctedGazeFilePath))
                    {
                        if (File.Exists(correctedGazeFilePathOld))
                        {
                            File.Delete(correctedGazeFilePathOld);
                        }
                        File.Move(correctedGazeFilePath, correctedGazeFilePathOld);

                        correctedGazeStreamReader = new StreamReader(correctedGazeFilePathOld);
                        correctedGazeLine = correctedGazeStreamReader.ReadLine();
                        correctedGazeLine = writeToNewFiles(isVirtualShopping, correctedGazeStreamReader, correctedGazeLine, correctedGazeFilePath, timestamps[0], normalizedStartTimestamps[0], ref lastCorrectedGazeTimestamp);
                    }

                    
                    if (File.Exists(emotionsFilePath))
                    {
                        if (File.Exists(emotionsFilePathOld))
                        {
                            File.Delete(emotionsFilePathOld);
                        }
                        File.Move(emotionsFilePath, emotionsFilePathOld);

                        emotionsStreamReader = new StreamReader(emotionsFilePathOld);
                        emotionsLine = emotionsStreamReader.ReadLine();
                        emotionsLine = writeToNewFiles(isVirtualShopping, emotionsStreamReader, emotionsLine, emotionsFilePath, timestamps[0], normalizedStartTimestamps[0], ref lastEmotionsTimestamp);
                    }


                    if (File.Exists(clicksFilePath))
                    {
                        if (File.Exists(clicksFilePathOld))
                        {
                            File.Delete(clicksFilePathOld);
                        }
                        File.Move(clicksFilePath, clicksFilePathOld);

                        clicksStreamReader = new StreamReader(clicksFilePathOld);
                        clicksLine = clicksStreamReader.ReadLine();
                        clicksLine = writeToNewFiles(isVirtualShopping, clicksStreamReader, clicksLine, clicksFilePath, timestamps[0], normalizedStartTimestamps[0], ref lastClicksTimestamp);
                    }

                    string urlOutputName;

                    string gazeOutputFilePath = "";
                    string correctedGazeOutputFilePath = "";
                    string emotionsOutputFilePath = "";
                    string clicksOutputFilePath = "";

                    for (int i = 1; i < timestamps.Count; i++)
                    {
                        // The reader registers or reuses a stimulus for this URL and returns its
                        // output name. When the name is empty the segment is not written here. Its
                        // lines stay pending and are written into the next segment that does get a
                        // name.
                        urlOutputName = universalTestReader.InsertOrSpliceFreeBrowsingStimuli(key, urls[i - 1], i, taskName);
                        if (urlOutputName != "")
                        {
                            gazeOutputFilePath = resultsDir + "\\" + urlOutputName + ".csv";
                            correctedGazeOutputFilePath = resultsDir + "\\" + urlOutputName + "_corrected.csv";
                            emotionsOutputFilePath = resultsDir + "\\" + urlOutputName + "_emotions.csv";
                            clicksOutputFilePath = resultsDir + "\\" + urlOutputName + "_click.csv";

                            gazeLine = writeToNewFiles(isVirtualShopping, gazeStreamReader, gazeLine, gazeOutputFilePath, timestamps[i], normalizedStartTimestamps[i], ref lastGazeTimestamp);
                            correctedGazeLine = writeToNewFiles(isVirtualShopping, correctedGazeStreamReader, correctedGazeLine, correctedGazeOutputFilePath, timestamps[i], normalizedStartTimestamps[i], ref lastCorrectedGazeTimestamp);
                            emotionsLine = writeToNewFiles(isVirtualShopping, emotionsStreamReader, emotionsLine, emotionsOutputFilePath, timestamps[i], normalizedStartTimestamps[i], ref lastEmotionsTimestamp);
                            clicksLine = writeToNewFiles(isVirtualShopping, clicksStreamReader, clicksLine, clicksOutputFilePath, timestamps[i], normalizedStartTimestamps[i], ref lastClicksTimestamp);
                        }
                    }

                    urlOutputName = universalTestReader.InsertOrSpliceFreeBrowsingStimuli(key, urls[timestamps.Count - 1], timestamps.Count, taskName);
                    if (urlOutputName != "")
                    {

                        gazeOutputFilePath = resultsDir + "\\" + urlOutputName + ".csv";
                        correctedGazeOutputFilePath = resultsDir + "\\" + urlOutputName + "_corrected.csv";
                        emotionsOutputFilePath = resultsDir + "\\" + urlOutputName + "_emotions.csv";
                        clicksOutputFilePath = resultsDir + "\\" + urlOutputName + "_click.csv";

                        // int.MaxValue as the limit takes every remaining line, so nothing is left
                        // in the old files for the last URL.
                        writeToNewFiles(isVirtualShopping, gazeStreamReader, gazeLine, gazeOutputFilePath, int.MaxValue, normalizedStartTimestamps[timestamps.Count - 1], ref lastGazeTimestamp);
                        writeToNewFiles(isVirtualShopping, correctedGazeStreamReader, correctedGazeLine, correctedGazeOutputFilePath, int.MaxValue, normalizedStartTimestamps[timestamps.Count - 1], ref lastCorrectedGazeTimestamp);
                        writeToNewFiles(isVirtualShopping, emotionsStreamReader, emotionsLine, emotionsOutputFilePath, int.MaxValue, normalizedStartTimestamps[timestamps.Count - 1], ref lastEmotionsTimestamp);
                        writeToNewFiles(isVirtualShopping, clicksStreamReader, clicksLine, clicksOutputFilePath, int.MaxValue, normalizedStartTimestamps[timestamps.Count - 1], ref lastClicksTimestamp);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + ex.Message + Environment.NewLine + ex.StackTrace + Environment.NewLine);
            }
            finally
            {
                // The readers are closed here whether the split succeeded or threw, which releases
                // the *_old.csv files.
                if (gazeStreamReader != null) gazeStreamReader.Close();
                if (correctedGazeStreamReader != null) correctedGazeStreamReader.Close();
                if (emotionsStreamReader != null) emotionsStreamReader.Close();
                if (clicksStreamReader != null) clicksStreamReader.Close();
            }
        }

        /// <summary>
        /// Worker-thread body. It runs the job chosen by progressBarType, then sets DialogResult
        /// and closes the form through synchronizationContext. TesterAlgoException is reported as a
        /// warning and any other exception as an error. Both are logged and end with Abort.
        /// </summary>
        private void runProgress()
        {
            try
            {
                int candidatesCount = 0;
                // Local accumulator passed by ref to doCalibrate. It is copied into the field of
                // the same name only after the call returns.
                double calib_RE_mean = 0.0;

                //do progress bar task
                if (progressBarType == DOWNLOAD_PROGRESS_BAR)
                {
                    // Each FTP transfer holds the named mutex for its whole run, and the release
                    // in finally runs even if the transfer throws.
                    this.ftpMutex.WaitOne();
                    try
                    {
                        universalTestReader.downloadTestFile(selectedTestIndex, localPath);
                    }
                    finally
                    {
                        this.ftpMutex.ReleaseMutex();
                    }
                }
                else if (progressBarType == UPLOAD_PROGRESS_BAR)
                {
                    this.ftpMutex.WaitOne();
                    try
                    {
                        universalTestReader.uploadTestFolder(selectedTestIndex, localPath);
                    }
                    finally
                    {
                        this.ftpMutex.ReleaseMutex();
                    }
                }
                else if (progressBarType == UPLOAD_LOGS_PROGRESS_BAR)
                {
                    this.ftpMutex.WaitOne();
                    try
                    {
                        universalTestReader.uploadLogs(selectedTestIndex, localPath);
                    }
                    finally
                    {
                        this.ftpMutex.ReleaseMutex();
                    }
                }
                else if (progressBarType == CALIBRATION_PROGRESS_BAR)
                {
                    System.Threading.Thread.Sleep(1000);
                    // The debug setting is passed to the calibration routine as 1 or 0.
                    int debug_calib = Properties.Settings.Default.debug_mode == true ? 1 : 0;
                    int errCode = TesterAlgo.doCalibrate(1, debug_calib, ref candidatesCount, ref calib_RE_mean);

                    this.calib_RE_mean = calib_RE_mean;
                    this.calib_RE_outliers_count = candidatesCount;

                    // Any nonzero code becomes a TesterAlgoException, which the first catch
                    // reports as a warning, not an error.
                    if (errCode != 0)
                        throw new TesterAlgoException(errCode);
                }
                else if (progressBarType == WATCHTASK_HEATMAP_PROGRESS_BAR)
                {
                    for (int i = 0; i < imd.HeatMasks.Count; i++)
                    {
                        // createHeatMaps wins when both settings are on. With neither set, the
                        // loop saves nothing. The createOnlyHeatMaps branch saves the raw mask
                        // without the underlying image.
                        if (Properties.Settings.Default.createHeatMaps)
                        {
                            using (Bitmap heatMap = createHeatMap(imd.HeatMasks[i], imd.Images[i], -1))
                            {
                                heatMap.Save(activeDir + "\\" + imd.ImageNames[i] + ".jpg", ImageFormat.Jpeg);
                            }
                        }
                        else if (Properties.Settings.Default.createOnlyHeatMaps)
                        {
                            imd.HeatMasks[i].Save(activeDir + "\\" + imd.ImageNames[i] + ".jpg", ImageFormat.Jpeg);
                        }
                    }
                }
                else if (progressBarType == CLICKTASK_HEATMAP_PROGRESS_BAR)
                {
                    for (int i = 0; i < cimd.HeatMasks.Count; i++)
                    {
                        if (Properties.Settings.Default.createHeatMaps)
                        {
                            using (Bitmap heatMap = createHeatMap(cimd.HeatMasks[i], cimd.Images[i], -1))
                            {
                                heatMap.Save(activeDir + "\\" + cimd.ImageNames[i] + ".jpg", ImageFormat.Jpeg);
                            }
                        }
                        else if (Properties.Settings.Default.createOnlyHeatMaps)
                        {
                            cimd.HeatMasks[i].Save(activeDir + "\\" + cimd.ImageNames[i] + ".jpg", ImageFormat.Jpeg);
                        }
                    }
                }
                else if (progressBarType == CALIBTEST_HEATMAP_PROGRESS_BAR)
                {
                    // x and y are set to 3 once and then passed by ref on each pass, so each point
                    // starts from the previous one's values.
                    int x = 3;
                    int y = 3;

                    for (int i = 0; i < tcmd.HeatMasks.Count; i++)
                    {
                        TesterAlgo.returnCorrectedHomographyPoints(i, ref x, ref y);
                        // The gray 7x7 square is drawn straight onto the source mask, so tcmd's
                        // bitmap is changed as well as the saved file img_i.jpg.
                        Graphics g = Graphics.FromImage(tcmd.HeatMasks[i]);
                        g.FillRectangle(Brushes.Gray, x - 3, y - 3, 7, 7);

                        tcmd.HeatMasks[i].Save(activeDir + "\\img_" + i + ".jpg", ImageFormat.Jpeg);
                        g.Dispose();
                    }
                }
                else if (progressBarType == CHROMIUM_PROGRESS_BAR)
                {
                    if (isChromiumLoading)
                    {
                        // Polls every 10 ms with no time limit, so the dialog stays open until the
                        // browser reports the awaited state.
                        while (!wtmd.firstPageLoaded())
                        {
                            System.Threading.Thread.Sleep(10);
                        }
                    }
                    else
                    {
                        while (!wtmd.isBrowserDisposed())
                        {
                            System.Threading.Thread.Sleep(10);
                        }
                    }
                }
                else if (progressBarType == FREEBROWSING_UPLOAD_PROGRESS_BAR)
                {
                    splitGazeFilesAndWriteFreeBrowsingStimuli(wtmd.UrlTimestamps, wtmd.Urls, wtmd.UrlNormalizedStartTimestamps, dir, wtmd.CsvFilePath, wtmd.CsvCorrectedFilePath, wtmd.CsvEmotionFilePath, wtmd.CsvClickFilePath, outputName, wtmd.isVirtualShopping);
                }
                else if (progressBarType == FINISHING_TEST_PROGRESS_BAR)
                {
                    universalTestReader.SetAllStimuliResultsPaths(selectedTestIndex, localResultsDirNames);
                }
                
                // DialogResult is set before Close. Send is synchronous, so the worker waits until
                // the UI thread has closed the form.
                System.Threading.Thread.Sleep(10);

                DialogResult = DialogResult.OK;
                this.synchronizationContext.Send(delegate { Close(); }, null);
            }
            catch (TesterAlgoException e)
            {
                // A throwaway top-most form owns the message box so that it appears above other
                // windows. The form is disposed right after the box is dismissed.
                Form trashForm = new Form();
                trashForm.TopMost = true;

                MessageBox.Show(trashForm, e.Message, Properties.Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                trashForm.Dispose();

                // Appended to the log file named in settings with a dd.MM.yyyy HH:mm:ss timestamp,
                // the message and the stack trace.
                File.AppendAllText(Properties.Settings.Default.errorsLogFileName, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + e.Message + " " + e.StackTrace + Environment.NewLine);

                DialogResult = DialogResult.Abort;
                this.synchronizationContext.Send(delegate { Close(); }, null);
            }
            catch (Exception e)
            {
                // The same reporting path as above, but with the error caption and icon, for every
                // exception that is not a TesterAlgoException.
                Form trashForm = new Form();
                trashForm.TopMost = true;

                MessageBox.Show(trashForm, e.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                trashForm.Dispose();

                File.AppendAllText(Properties.Settings.Default.errorsLogFileName, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + e.Message + " " + e.StackTrace + Environment.NewLine);

                DialogResult = DialogResult.Abort;
                this.synchronizationContext.Send(delegate { Close(); }, null);
            }
        }
    }
}
