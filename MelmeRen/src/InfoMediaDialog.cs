/*
 * Runs a scripted test session as a full-screen form. It loads an XML script from the test folder,
 * keeps an index into the script's top-level elements, and on each Next or Previous click hands
 * the element at that index to processElement. Info elements are shown in the picture box here.
 * Calibration, test calibration, task and survey elements each open their own modal dialog, and
 * the image, click, video and web tasks also grade the gaze data and start an uploader when they
 * succeed. The outcome of each step decides what comes next: moving on, jumping to a remembered
 * task, or stepping back before the last live info screen to try again. State carried between
 * steps lives in fields: the last calibration's flags, the resume index for a partly shown
 * stimulus list, attempt counters and the stimulus ids collected so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Threading;
using System.Timers;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace MelmeRen
{
    public partial class InfoMediaDialog : Form
    {
        #region Region Variables
        /// <summary>
        /// Every stimulus id gathered for this test, including earlier runs. The constructor loads
        /// it from the per-test binary file, and it grows each time a task finishes without error
        /// or warning. AllStimuliIds hands out this same list instance.
        /// </summary>
        private List<int> allStimuliIds;
        /// <summary>
        /// Ids added through addStimuliId while the current task runs. A task that ends cleanly
        /// moves them into allStimuliIds and clears this list. A failed or warned task leaves them
        /// here.
        /// </summary>
        private List<int> stimuliIds;

        /// <summary>
        /// Flags of the most recent calibration element, both false until one runs. Every later
        /// test calibration and task must carry the same online_analysis value as
        /// isCalibrationOnline. A test calibration adds a _clickable suffix to its folder when
        /// isCalibrationClickable is set.
        /// </summary>
        private bool isCalibrationClickable;
        private bool isCalibrationOnline;
        private SynchronizationContext synchronizationContext;

        /// <summary>
        /// Background thread running the reader's camCheckForever loop. It is created only when
        /// nowebcam.pt doesn't switch the camera off. Being a background thread, it doesn't keep
        /// the process alive, and FormClosed ends the loop through stopCamCheck.
        /// </summary>
        private Thread webCamCheckThread;
        private WebCamReader webCamReader;

        /// <summary>
        /// Top-level script elements in document order. currentXmlElementIndex points into this
        /// list. It is -1 when the script has no elements, and getNextXmlElement can push it to
        /// Count, one past the end.
        /// </summary>
        private List<XmlElement> xmlElements;
        private int currentXmlElementIndex;

        /// <summary>
        /// Passed unchanged to every CalibrationMediaDialog.
        /// </summary>
        private String insightCode;
        /// <summary>
        /// localPath is the test folder holding the script and media files. localResultsPath
        /// receives task results, survey CSV files and most of the per-run logs.
        /// </summary>
        private String localPath;
        private String localResultsPath;

        /// <summary>
        /// Starts from the caller's value. It grows when a non-info step run by Next fails. A
        /// failing testcalibration_main stops sending the user back once it reaches
        /// basic_user_max_attempt_count.
        /// </summary>
        private int attemptCount;
        /// <summary>
        /// Index within imageElements at which the next task dialog starts. At 0 the task's
        /// children are read, and shuffled, afresh. A failed or warned image, click, video or
        /// recorder task stores its dialog's ActiveImageIndex here, so the retry resumes in the
        /// same list at the same item.
        /// </summary>
        private int imageStartIndex;
        /// <summary>
        /// Compared with UniversalTestReader.LIVE_USER. It decides whether task results go straight
        /// into localResultsPath or into a subfolder per task, and which of the two test
        /// calibration flows runs.
        /// </summary>
        private int testerType;
        /// <summary>
        /// Counts free-browsing web tasks whose dialog reports isSpeedsterTask as false.
        /// </summary>
        private int nonSpeedsterCounter;
        /// <summary>
        /// Counts webtask elements reached by processElement. The count is taken before the element
        /// is checked, so a web task that later throws is still counted.
        /// </summary>
        private int webTaskCounter;
        /// <summary>
        /// True after a test calibration is accepted, and set false again by a failed test
        /// calibration or task. While it is true, both navigation buttons step over elements marked
        /// optional="true".
        /// </summary>
        private bool isCalibrationOk;

        /// <summary>
        /// Full log paths, set in the constructor. The error and warning logs sit under the folder
        /// named by rec_video_folder_name inside the test folder. The main, sequence, data cleaning
        /// and hLog files sit in the results folder.
        /// </summary>
        private string errorsLog;
        private string warningsLog;
        private string mainLog;
        private string hLog;
        /// <summary>
        /// Emptied in the constructor. Each calibration that gets past its progress dialog appends
        /// a CALIBRATION line.
        /// </summary>
        private string sequenceFilePath;

        /// <summary>
        /// Set before every close that the code starts itself, so FormClosing lets that close
        /// through without asking. While it is false, any close asks the user to confirm ending the
        /// test.
        /// </summary>
        private Boolean regularClose;

        /// <summary>
        /// Raised by warnings from tasks and from non-live test calibrations. A test calibration
        /// that follows a cleanly finished task resets it to 0 through dummyMode. While the count
        /// is below basic_user_max_attempt_count, a non-live test calibration warning is also shown
        /// in a message box.
        /// </summary>
        private int basicUserAttemptCount;
        /// <summary>
        /// Set when a task finishes cleanly. The next testcalibration element clears it and resets
        /// basicUserAttemptCount, so each block of tasks counts its warnings from zero.
        /// </summary>
        private bool dummyMode;
        /// <summary>
        /// Child elements of the task being run. They are kept across retries, so a resumed task
        /// (imageStartIndex above 0) shows the same, already shuffled, order instead of a new one.
        /// </summary>
        private List<XmlElement> imageElements;

        /// <summary>
        /// Output name of the task to return to after a main test calibration. It is also appended
        /// to calibration_main and testcalibration_main outputs. It is updated when Next has just
        /// run a task successfully, and emptied at every normal end of the script.
        /// </summary>
        private String startTaskName;

        private System.Timers.Timer screenshotTimer;
        /// <summary>
        /// Part of the stimuli ids file name, and the key for every credit count update.
        /// </summary>
        private int testId;
        private string testName;

        private Size formSize;
        private Size clientSizeRect;
        private Size prevButtonSize;
        private Size nextButtonSize;
        private Size panel1Size;
        private Size pictureBox1Size;
        private Point prevButtonLoc;
        private Point nextButtonLoc;
        private Point panel1Loc;
        private Point pictureBox1Loc;

        /// <summary>
        /// Screen size used for the form and handed to each task dialog. The width is rounded down
        /// to a multiple of 4, and both values fall back to 800x600.
        /// </summary>
        private int screenWidth;
        private int screenHeight;
        /// <summary>
        /// CSV filled by dataCorrection, one semicolon-separated row per graded stimulus.
        /// </summary>
        private string dataCleaningPath;

        /// <summary>
        /// True only when nowebcam.pt exists in the working directory and its trimmed content is
        /// exactly true.
        /// </summary>
        private bool noWebCam;

        /// <summary>
        /// Passed as given to the image and clickable image task dialogs.
        /// </summary>
        private int[] groupStimuliIds;
        #endregion

        /// <summary>
        /// Rounds a width down to a multiple of 4. For 1366 the remainder is 2, so the result is
        /// 1364, while 1920 comes back unchanged. In C# a negative width gives a negative
        /// remainder, so -6 becomes -4. The constructor treats such a non-positive result as a
        /// failed lookup.
        /// </summary>
        public static int getScreenWidth4(int sw)
        {
            if (sw % 4 == 0)
            {
                return sw;
            }
            else
            {
                return sw - (sw % 4);
            }
        }

        #region Region Helper
        /// <summary>
        /// Returns the live list, not a copy, so callers see later additions and can change it.
        /// </summary>
        public List<int> AllStimuliIds
        {
            get { return allStimuliIds; }
        }

        /// <summary>
        /// Drops the most recently added id of the current task. Returns false, changing nothing,
        /// when no id has been added since the last clean task end.
        /// </summary>
        public Boolean removeLastStimuliId()
        {
            if (stimuliIds.Count > 0)
            {
                int lastIndex = stimuliIds.Count - 1;
                stimuliIds.RemoveAt(lastIndex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends to the current task's ids. They move into AllStimuliIds only when that task ends
        /// cleanly.
        /// </summary>
        public void addStimuliId(int stimuliId)
        {
            stimuliIds.Add(stimuliId);
        }

        public Boolean IsCalibrationClickable
        {
            get { return isCalibrationClickable; }
        }

        private Boolean isCalibrationOnlineSync
        {
            get { return isCalibrationOnline; }
        }

        public String LocalResultsPath
        {
            get { return localResultsPath; }
        }

        public int AttemptCount
        {
            get { return attemptCount; }
        }

        public int TesterType
        {
            get { return testerType; }
        }

        public int NonSpeedsterCounter
        {
            get { return nonSpeedsterCounter; }
        }

        public int WebTaskCounter
        {
            get { return webTaskCounter; }
        }

        public String HLog
        {
            get { return hLog; }
        }

        public String SequenceFilePath
        {
            get { return sequenceFilePath; }
        }

        /// <summary>
        /// Writable, so code outside this form can change the same count that processElement raises
        /// and resets.
        /// </summary>
        public int BasicUserAttemptCount
        {
            get { return basicUserAttemptCount; }
            set { basicUserAttemptCount = value; }
        }

        public String StartTaskName
        {
            get { return startTaskName; }
        }

        public int TestId
        {
            get { return testId; }
        }

        /// <summary>
        /// Read through the owning form on every access. The dialog must therefore be shown with an
        /// owner of type Form1: any other owner makes the cast throw InvalidCastException, and no
        /// owner gives a NullReferenceException.
        /// </summary>
        public UniversalTestReader UniversalTestRdr
        {
            get { return ((Form1)Owner).UniversalTestReader; }
        }

        public int ScreenWidth
        {
            get { return screenWidth; }
        }

        public int ScreenHeight
        {
            get { return screenHeight; }
        }
        #endregion

        #region Region Constructor
        /// <summary>
        /// Reads settings and the stored stimulus ids, sizes the form to the screen, loads the XML
        /// script and starts camera checking. Fields are filled in an order the later steps rely
        /// on: the screen size before the layout, and the script before the log paths. A script
        /// that can't be loaded, or a stimuli ids file holding other types, throws out of the
        /// constructor.
        /// </summary>
        public InfoMediaDialog(String path, String recPath, String insightPass,
            int tstId, string tstName ,int attempts, int userType, String taskName, int[] groupStimuli)
        {
            // A nowebcam.pt file in the working directory switches the camera off only when its
            // trimmed content is exactly true. Any other content, or no file at all, keeps the
            // camera on.
            if (File.Exists("nowebcam.pt"))
            {
                string text = File.ReadAllText("nowebcam.pt").Trim();
                if (text.CompareTo("true") == 0)
                {
                    noWebCam = true;
                }
                else
                {
                    noWebCam = false;
                }
            }
            else
            {
                noWebCam = false;
            }

            // Creates the controls. Everything below reads their designer sizes, so no code that
            // touches controls can move above this call.
            InitializeComponent();

            // The designer sizes and positions are captured before anything is resized.
            // scaleControlsToForm scales from these baselines and restores them when scaling
            // fails.
            formSize = this.Size;
            clientSizeRect = this.ClientRectangle.Size;
            prevButtonSize = prevButton.Size;
            nextButtonSize = nextButton.Size;
            panel1Size = panel1.Size;
            pictureBox1Size = pictureBox1.Size;
            prevButtonLoc = prevButton.Location;
            nextButtonLoc = nextButton.Location;
            panel1Loc = panel1.Location;
            pictureBox1Loc = pictureBox1.Location;

            stimuliIds = new List<int>();
            testId = tstId;
            testName = tstName;
            // One ids file per test, relative to the working directory; for example test id 42
            // reads stimuliIds_42.bin.
            string stimuliIdsPath = "stimuliIds_" + testId + ".bin";
            if(File.Exists(stimuliIdsPath)){
                        
                System.IO.Stream openFileStream = File.Open(stimuliIdsPath, FileMode.Open);
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // The binder lets the formatter build only int lists and arrays. Any other type
                // name in the stream throws SerializationException out of the constructor.
                formatter.Binder = new StimuliIdsBinder();
                allStimuliIds = (List<int>)formatter.Deserialize(openFileStream);
                openFileStream.Close();

            }else{
                allStimuliIds = new List<int>();
            }
            basicUserAttemptCount = 0;
            dummyMode = false;

            // -1 marks the size as unknown until the screen lookup below succeeds.
            this.screenWidth = -1;
            this.screenHeight = -1;

            try
            {
                this.screenWidth = getScreenWidth4(System.Windows.Forms.Screen.FromControl(this).Bounds.Width);
                this.screenHeight = System.Windows.Forms.Screen.FromControl(this).Bounds.Height;

                // A zero or negative size lands in the catch through this throw, just like an
                // exception from the lookup itself, and both cases fall back to 800x600.
                if (this.screenWidth <= 0 || this.screenHeight <= 0)
                {
                    throw new Exception("");
                }
            }
            catch (Exception)
            {
                this.screenWidth = 800;
                this.screenHeight = 600;
            }

            // The form is set to the screen size first, because scaleControlsToForm lays out
            // from the current form size.
            this.Size = new System.Drawing.Size(screenWidth, screenHeight);
            scaleControlsToForm();

            synchronizationContext = SynchronizationContext.Current;

            localPath = path;
            localResultsPath = recPath;
            attemptCount = attempts;

            XmlDocument xmlDoc = new XmlDocument();
            // The script file name comes from settings and is joined to the test folder with a
            // backslash; a folder p and a setting test.xml give p\test.xml. A missing or malformed
            // file throws from Load.
            xmlDoc.Load(localPath + @"\" + Properties.Settings.Default.xml_file_name);
            // Only the root's direct child elements become steps. Text and comments between them
            // are dropped.
            xmlElements = readXmlElements(xmlDoc.DocumentElement);
            // -1 marks an empty script. InfoMediaDialog_Shown reports it and turns Next into a
            // close button.
            if (xmlElements.Count > 0)
                currentXmlElementIndex = 0;
            else
                currentXmlElementIndex = -1;

            insightCode = insightPass;
            // Without a camera, the reader is built with no device id and no check thread is
            // started.
            if (this.noWebCam)
            {
                webCamReader = new WebCamReader();
            }
            else
            {
                webCamReader = new WebCamReader(Properties.Settings.Default.webCamId);

                // The check loop runs for the form's lifetime on a background thread. FormClosed
                // stops it before closing the stream.
                webCamCheckThread = new Thread(new ThreadStart(webCamReader.camCheckForever));
                webCamCheckThread.IsBackground = true;
                webCamCheckThread.Start();
            }
            imageStartIndex = 0;

            testerType = userType;
            nonSpeedsterCounter = 0;
            webTaskCounter = 0;

            isCalibrationOk = false;

            // The error and warning logs go under the rec_video_folder_name folder inside the test
            // folder. The sequence, data cleaning, main and hLog paths point into the results
            // folder.
            errorsLog = path + @"\" + Properties.Settings.Default.rec_video_folder_name + @"\" + Properties.Settings.Default.errorsLogFileName;
            warningsLog = path + @"\" + Properties.Settings.Default.rec_video_folder_name + @"\" + Properties.Settings.Default.warningsLogFileName;
            sequenceFilePath = recPath + @"\" + Properties.Settings.Default.sequenceCsvLogFileName;
            dataCleaningPath = recPath + @"\" + Properties.Settings.Default.dataCleaningPath;
            mainLog = recPath + @"\" + Properties.Settings.Default.mainLogFileName;
            hLog = recPath + @"\" + Properties.Settings.Default.HomographyLogFileName;
            // Creates or truncates the sequence file, so each form instance starts with an empty
            // CALIBRATION list.
            File.WriteAllText(sequenceFilePath, "");

            regularClose = false;
            imageElements = null;

            startTaskName = taskName;

            groupStimuliIds = groupStimuli;
        }

        /// <summary>
        /// Maps each type name found in the stimuli ids stream to an int list or array type. The
        /// exact full names of List&lt;int&gt;, int and int[] are matched first. A name starting
        /// with the generic List of Int32 prefix also maps to List&lt;int&gt;, which covers full
        /// names that carry assembly details. Every other name throws SerializationException.
        /// </summary>
        private sealed class StimuliIdsBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type[] allowedTypes = { typeof(List<int>), typeof(int), typeof(int[]) };
                foreach (Type allowedType in allowedTypes)
                {
                    if (typeName == allowedType.FullName)
                        return allowedType;
                }
                if (typeName.StartsWith("System.Collections.Generic.List`1[[System.Int32,"))
                    return typeof(List<int>);
                throw new SerializationException("Unexpected type in stimuli ids file: " + typeName);
            }
        }
        #endregion


        #region Region misc
        /// <summary>
        /// Walks backward from the current index to the nearest info element that has a live
        /// attribute, whatever its value. It then steps one further back and returns that element,
        /// leaving the index on it. For steps [info, info live, calibration, testcalibration] with
        /// the index at 3, the walk stops at 1 and the result is element 0. When the loop never
        /// runs, for instance at index 0, the result is null.
        /// </summary>
        private XmlElement jumpBeforeLastLiveInfoXmlElement()
        {
            Boolean foundInfo = false;
            XmlElement prevXmlElement = null;
            while (currentXmlElementIndex > 0 && currentXmlElementIndex < xmlElements.Count && !foundInfo)
            {
                prevXmlElement = xmlElements[currentXmlElementIndex];
                if (prevXmlElement.Name.Trim().CompareTo("info") == 0 && prevXmlElement.HasAttribute("live"))
                {
                    foundInfo = true;

                    prevXmlElement = getPreviousXmlElement();
                }
                else
                {
                    currentXmlElementIndex--;
                }
            }
            return prevXmlElement;
        }

        /// <summary>
        /// Walks forward from the current index to the first element whose output attribute equals
        /// the given name. It then steps back one, returning the element just before that task and
        /// leaving the index there. For steps [.., info at 5, clicktask output b at 6] with the
        /// index at 3, jumpToTask("b") stops at 6 and returns the info at 5. The loop needs the
        /// index above 0 to start.
        /// </summary>
        private XmlElement jumpToTask(String output)
        {
            Boolean foundTask = false;
            XmlElement forwardXmlElement = null;
            while (currentXmlElementIndex > 0 && currentXmlElementIndex < xmlElements.Count && !foundTask)
            {
                forwardXmlElement = xmlElements[currentXmlElementIndex];
                if (forwardXmlElement.HasAttribute("output") && forwardXmlElement.GetAttribute("output").CompareTo(output) == 0)
                {
                    foundTask = true;

                    forwardXmlElement = getPreviousXmlElement();
                }
                else
                {
                    currentXmlElementIndex++;
                }
            }
            return forwardXmlElement;
        }

        /// <summary>
        /// Runs only when the current element is a task, that is, not an info, calibration or
        /// testcalibration. It scans forward from the next element, skipping those three kinds, and
        /// stores the output of the first other element in startTaskName. If that element has no
        /// output, or nothing follows, startTaskName keeps its value. For [watchtask output a,
        /// info, clicktask output b] with the index on the watchtask, startTaskName becomes b, so a
        /// later calibration_main output reads calibration_main_b.
        /// </summary>
        private void setStartTaskNameWithNextTaskOutput()
        {
            string elementName = xmlElements[currentXmlElementIndex].Name;
            if (elementName.CompareTo("info") != 0 && elementName.CompareTo("calibration") != 0 && elementName.CompareTo("testcalibration") != 0)
            {
                Boolean foundTask = false;
                XmlElement task = null;
                int nextIndex = currentXmlElementIndex + 1;
                while (nextIndex > 0 && nextIndex < xmlElements.Count && !foundTask)
                {
                    task = xmlElements[nextIndex];
                    if (task.Name.Trim().CompareTo("info") == 0 || 
                        task.Name.Trim().CompareTo("calibration") == 0 || 
                        task.Name.Trim().CompareTo("testcalibration") == 0)
                    {
                        nextIndex++;
                    }
                    else
                    {
                        foundTask = true;

                    }
                }
                if (foundTask && task.HasAttribute("output"))
                    startTaskName = task.GetAttribute("output");
            }
        }

        /// <summary>
        /// Advances first and checks afterwards. At the last element the index therefore becomes
        /// Count and null comes back, and a second call moves it to Count + 1. On an empty script
        /// it moves from -1 to 0 and returns null.
        /// </summary>
        private XmlElement getNextXmlElement()
        {
            currentXmlElementIndex++;
            if (currentXmlElementIndex < xmlElements.Count)
                return xmlElements[currentXmlElementIndex];
            return null;
        }

        /// <summary>
        /// Moves back one and returns that element only when the index lies inside the list and
        /// above 0. At 0, or past the end, it returns null without moving, so after running off the
        /// end Previous doesn't step back.
        /// </summary>
        private XmlElement getPreviousXmlElement()
        {
            if (currentXmlElementIndex > 0 && currentXmlElementIndex < xmlElements.Count)
                return xmlElements[--currentXmlElementIndex];
            return null;
        }

        /// <summary>
        /// Collects only the direct children of node type Element, in document order. Text,
        /// comments and deeper descendants are skipped, and a node without children yields an empty
        /// list.
        /// </summary>
        private List<XmlElement> readXmlElements(XmlNode root)
        {
            List<XmlElement> elems = new List<XmlElement>();
            if (root.HasChildNodes)
            {
                for (int i = 0; i < root.ChildNodes.Count; i++)
                {
                    XmlNode node = root.ChildNodes[i];
                    if (node.NodeType == XmlNodeType.Element)
                        elems.Add(node as XmlElement);
                }
            }
            return elems;
        }

        /// <summary>
        /// Loads the image named by src from the test folder and reports through startStreaming
        /// whether live is "true" after trimming. The whole file is read into memory first, so the
        /// image doesn't keep the file open. Without src it returns null with startStreaming false,
        /// which processElement turns into an XmlException. A missing file throws from
        /// ReadAllBytes.
        /// </summary>
        private Image processInfoElement(XmlElement infoElement, out Boolean startStreaming)
        {
            if (infoElement.HasAttribute("src"))
            {
                string fileName = infoElement.Attributes["src"].Value;
                if (infoElement.HasAttribute("live") && infoElement.GetAttribute("live").Trim().CompareTo("true") == 0)
                    startStreaming = true;
                else
                    startStreaming = false;
                return Image.FromStream(new MemoryStream(File.ReadAllBytes(localPath + @"\" + fileName)));
            }
            startStreaming = false;
            return null;
        }

        /// <summary>
        /// Reads a calibration element into its out values. output, gridW and gridH must all be
        /// present, and the grid values must parse as integers or Int32.Parse throws. Each flag is
        /// true only for the exact text "true" after trimming, so True counts as false, and a
        /// missing flag is false. Returns the child elements, reshuffled when shuffle is set.
        /// Returns null when there are no children or a required attribute is missing.
        /// </summary>
        private List<XmlElement> processCalibrationElement(XmlElement calibrationElement, out string output, out Point gridDimension,
            out Boolean clickable, out Boolean onlineAnalysis, out Boolean recordVideo, out Boolean recordAudio, out Boolean eyeGaze, out Boolean emotionDetection, out Boolean shuffle)
        {
            if (calibrationElement.HasAttribute("output") && calibrationElement.HasAttribute("gridW") &&
                calibrationElement.HasAttribute("gridH"))
            {
                output = calibrationElement.Attributes["output"].Value;
                gridDimension = new Point(0, 0);
                gridDimension.X = Int32.Parse(calibrationElement.Attributes["gridW"].Value);
                gridDimension.Y = Int32.Parse(calibrationElement.Attributes["gridH"].Value);

                if (calibrationElement.HasAttribute("clickable"))
                    clickable = (calibrationElement.GetAttribute("clickable").Trim().CompareTo("true") == 0) ? true : false;
                else
                    clickable = false;

                if (calibrationElement.HasAttribute("online_analysis"))
                    onlineAnalysis = (calibrationElement.GetAttribute("online_analysis").Trim().CompareTo("true") == 0) ? true : false;
                else
                    onlineAnalysis = false;

                if (calibrationElement.HasAttribute("record_video"))
                    recordVideo = (calibrationElement.GetAttribute("record_video").Trim().CompareTo("true") == 0) ? true : false;
                else
                    recordVideo = false;

                if (calibrationElement.HasAttribute("record_audio"))
                    recordAudio = (calibrationElement.GetAttribute("record_audio").Trim().CompareTo("true") == 0) ? true : false;
                else
                    recordAudio = false;

                if (calibrationElement.HasAttribute("eye_gaze"))
                    eyeGaze = (calibrationElement.GetAttribute("eye_gaze").Trim().CompareTo("true") == 0) ? true : false;
                else
                    eyeGaze = false;

                if (calibrationElement.HasAttribute("emotion_detection"))
                    emotionDetection = (calibrationElement.GetAttribute("emotion_detection").Trim().CompareTo("true") == 0) ? true : false;
                else
                    emotionDetection = false;

                if (calibrationElement.HasAttribute("shuffle"))
                    shuffle = (calibrationElement.GetAttribute("shuffle").Trim().CompareTo("true") == 0) ? true : false;
                else
                    shuffle = false;


                if (calibrationElement.HasChildNodes)
                {
                    List<XmlElement> ret = readXmlElements(calibrationElement);
                    if (shuffle)
                        return shuffleList(ret);
                    return ret;
                }
                return null;
            }
            else
            {
                // Every out value must be assigned on each path, so the defaults are set here even
                // though the null result already makes processElement throw.
                output = "";
                gridDimension = new Point(0, 0);
                clickable = false;
                onlineAnalysis = false;
                shuffle = false;
                recordVideo = false;
                recordAudio = false;
                eyeGaze = false;
                emotionDetection = false;
            }
            return null;
        }

        /// <summary>
        /// Same reading as processCalibrationElement, without the clickable flag. Only output
        /// decides which branch runs, and gridW and gridH are then parsed unconditionally. A test
        /// calibration that has an output must therefore also carry both grid values as integers.
        /// </summary>
        private List<XmlElement> processTestCalibtaskElement(XmlElement testCalibrationElement, out string output, out Point gridDimension,
            out Boolean onlineAnalysis, out Boolean recordVideo, out Boolean recordAudio, out Boolean eyeGaze, out Boolean emotionDetection, out Boolean shuffle)
        {
            if (testCalibrationElement.HasAttribute("output"))
            {
                output = testCalibrationElement.Attributes["output"].Value;
                gridDimension = new Point(0, 0);
                gridDimension.X = Int32.Parse(testCalibrationElement.Attributes["gridW"].Value);
                gridDimension.Y = Int32.Parse(testCalibrationElement.Attributes["gridH"].Value);

                if (testCalibrationElement.HasAttribute("online_analysis"))
                    onlineAnalysis = (testCalibrationElement.GetAttribute("online_analysis").Trim().CompareTo("true") == 0) ? true : false;
                else
                    onlineAnalysis = false;

                if(testCalibrationElement.HasAttribute("record_video"))
                    recordVideo = (testCalibrationElement.GetAttribute("record_video").Trim().CompareTo("true") == 0) ? true : false;
                else
                    recordVideo = false;

                if(testCalibrationElement.HasAttribute("record_audio"))
                    recordAudio = (testCalibrationElement.GetAttribute("record_audio").Trim().CompareTo("true") == 0) ? true : false;
                else
                    recordAudio = false;

                if (testCalibrationElement.HasAttribute("eye_gaze"))
                    eyeGaze = (testCalibrationElement.GetAttribute("eye_gaze").Trim().CompareTo("true") == 0) ? true : false;
                else
                    eyeGaze = false;

                if(testCalibrationElement.HasAttribute("emotion_detection"))
                    emotionDetection = (testCalibrationElement.GetAttribute("emotion_detection").Trim().CompareTo("true") == 0) ? true : false;
                else
                    emotionDetection = false;

                if (testCalibrationElement.HasAttribute("shuffle"))
                    shuffle = (testCalibrationElement.GetAttribute("shuffle").Trim().CompareTo("true") == 0) ? true : false;
                else
                    shuffle = false;

                if (testCalibrationElement.HasChildNodes)
                {
                    List<XmlElement> ret = readXmlElements(testCalibrationElement);
                    if (shuffle)
                        return shuffleList(ret);
                    return ret;
                }
                return null;
            }
            else
            {
                output = "";
                gridDimension = new Point(0, 0);
                onlineAnalysis = false;
                shuffle = false;
                recordVideo = false;
                recordAudio = false;
                eyeGaze = false;
                emotionDetection = false;
            }
            return null;
        }

        /// <summary>
        /// Returns a new list ordered by a random key drawn once per element; the input list isn't
        /// changed. Each call creates its own Random.
        /// </summary>
        private List<XmlElement> shuffleList(List<XmlElement> list)
        {
            var rnd = new Random();
            return list.OrderBy(element => rnd.Next()).ToList();
        }

        /// <summary>
        /// Reads watchtask settings. It is also used for webrecordertask elements, which carry the
        /// same attributes. Only output is required. The children come back reshuffled when shuffle
        /// is set, and the result is null when there are none or output is missing.
        /// </summary>
        private List<XmlElement> processImagetaskElement(XmlElement watchtaskElement, out string output, out Boolean onlineAnalysis,
            out Boolean recordVideo, out Boolean recordAudio, out Boolean eyeGaze, out Boolean emotionDetection, out Boolean shuffle)
        {
            if (watchtaskElement.HasAttribute("output"))
            {
                output = watchtaskElement.Attributes["output"].Value;

                if (watchtaskElement.HasAttribute("online_analysis"))
                    onlineAnalysis = (watchtaskElement.GetAttribute("online_analysis").Trim().CompareTo("true") == 0) ? true : false;
                else
                    onlineAnalysis = false;

                if(watchtaskElement.HasAttribute("record_video"))
                    recordVideo = (watchtaskElement.GetAttribute("record_video").Trim().CompareTo("true") == 0) ? true : false;
                else
                    recordVideo = false;

                if(watchtaskElement.HasAttribute("record_audio"))
                    recordAudio = (watchtaskElement.GetAttribute("record_audio").Trim().CompareTo("true") == 0) ? true : false;
                else
                    recordAudio = false;

                if (watchtaskElement.HasAttribute("eye_gaze"))
                    eyeGaze = (watchtaskElement.GetAttribute("eye_gaze").Trim().CompareTo("true") == 0) ? true : false;
                else
                    eyeGaze = false;

                if(watchtaskElement.HasAttribute("emotion_detection"))
                    emotionDetection = (watchtaskElement.GetAttribute("emotion_detection").Trim().CompareTo("true") == 0) ? true : false;
                else
                    emotionDetection = false;

                if (watchtaskElement.HasAttribute("shuffle"))
                    shuffle = (watchtaskElement.GetAttribute("shuffle").Trim().CompareTo("true") == 0) ? true : false;
                else
                    shuffle = false;

                if (watchtaskElement.HasChildNodes)
                {
                    List<XmlElement> ret = readXmlElements(watchtaskElement);
                    if (shuffle)
                        return shuffleList(ret);
                    return ret;
                }
                return null;
            }
            else
            {
                output = "";
                onlineAnalysis = false;
                shuffle = false;
                recordVideo = false;
                recordAudio = false;
                eyeGaze = false;
                emotionDetection = false;
            }
            return null;
        }

        /// <summary>
        /// Same reading as processImagetaskElement, plus record_screen, which only the clickable
        /// image dialog receives.
        /// </summary>
        private List<XmlElement> processClicktaskElement(XmlElement clicktaskElement, out string output, out Boolean onlineAnalysis,
            out Boolean recordVideo, out Boolean recordAudio, out Boolean recordScreen, out Boolean eyeGaze, out Boolean emotionDetection, out Boolean shuffle)
        {
            if (clicktaskElement.HasAttribute("output"))
            {
                output = clicktaskElement.Attributes["output"].Value;

                if (clicktaskElement.HasAttribute("online_analysis"))
                    onlineAnalysis = (clicktaskElement.GetAttribute("online_analysis").Trim().CompareTo("true") == 0) ? true : false;
                else
                    onlineAnalysis = false;

                if(clicktaskElement.HasAttribute("record_video"))
                    recordVideo = (clicktaskElement.GetAttribute("record_video").Trim().CompareTo("true") == 0) ? true : false;
                else
                    recordVideo = false;

                if(clicktaskElement.HasAttribute("record_audio"))
                    recordAudio = (clicktaskElement.GetAttribute("record_audio").Trim().CompareTo("true") == 0) ? true : false;
                else
                    recordAudio = false;

                if(clicktaskElement.HasAttribute("record_screen"))
                    recordScreen = (clicktaskElement.GetAttribute("record_screen").Trim().CompareTo("true") == 0) ? true : false;
                else
                    recordScreen = false;

                if (clicktaskElement.HasAttribute("eye_gaze"))
                    eyeGaze = (clicktaskElement.GetAttribute("eye_gaze").Trim().CompareTo("true") == 0) ? true : false;
                else
                    eyeGaze = false;

                if(clicktaskElement.HasAttribute("emotion_detection"))
                    emotionDetection = (clicktaskElement.GetAttribute("emotion_detection").Trim().CompareTo("true") == 0) ? true : false;
                else
                    emotionDetection = false;

                if (clicktaskElement.HasAttribute("shuffle"))
                    shuffle = (clicktaskElement.GetAttribute("shuffle").Trim().CompareTo("true") == 0) ? true : false;
                else
                    shuffle = false;

                if (clicktaskElement.HasChildNodes)
                {
                    List<XmlElement> ret = readXmlElements(clicktaskElement);
                    if (shuffle)
                        return shuffleList(ret);
                    return ret;
                }
                return null;
            }
            else
            {
                output = "";
                onlineAnalysis = false;
                shuffle = false;
                recordVideo = false;
                recordAudio = false;
                recordScreen = false;
                eyeGaze = false;
                emotionDetection = false;
            }
            return null;
        }

        /// <summary>
        /// Same reading as processImagetaskElement, plus showCursor. In processElement, showCursor
        /// decides whether the system cursor stays visible while the video dialog is open.
        /// </summary>
        private List<XmlElement> processVideotaskElement(XmlElement videotaskElement, out string output, out Boolean onlineAnalysis,
            out Boolean recordVideo, out Boolean recordAudio, out Boolean eyeGaze, out Boolean emotionDetection, out Boolean shuffle, out Boolean showCursor)
        {
            if (videotaskElement.HasAttribute("output"))
            {
                output = videotaskElement.Attributes["output"].Value;

                if (videotaskElement.HasAttribute("online_analysis"))
                    onlineAnalysis = (videotaskElement.GetAttribute("online_analysis").Trim().CompareTo("true") == 0) ? true : false;
                else
                    onlineAnalysis = false;

                if(videotaskElement.HasAttribute("record_video"))
                    recordVideo = (videotaskElement.GetAttribute("record_video").Trim().CompareTo("true") == 0) ? true : false;
                else
                    recordVideo = false;

                if(videotaskElement.HasAttribute("record_audio"))
                    recordAudio = (videotaskElement.GetAttribute("record_audio").Trim().CompareTo("true") == 0) ? true : false;
                else
                    recordAudio = false;

                if (videotaskElement.HasAttribute("eye_gaze"))
                    eyeGaze = (videotaskElement.GetAttribute("eye_gaze").Trim().CompareTo("true") == 0) ? true : false;
                else
                    eyeGaze = false;

                if(videotaskElement.HasAttribute("emotion_detection"))
                    emotionDetection = (videotaskElement.GetAttribute("emotion_detection").Trim().CompareTo("true") == 0) ? true : false;
                else
                    emotionDetection = false;

                if (videotaskElement.HasAttribute("shuffle"))
                    shuffle = (videotaskElement.GetAttribute("shuffle").Trim().CompareTo("true") == 0) ? true : false;
                else
                    shuffle = false;

                if (videotaskElement.HasAttribute("showCursor"))
                    showCursor = (videotaskElement.GetAttribute("showCursor").Trim().CompareTo("true") == 0) ? true : false;
                else
                    showCursor = false;

                if (videotaskElement.HasChildNodes)
                {
                    List<XmlElement> ret = readXmlElements(videotaskElement);
                    if (shuffle)
                        return shuffleList(ret);
                    return ret;
                }
                return null;
            }
            else
            {
                output = "";
                onlineAnalysis = false;
                shuffle = false;
                recordVideo = false;
                recordAudio = false;
                eyeGaze = false;
                emotionDetection = false;
                showCursor = false;
            }
            return null;
        }

        /// <summary>
        /// Reads the web task's flags the same way as the other task readers, with two differences.
        /// useChromium is true when the attribute is absent. speedsterTimeout comes from an integer
        /// attribute and is 5000 both when the attribute is absent and when it fails to parse.
        /// </summary>
        private List<XmlElement> processWebtaskElement(XmlElement webtaskElement, out string output, out Boolean onlineAnalysis,
            out Boolean recordVideo, out Boolean recordAudio, out Boolean recordScreen, out Boolean eyeGaze, out Boolean emotionDetection, out Boolean shuffle,
            out Boolean manualNavigation, out Boolean freeBrowsing, out Boolean useChromium, out Boolean virtualShopping, out Boolean timelineMockup, out int speedsterTimeout)
        {
            if (webtaskElement.HasAttribute("output"))
            {
                output = webtaskElement.Attributes["output"].Value;

                if (webtaskElement.HasAttribute("online_analysis"))
                    onlineAnalysis = (webtaskElement.GetAttribute("online_analysis").Trim().CompareTo("true") == 0) ? true : false;
                else
                    onlineAnalysis = false;

                if(webtaskElement.HasAttribute("record_video"))
                    recordVideo = (webtaskElement.GetAttribute("record_video").Trim().CompareTo("true") == 0) ? true : false;
                else
                    recordVideo = false;

                if(webtaskElement.HasAttribute("record_audio"))
                    recordAudio = (webtaskElement.GetAttribute("record_audio").Trim().CompareTo("true") == 0) ? true : false;
                else
                    recordAudio = false;

                if(webtaskElement.HasAttribute("record_screen"))
                    recordScreen = (webtaskElement.GetAttribute("record_screen").Trim().CompareTo("true") == 0) ? true : false;
                else
                    recordScreen = false;

                if (webtaskElement.HasAttribute("eye_gaze"))
                    eyeGaze = (webtaskElement.GetAttribute("eye_gaze").Trim().CompareTo("true") == 0) ? true : false;
                else
                    eyeGaze = false;

                if(webtaskElement.HasAttribute("emotion_detection"))
                    emotionDetection = (webtaskElement.GetAttribute("emotion_detection").Trim().CompareTo("true") == 0) ? true : false;
                else
                    emotionDetection = false;

                if (webtaskElement.HasAttribute("shuffle"))
                    shuffle = (webtaskElement.GetAttribute("shuffle").Trim().CompareTo("true") == 0) ? true : false;
                else
                    shuffle = false;

                if (webtaskElement.HasAttribute("manualNavigation"))
                    manualNavigation = (webtaskElement.GetAttribute("manualNavigation").Trim().CompareTo("true") == 0) ? true : false;
                else
                    manualNavigation = false;

                if (webtaskElement.HasAttribute("freeBrowsing"))
                    freeBrowsing = (webtaskElement.GetAttribute("freeBrowsing").Trim().CompareTo("true") == 0) ? true : false;
                else
                    freeBrowsing = false;

                // The only flag that defaults to true. Only an explicit value other than "true"
                // turns it off.
                if (webtaskElement.HasAttribute("useChromium"))
                    useChromium = (webtaskElement.GetAttribute("useChromium").Trim().CompareTo("true") == 0) ? true : false;
                else
                    useChromium = true;

                if (webtaskElement.HasAttribute("virtualShopping"))
                    virtualShopping = (webtaskElement.GetAttribute("virtualShopping").Trim().CompareTo("true") == 0) ? true : false;
                else
                    virtualShopping = false;

                if (webtaskElement.HasAttribute("timelineMockup"))
                    timelineMockup = (webtaskElement.GetAttribute("timelineMockup").Trim().CompareTo("true") == 0) ? true : false;
                else
                    timelineMockup = false;

                // Parse errors are swallowed here: speedsterTimeout="5s" gives 5000 rather than
                // aborting the step.
                try
                {
                    if (!webtaskElement.HasAttribute("speedsterTimeout"))
                        speedsterTimeout = 5000;
                    else
                        speedsterTimeout = Int32.Parse(webtaskElement.GetAttribute("speedsterTimeout"));
                }
                catch
                {
                    speedsterTimeout = 5000;
                }

                if (webtaskElement.HasChildNodes)
                {
                    List<XmlElement> ret = readXmlElements(webtaskElement);
                    if (shuffle)
                        return shuffleList(ret);
                    return ret;
                }
                return null;
            }
            else
            {
                output = "";
                onlineAnalysis = false;
                shuffle = false;
                recordVideo = false;
                recordAudio = false;
                recordScreen = false;
                eyeGaze = false;
                emotionDetection = false;
                manualNavigation = false;
                freeBrowsing = false;
                useChromium = true;
                virtualShopping = false;
                timelineMockup = false;
                speedsterTimeout = 5000;
            }
            return null;
        }

        /// <summary>
        /// Returns src and sets output from the element. Without src, both come back empty. Once
        /// src is present, the output attribute is read without a check.
        /// </summary>
        private String processSurveytaskElement(XmlElement surveyElement, out String output)
        {
            if (surveyElement.HasAttribute("src"))
            {
                output = surveyElement.Attributes["output"].Value;
                return surveyElement.Attributes["src"].Value;
            }
            else
            {
                output = "";
                return "";
            }
        }

        /// <summary>
        /// Launches TaskUploader.exe from the working directory, hidden and without a window. It
        /// passes six quoted arguments in this order: the ftp_path setting, the folder, the user,
        /// the test name, the test id, and 1 or 0 for zipping. It doesn't wait for the uploader,
        /// and disposing the Process object here releases only the handle, leaving the uploader
        /// running. Start throws when the executable can't be found; the exception leaves
        /// processElement and ends the session in the click or Shown handler.
        /// </summary>
        private void startUploadProcess(string folderPath, Boolean zipBeforeUpload)
        {
            Process p = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = "TaskUploader.exe",
                    Arguments = quoteArgument(Properties.Settings.Default.ftp_path) + " " + quoteArgument(folderPath) + " "
                        + quoteArgument(Convert.ToString(UniversalTestRdr.User)) + " " + quoteArgument(testName) + " "
                        + quoteArgument(testId.ToString()) + " " + quoteArgument((zipBeforeUpload ? 1 : 0).ToString()),
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };

            p.Start();
            p.Dispose();
        }

        /// <summary>
        /// Wraps a value in double quotes by the Windows command-line rules, so the uploader
        /// receives it as one unchanged argument. Backslashes are counted and written only once the
        /// next character is known. Before a quote they are doubled and one more escapes the quote.
        /// Before any other character they stay as they are. At the end they are doubled so the
        /// closing quote isn't escaped. So say "hi" becomes "say \"hi\"", a\b\ becomes "a\b\\", and
        /// null becomes "".
        /// </summary>
        private static string quoteArgument(string value)
        {
            if (value == null)
                value = "";
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                sb.Append(c);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Saves a JPEG of the screen that shows this form, its width rounded down to a multiple of
        /// 4, so 1366 becomes 1364. Any failure, an unwritable path included, is swallowed: no file
        /// appears and nothing is reported.
        /// </summary>
        private void createScreenshot(string screenShotFilePath)
        {
            try
            {
                int width = System.Windows.Forms.Screen.FromControl(this).Bounds.Width;
                int height = System.Windows.Forms.Screen.FromControl(this).Bounds.Height;
                Bitmap screenshotBmp = new Bitmap(width / 4 * 4, height);
                Graphics g = Graphics.FromImage(screenshotBmp);
                g.CopyFromScreen(System.Windows.Forms.Screen.FromControl(this).Bounds.X, System.Windows.Forms.Screen.FromControl(this).Bounds.Y, 0, 0, screenshotBmp.Size, CopyPixelOperation.SourceCopy);
                screenshotBmp.Save(screenShotFilePath, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pulls the values of webtaskRecUser and webtaskRecPass out of the survey argument string.
        /// Each value starts after the first occurrence of its key and runs to the next &amp; or to
        /// the end. For a=1&amp;webtaskRecUser=u1&amp;webtaskRecPass=p1 the result is {u1, p1}. An
        /// absent key leaves an empty string in its slot.
        /// </summary>
        private string[] getAuthUserAndPass()
        {
            string[] result = new string[2];
            string user_res = "";
            string pass_res = "";

            string args = UniversalTestRdr.GetSurveyArgs();
            int user_ind = args.IndexOf("webtaskRecUser=");
            int pass_ind = args.IndexOf("webtaskRecPass=");

            if (user_ind > -1)
            {
                user_res = args.Substring(user_ind + "webtaskRecUser=".Length);
                int amp_index = user_res.IndexOf("&");
                if (amp_index > -1)
                {
                    user_res = user_res.Substring(0, amp_index);
                }
            }

            if (pass_ind > -1)
            {
                pass_res = args.Substring(pass_ind + "webtaskRecPass=".Length);
                int amp_index = pass_res.IndexOf("&");
                if (amp_index > -1)
                {
                    pass_res = pass_res.Substring(0, amp_index);
                }
            }

            result[0] = user_res;
            result[1] = pass_res;

            return result;
        }
        #endregion

        #region Region Process Elements
        /// <summary>
        /// Runs one script step, chosen by the trimmed element name, and reports the outcome. True
        /// lets navigation move on; false makes nextButton_Click send the user back or count an
        /// attempt. XmlException is thrown for a malformed element, for a task whose
        /// online_analysis differs from the last calibration, and for an unknown name; the click
        /// and Shown handlers turn it into an aborted session. Task steps share one pattern: read
        /// the settings, open the task dialog modally, then log. On failure the resume index is
        /// kept. On success the ids are merged, the data graded and the folder uploaded.
        /// </summary>
        private bool processElement(XmlElement element)
        {
            // Info step: shows the image in the picture box. Nothing is recorded here apart from
            // the cleanup and credits of a live step.
            if (element.Name.Trim().CompareTo("info") == 0)
            {
                Boolean startStreaming = false;
                Image img = processInfoElement(element, out startStreaming);
                if (img != null)
                {
                    pictureBox1.Image = img;
                    pictureBox1.Refresh();

                    // A live info step runs a cleanup and adds its credits before the camera
                    // check. A cleanup failure is rethrown with the cleanupFailedError text put
                    // before the original message.
                    if (startStreaming)
                    {
                        int creditCount;
                        try
                        {
                            creditCount = TesterAlgo.Cleanup();
                            UniversalTestRdr.IncCreditCount(testId, creditCount);
                        }
                        catch (Exception e)
                        {
                            throw new Exception(Properties.Resources.cleanupFailedError + " " + e.Message);
                        }

                        // The modal camera check runs with both buttons hidden. Every way out
                        // below shows them again, the throw included.
                        WebCamCheckDialog dlg = new WebCamCheckDialog(webCamReader);
                        //disable next and prev buttons.
                        nextButton.Visible = false;
                        prevButton.Visible = false;
                        dlg.ShowDialog(this);
                        // When the check doesn't pass, the user is told. An OK answer returns
                        // false, so the live info counts as failed in nextButton_Click. Any other
                        // answer ends the session through the thrown exception.
                        if (!dlg.IsAllGreen)
                        {
                            if(MessageBox.Show(this, Properties.Resources.badConditionsException, Properties.Resources.warning_caption,
                                MessageBoxButtons.OK, MessageBoxIcon.Warning) == DialogResult.OK){
                                dlg.Dispose();
                                nextButton.Visible = true;
                                prevButton.Visible = true;
                                return false;
                            }
                            dlg.Dispose();
                            nextButton.Visible = true;
                            prevButton.Visible = true;
                            throw new Exception(Properties.Resources.badConditionsException);
                        }
                        dlg.Dispose();
                        //enable next and prev buttons.
                        nextButton.Visible = true;
                        prevButton.Visible = true;
                    }

                    // A plain info step, or a live one whose check passed, counts as done.
                    return true;
                }
                else
                    throw new XmlException(Properties.Resources.xmlException_info);
            }

            // A calibration step stores its clickable and online flags before anything else. The
            // test calibration and tasks that follow are therefore checked against them even when
            // this calibration fails.
            if (element.Name.Trim().CompareTo("calibration") == 0)
            {
                string output;
                Point gridDimension;
                Boolean clickable, onlineAnalysis, recordVideo, recordAudio, eyeGaze, emotionDetection, shuffle;

                output = "";
                gridDimension = new Point(0, 0);
                clickable = false;
                onlineAnalysis = false;
                shuffle = false;
                recordVideo = false;
                recordAudio = false;
                eyeGaze = false;
                emotionDetection = false;

                List<XmlElement> calibElements = processCalibrationElement(element, out output, out gridDimension,
                    out clickable, out onlineAnalysis, out recordVideo, out recordAudio, out eyeGaze, out emotionDetection, out shuffle);
                isCalibrationClickable = clickable;
                isCalibrationOnline = onlineAnalysis;

                // A main calibration is named after the task to come back to: calibration_main
                // becomes calibration_main_b when startTaskName is b. Other outputs keep their
                // name.
                if (output.CompareTo("calibration_main") == 0 && startTaskName.Length > 0)
                    output += "_" + startTaskName;
                // A calibration with no child elements, or without output, gridW or gridH, is a
                // script error.
                if (calibElements != null)
                {
                    CalibrationMediaDialog dlg = new CalibrationMediaDialog(calibElements, localPath, localResultsPath, output, gridDimension, webCamReader, insightCode,
                        clickable, recordVideo, recordAudio, eyeGaze, emotionDetection, ScreenWidth, ScreenHeight);
                    // A clickable calibration shows a cross cursor on its dialog. Otherwise the
                    // system cursor is hidden while the dialog is open and shown again afterwards.
                    // Hide and Show are paired, so the cursor's hide count returns to where it
                    // was.
                    if (clickable)
                    {
                        dlg.Cursor = Cursors.Cross;
                    }
                    else
                    {
                        Cursor.Hide();   
                    }
                    dlg.ShowDialog(this);
                    if (clickable)
                    {
                        dlg.Cursor = Cursors.Default;
                    }
                    else
                    {
                        Cursor.Show();
                    }
                    // An error or a warning ends the step with false after logging. The fixed
                    // 999999 values fill the two log fields that the progress dialog supplies on
                    // the other paths, since that dialog doesn't run here. Credits are added on
                    // every path, failures included.
                    if (dlg.errorMessage.Length > 0)
                    {
                        MessageBox.Show(this, dlg.errorMessage, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // Errors and warnings also go to their own log, one line per message, each
                        // line starting with a dd.MM.yyyy HH:mm:ss time stamp.
                        File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.errorMessage + Environment.NewLine);
                        dlg.logCalibration(mainLog, output, dlg.start_time, dlg.image_quality_start, dlg.image_quality_min, dlg.image_quality_sum,
                            dlg.image_quality_count, dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max,
                            dlg.head_size_ratio_sum, dlg.head_size_ratio_count, 999999d, 999999, dlg.errorMessage);
                        UniversalTestRdr.IncCreditCount(testId, dlg.CreditCount);
                        dlg.Dispose();
                        return false;
                    }
                    if (dlg.warningMessage.Length > 0)
                    {
                        MessageBox.Show(this, dlg.warningMessage, Properties.Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        File.AppendAllText(warningsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.warningMessage + Environment.NewLine);
                        dlg.logCalibration(mainLog, output, dlg.start_time, dlg.image_quality_start, dlg.image_quality_min, dlg.image_quality_sum,
                            dlg.image_quality_count, dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max,
                            dlg.head_size_ratio_sum, dlg.head_size_ratio_count, 999999d, 999999, dlg.warningMessage);
                        UniversalTestRdr.IncCreditCount(testId, dlg.CreditCount);
                        dlg.Dispose();
                        return false;
                    }
                    // The progress dialog runs only after a calibration without error or warning,
                    // and its RE values go into the main log. An Abort result counts as a failed
                    // step but is still logged and credited.
                    ProgressBarDialog prg = new ProgressBarDialog();
                    var res = prg.ShowDialog(this);
                    if (res == DialogResult.Abort)
                    {
                        dlg.logCalibration(mainLog, output, dlg.start_time, dlg.image_quality_start, dlg.image_quality_min, dlg.image_quality_sum,
                            dlg.image_quality_count, dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max,
                            dlg.head_size_ratio_sum, dlg.head_size_ratio_count, prg.calib_RE_mean, prg.calib_RE_outliers_count, "no error");
                        prg.Dispose();
                        Thread.Sleep(10);
                        UniversalTestRdr.IncCreditCount(testId, dlg.CreditCount);
                        dlg.Dispose();
                        return false;
                    }
                    dlg.logCalibration(mainLog, output, dlg.start_time, dlg.image_quality_start, dlg.image_quality_min, dlg.image_quality_sum,
                            dlg.image_quality_count, dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max,
                            dlg.head_size_ratio_sum, dlg.head_size_ratio_count, prg.calib_RE_mean, prg.calib_RE_outliers_count, "no error");
                    prg.Dispose();
                    Thread.Sleep(10);
                    UniversalTestRdr.IncCreditCount(testId, dlg.CreditCount);
                    dlg.Dispose();
                    // Only a calibration that got past the progress dialog adds a CALIBRATION line
                    // to the sequence file.
                    File.AppendAllText(SequenceFilePath, "CALIBRATION" + Environment.NewLine);
                    return true;
                }
                else
                    throw new XmlException(Properties.Resources.xmlException_calibration);
            }

            if (element.Name.Trim().CompareTo("testcalibration") == 0)
            {
                string output;
                Point gridDimension;
                Boolean onlineAnalysis, recordVideo, recordAudio, eyeGaze, emotionDetection, shuffle;

                output = "";
                gridDimension = new Point(0, 0);
                onlineAnalysis = false;
                shuffle = false;
                recordVideo = false;
                recordAudio = false;
                eyeGaze = false;
                emotionDetection = false;

                // A task has finished cleanly since the last test calibration, so the warning
                // count starts over for this block.
                if (dummyMode)
                {
                    basicUserAttemptCount = 0;
                    dummyMode = false;
                }
                List<XmlElement> calibElements = processTestCalibtaskElement(element, out output, out gridDimension,
                    out onlineAnalysis, out recordVideo, out recordAudio, out eyeGaze, out emotionDetection, out shuffle);

                // Named the same way as calibration_main: testcalibration_main_b when
                // startTaskName is b.
                if (output.CompareTo("testcalibration_main") == 0 && startTaskName.Length > 0)
                    output += "_" + startTaskName;

                // The test calibration must carry the same online_analysis value as the
                // calibration before it; otherwise the script is treated as malformed.
                if (isCalibrationOnline.CompareTo(onlineAnalysis) == 0)
                {
                    if (calibElements != null)
                    {
                        string curFolderPath = "";
                        // Results go into a folder named after the output, with _clickable
                        // appended when the last calibration was clickable, such as
                        // testcalibration_main_b_clickable. The folder is created when missing.
                        if (IsCalibrationClickable)
                            curFolderPath = localResultsPath + @"\" + output + "_clickable";
                        else
                            curFolderPath = localResultsPath + @"\" + output;

                        if (!Directory.Exists(curFolderPath))
                        {
                            Directory.CreateDirectory(curFolderPath);
                        }
                        
                        // Unlike the calibration dialog, the test dialog receives testerType. It
                        // writes into the folder built above.
                        TestCalibrationMediaDialog dlg = new TestCalibrationMediaDialog(calibElements, localPath, curFolderPath,
                            output, gridDimension, webCamReader, testerType, recordVideo, recordAudio, eyeGaze, emotionDetection, ScreenWidth, ScreenHeight);
                        Cursor.Hide();
                        dlg.ShowDialog(this);
                        Cursor.Show();
                        // Live users get the progress dialog before the result is checked, and
                        // acceptance rests on TestCalibrationCheckDialog. Other testers are
                        // checked first, get the progress dialog only on success, and have their
                        // folder uploaded zipped.
                        if (testerType == UniversalTestReader.LIVE_USER)
                        {
                            Thread.Sleep(20);
                            // The progress dialog takes the test calibration dialog and its
                            // folder, so it runs after ShowDialog has returned but before dlg is
                            // disposed.
                            ProgressBarDialog prg = new ProgressBarDialog(dlg, curFolderPath);
                            prg.ShowDialog(this);
                            prg.Dispose();
                            // Read before dlg is disposed below, because the check dialog needs
                            // the colour after the test dialog is gone.
                            Color lastCalibTestColor = dlg.CalibTestPanelColor;
                            Thread.Sleep(20);
                            if (dlg.errorMessage.Length > 0)
                            {
                                MessageBox.Show(this, dlg.errorMessage, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.errorMessage + Environment.NewLine);
                                Thread.Sleep(10);
                                dlg.logTestCalibration(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                    dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max,
                                    dlg.head_size_ratio_sum, dlg.head_size_ratio_count, dlg.calib_max_dist_non_corrected,
                                    dlg.calib_max_dist_corrected, dlg.calib_success_non_corrected, dlg.calib_success_corrected, dlg.errorMessage);
                                dlg.Dispose();
                                isCalibrationOk = false;
                                return false;
                            }
                            if (dlg.warningMessage.Length > 0)
                            {
                                MessageBox.Show(this, dlg.warningMessage, Properties.Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                File.AppendAllText(warningsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.warningMessage + Environment.NewLine);
                                Thread.Sleep(10);
                                dlg.logTestCalibration(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count, 
                                    dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max,
                                    dlg.head_size_ratio_sum, dlg.head_size_ratio_count, dlg.calib_max_dist_non_corrected,
                                    dlg.calib_max_dist_corrected, dlg.calib_success_non_corrected, dlg.calib_success_corrected, dlg.warningMessage);
                                dlg.Dispose();
                                isCalibrationOk = false;
                                return false;
                            }
                            dlg.logTestCalibration(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max,
                                dlg.head_size_ratio_sum, dlg.head_size_ratio_count, dlg.calib_max_dist_non_corrected,
                                dlg.calib_max_dist_corrected, dlg.calib_success_non_corrected, dlg.calib_success_corrected, "no error");
                            dlg.Dispose();
                            //check data.
                            TestCalibrationCheckDialog checkDlg = new TestCalibrationCheckDialog(lastCalibTestColor);
                            checkDlg.StartPosition = FormStartPosition.CenterParent;
                            // Only an OK answer accepts the calibration. Any other result counts
                            // as a failed step, and isCalibrationOk follows the answer.
                            var chk = checkDlg.ShowDialog(this);
                            if (chk == DialogResult.OK)
                            {
                                isCalibrationOk = true;
                                return true;
                            }
                            else
                            {
                                isCalibrationOk = false;
                                return false;
                            }
                        }
                        else
                        {
                            // Non-live flow: errors and warnings are checked before any progress
                            // dialog runs, so a failed attempt skips that work.
                            if (dlg.errorMessage.Length > 0)
                            {
                                MessageBox.Show(this, dlg.errorMessage, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.errorMessage + Environment.NewLine);
                                Thread.Sleep(10);
                                dlg.logTestCalibration(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                    dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max,
                                    dlg.head_size_ratio_sum, dlg.head_size_ratio_count, dlg.calib_max_dist_non_corrected,
                                    dlg.calib_max_dist_corrected, dlg.calib_success_non_corrected, dlg.calib_success_corrected, dlg.errorMessage);
                                dlg.Dispose();
                                isCalibrationOk = false;
                                return false;
                            }
                            // A non-live warning raises basicUserAttemptCount. The box appears
                            // only while the new count is below basic_user_max_attempt_count: with
                            // a limit of 3, the first two warnings are shown and the third is only
                            // logged.
                            if (dlg.warningMessage.Length > 0)
                            {
                                basicUserAttemptCount++;
                                if (basicUserAttemptCount < Properties.Settings.Default.basic_user_max_attempt_count)
                                {
                                    MessageBox.Show(this, dlg.warningMessage, Properties.Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                File.AppendAllText(warningsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.warningMessage + Environment.NewLine);
                                Thread.Sleep(10);
                                dlg.logTestCalibration(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                    dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max,
                                    dlg.head_size_ratio_sum, dlg.head_size_ratio_count, dlg.calib_max_dist_non_corrected,
                                    dlg.calib_max_dist_corrected, dlg.calib_success_non_corrected, dlg.calib_success_corrected, dlg.warningMessage);
                                dlg.Dispose();
                                isCalibrationOk = false;
                                return false;
                            }
                            // Only a result without error or warning reaches the progress dialog
                            // here.
                            Thread.Sleep(20);
                            ProgressBarDialog prg = new ProgressBarDialog(dlg, curFolderPath);
                            prg.ShowDialog(this);
                            prg.Dispose();
                            dlg.logTestCalibration(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count, 
                                dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max,
                                dlg.head_size_ratio_sum, dlg.head_size_ratio_count, dlg.calib_max_dist_non_corrected,
                                dlg.calib_max_dist_corrected, dlg.calib_success_non_corrected, dlg.calib_success_corrected,  "no error");
                            dlg.Dispose();
                            isCalibrationOk = true;
                            // Here the folder is zipped before upload, unlike the task uploads
                            // further down.
                            startUploadProcess(curFolderPath, true);
                            return true;
                        }
                    }
                    else
                        throw new XmlException(Properties.Resources.xmlException_testCalib);
                }
                else
                    throw new XmlException(Properties.Resources.xmlException_testCalib_calib);
            }

            // Image task. On a fresh start the children are read again, and reshuffled when
            // shuffle is set. On a resume only the flags and output are read, and the kept
            // imageElements continue from imageStartIndex.
            if (element.Name.Trim().CompareTo("watchtask") == 0)
            {
                String output;
                Boolean onlineAnalysis, recordVideo, recordAudio, eyeGaze, emotionDetection, shuffle;

                output = "";
                onlineAnalysis = false;
                shuffle = false;
                recordVideo = false;
                recordAudio = false;
                eyeGaze = false;
                emotionDetection = false;

                if (imageStartIndex == 0)
                {
                    imageElements = processImagetaskElement(element, out output, out onlineAnalysis, out recordVideo, out recordAudio, out eyeGaze, out emotionDetection, out shuffle);
                }
                else
                {
                    processImagetaskElement(element, out output, out onlineAnalysis, out recordVideo, out recordAudio, out eyeGaze, out emotionDetection, out shuffle);
                }

                if (isCalibrationOnline.CompareTo(onlineAnalysis) == 0)
                {
                    if (imageElements != null)
                    {
                        string curFilesPath = "";
                        // Live users write all task results straight into the results folder.
                        // Other testers get a subfolder named after output, created when missing.
                        if (testerType == UniversalTestReader.LIVE_USER)
                        {
                            curFilesPath = localResultsPath;
                        }
                        else
                        {
                            curFilesPath = localResultsPath + @"\" + output;
                        }

                        if (!Directory.Exists(curFilesPath))
                        {
                            Directory.CreateDirectory(curFilesPath);
                        }
                        

                        // The dialog starts at imageStartIndex and gets the group ids unchanged.
                        // The system cursor is hidden for its whole run.
                        ImageMediaDialog dlg = new ImageMediaDialog(imageElements, localPath, curFilesPath, 
                            imageStartIndex, output, webCamReader, recordVideo, recordAudio, eyeGaze, emotionDetection, ScreenWidth, ScreenHeight, groupStimuliIds);
                            
                        Cursor.Hide();
                        dlg.ShowDialog(this);
                        Cursor.Show();
                        // On an error or a warning, the progress dialog still processes what was
                        // recorded from imageStartIndex on. The dialog's ActiveImageIndex then
                        // becomes the next start, so a retry resumes at the item where this run
                        // stopped. Only the warning path raises basicUserAttemptCount.
                        if (dlg.errorMessage.Length > 0)
                        {
                            MessageBox.Show(this, dlg.errorMessage, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.errorMessage + Environment.NewLine);
                            ProgressBarDialog prg = new ProgressBarDialog(dlg, curFilesPath, imageStartIndex);
                            prg.ShowDialog(this);
                            prg.Dispose();
                            this.imageStartIndex = dlg.ActiveImageIndex;
                            isCalibrationOk = false;
                            dlg.logWatchTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum,
                                dlg.head_size_ratio_count, dlg.errorMessage);
                            dlg.Dispose();
                            return false;
                        }
                        if (dlg.warningMessage.Length > 0)
                        {
                            MessageBox.Show(this, dlg.warningMessage, Properties.Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            File.AppendAllText(warningsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.warningMessage + Environment.NewLine);
                            ProgressBarDialog prg = new ProgressBarDialog(dlg, curFilesPath, imageStartIndex);
                            prg.ShowDialog(this);
                            prg.Dispose();
                            this.imageStartIndex = dlg.ActiveImageIndex;
                            isCalibrationOk = false;
                            this.basicUserAttemptCount++;
                            dlg.logWatchTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum,
                                dlg.head_size_ratio_count, dlg.warningMessage);
                            dlg.Dispose();
                            return false;
                        }
                        // Clean end: the data from imageStartIndex on is processed before the
                        // index is reset to 0, and dummyMode lets the next test calibration reset
                        // the warning count.
                        ProgressBarDialog prg2 = new ProgressBarDialog(dlg, curFilesPath, imageStartIndex);
                        prg2.ShowDialog(this);
                        prg2.Dispose();
                        this.imageStartIndex = 0;
                        dummyMode = true;
                        dlg.logWatchTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                            dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum,
                            dlg.head_size_ratio_count, "no error");
                        // Taken before Dispose, since dataCorrection reads it after the dialog is
                        // gone.
                        List<InfoMediaDialog.StimuliInfo> info = dlg.StimuliInfo;
                        dlg.Dispose();
                        // The ids collected during this task become part of AllStimuliIds only
                        // now; a failed run leaves them in stimuliIds.
                        this.allStimuliIds.AddRange(this.stimuliIds);
                        this.stimuliIds.Clear();

                        Thread.Sleep(10);
                        // The quality pass finishes before the uploader is started for the same
                        // folder.
                        dataCorrection(curFilesPath, info);
                        Thread.Sleep(10);
                        startUploadProcess(curFilesPath, false);

                        return true;
                    }
                    else
                        throw new XmlException(Properties.Resources.xmlException_watch);
                }
                else
                    throw new XmlException(Properties.Resources.xmlException_watch_calib);
            }

            // Clickable image task. It follows the watchtask flow, but the dialog also gets
            // shuffle and record_screen, and the system cursor stays visible for clicking.
            if (element.Name.Trim().CompareTo("clicktask") == 0)
            {
                String output;
                Boolean onlineAnalysis, recordVideo, recordAudio, recordScreen, eyeGaze, emotionDetection, shuffle;

                output = "";
                onlineAnalysis = false;
                shuffle = false;
                recordVideo = false;
                recordAudio = false;
                eyeGaze = false;
                emotionDetection = false;

                if (imageStartIndex == 0)
                {
                    imageElements = processClicktaskElement(element, out output, out onlineAnalysis, out recordVideo, out recordAudio, out recordScreen, out eyeGaze, out emotionDetection, out shuffle);
                }
                else
                {
                    processClicktaskElement(element, out output, out onlineAnalysis, out recordVideo, out recordAudio, out recordScreen, out eyeGaze, out emotionDetection, out shuffle);
                }


                if (isCalibrationOnline.CompareTo(onlineAnalysis) == 0)
                {
                    if (imageElements != null)
                    {
                        string curFilesPath = "";
                        if (testerType == UniversalTestReader.LIVE_USER)
                        {
                            curFilesPath = localResultsPath;
                        }
                        else
                        {
                            curFilesPath = localResultsPath + @"\" + output;
                        }

                        if (!Directory.Exists(curFilesPath))
                        {
                            Directory.CreateDirectory(curFilesPath);
                        }
                        
                        // Besides the watchtask arguments, this dialog receives shuffle and
                        // recordScreen.
                        ClickableImageMediaDialog dlg = new ClickableImageMediaDialog(imageElements, localPath, curFilesPath, imageStartIndex, output,
                            webCamReader, shuffle, recordVideo, recordAudio, recordScreen, eyeGaze, emotionDetection, ScreenWidth, ScreenHeight, groupStimuliIds);
                        dlg.ShowDialog(this);
                        if (dlg.errorMessage.Length > 0)
                        {
                            MessageBox.Show(this, dlg.errorMessage, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.errorMessage + Environment.NewLine);
                            ProgressBarDialog prg = new ProgressBarDialog(dlg, curFilesPath, imageStartIndex);
                            prg.ShowDialog(this);
                            prg.Dispose();
                            this.imageStartIndex = dlg.ActiveImageIndex;
                            isCalibrationOk = false;
                            dlg.logClickTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count, dlg.head_movement_max,
                                dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum, dlg.head_size_ratio_count, dlg.errorMessage);
                            dlg.Dispose();
                            return false;
                        }
                        if (dlg.warningMessage.Length > 0)
                        {
                            MessageBox.Show(this, dlg.warningMessage, Properties.Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            File.AppendAllText(warningsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.warningMessage + Environment.NewLine);
                            ProgressBarDialog prg = new ProgressBarDialog(dlg, curFilesPath, imageStartIndex);
                            prg.ShowDialog(this);
                            prg.Dispose();
                            this.basicUserAttemptCount++;
                            this.imageStartIndex = dlg.ActiveImageIndex;
                            isCalibrationOk = false;
                            dlg.logClickTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count, dlg.head_movement_max,
                                dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum, dlg.head_size_ratio_count, dlg.warningMessage);
                            dlg.Dispose();
                            return false;
                        }
                        ProgressBarDialog prg2 = new ProgressBarDialog(dlg, curFilesPath, imageStartIndex);
                        prg2.ShowDialog(this);
                        prg2.Dispose();
                        this.imageStartIndex = 0;
                        dummyMode = true;
                        dlg.logClickTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count, dlg.head_movement_max,
                                dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum, dlg.head_size_ratio_count, "no error");
                        List<InfoMediaDialog.StimuliInfo> info = dlg.StimuliInfo;
                        dlg.Dispose();
                        this.allStimuliIds.AddRange(this.stimuliIds);
                        this.stimuliIds.Clear();

                        Thread.Sleep(10);
                        dataCorrection(curFilesPath, info);
                        Thread.Sleep(10);
                        startUploadProcess(curFilesPath, false);
                        return true;
                    }
                    else
                        throw new XmlException(Properties.Resources.xmlException_click);
                }
                else
                    throw new XmlException(Properties.Resources.xmlException_click_calib);
            }

            // Video task. It follows the watchtask flow, except that no progress dialog runs on
            // any path and the cursor is hidden only when showCursor is false.
            if (element.Name.Trim().CompareTo("videotask") == 0)
            {
                String output;
                Boolean onlineAnalysis, recordVideo, recordAudio, eyeGaze, emotionDetection, shuffle, showCursor;

                output = "";
                onlineAnalysis = false;
                shuffle = false;
                recordVideo = false;
                recordAudio = false;
                eyeGaze = false;
                emotionDetection = false;
                showCursor = false;

                if (imageStartIndex == 0)
                {
                    imageElements = processVideotaskElement(element, out output, out onlineAnalysis, out recordVideo, out recordAudio, out eyeGaze, out emotionDetection, out shuffle, out showCursor);
                }
                else
                {
                    processVideotaskElement(element, out output, out onlineAnalysis, out recordVideo, out recordAudio, out eyeGaze, out emotionDetection, out shuffle, out showCursor);
                }


                if (isCalibrationOnline.CompareTo(onlineAnalysis) == 0)
                {
                    if (imageElements != null)
                    {
                        string curFilesPath = "";
                        if (testerType == UniversalTestReader.LIVE_USER)
                        {
                            curFilesPath = localResultsPath;
                        }
                        else
                        {
                            curFilesPath = localResultsPath + @"\" + output;
                        }

                        if (!Directory.Exists(curFilesPath))
                        {
                            Directory.CreateDirectory(curFilesPath);
                        }
                        
                        // showCursor goes to the dialog as well as deciding the system cursor
                        // below.
                        VideoMediaDialog dlg = new VideoMediaDialog(imageElements, localPath, curFilesPath, imageStartIndex, output,
                            webCamReader, recordVideo, recordAudio, eyeGaze, emotionDetection, ScreenWidth, ScreenHeight, showCursor);
                        if (!showCursor)
                        {
                            Cursor.Hide();
                        }
                        dlg.ShowDialog(this);
                        if (!showCursor)
                        {
                            Cursor.Show();
                        }
                        if (dlg.errorMessage.Length > 0)
                        {
                            MessageBox.Show(this, dlg.errorMessage, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.errorMessage + Environment.NewLine);
                            isCalibrationOk = false;
                            this.imageStartIndex = dlg.ActiveImageIndex;
                            dlg.logVideoTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum,
                                dlg.head_size_ratio_count, dlg.errorMessage);
                            dlg.Dispose();
                            return false;
                        }
                        if (dlg.warningMessage.Length > 0)
                        {
                            MessageBox.Show(this, dlg.warningMessage, Properties.Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            File.AppendAllText(warningsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.warningMessage + Environment.NewLine);
                            this.basicUserAttemptCount++;
                            isCalibrationOk = false;
                            this.imageStartIndex = dlg.ActiveImageIndex;
                            dlg.logVideoTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum,
                                dlg.head_size_ratio_count, dlg.warningMessage);
                            dlg.Dispose();
                            return false;
                        }
                        dummyMode = true;
                        this.imageStartIndex = 0;
                        dlg.logVideoTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum,
                                dlg.head_size_ratio_count, "no error");
                        List<InfoMediaDialog.StimuliInfo> info = dlg.StimuliInfo;
                        dlg.Dispose();

                        this.allStimuliIds.AddRange(this.stimuliIds);
                        this.stimuliIds.Clear();

                        Thread.Sleep(10);
                        dataCorrection(curFilesPath, info);
                        Thread.Sleep(10);
                        startUploadProcess(curFilesPath, false);
                        return true;
                    }
                    else
                        throw new XmlException(Properties.Resources.xmlException_video);
                }
                else
                    throw new XmlException(Properties.Resources.xmlException_video_calib);
            }

            // Web task. webTaskCounter is raised on entry, then the watchtask flow runs with the
            // web flags. An error or a warning here leaves imageStartIndex unchanged, and a
            // progress dialog runs only for free browsing.
            if (element.Name.Trim().CompareTo("webtask") == 0)
            {
                String output;
                Boolean onlineAnalysis, recordVideo, recordAudio, recordScreen, eyeGaze, emotionDetection, shuffle, manualNavigation, freeBrowsing, useChromium, virtualShopping, timelineMockup;
                int speedsterTimeout;

                output = "";
                onlineAnalysis = false;
                shuffle = false;
                recordVideo = false;
                recordAudio = false;
                recordScreen = false;
                eyeGaze = false;
                emotionDetection = false;
                manualNavigation = false;
                freeBrowsing = false;
                virtualShopping = false;
                timelineMockup = false;
                useChromium = true;
                speedsterTimeout = 5000;
                webTaskCounter++;

                if (imageStartIndex == 0)
                {
                    imageElements = processWebtaskElement(element, out output, out onlineAnalysis, out recordVideo, out recordAudio, out recordScreen, out eyeGaze, out emotionDetection, out shuffle, out manualNavigation, out freeBrowsing, out useChromium, out virtualShopping, out timelineMockup, out speedsterTimeout);
                }
                else
                {
                    processWebtaskElement(element, out output, out onlineAnalysis, out recordVideo, out recordAudio, out recordScreen, out eyeGaze, out emotionDetection, out shuffle, out manualNavigation, out freeBrowsing, out useChromium, out virtualShopping, out timelineMockup, out speedsterTimeout);
                }

                if (isCalibrationOnline.CompareTo(onlineAnalysis) == 0)
                {
                    if (imageElements != null)
                    {
                        string curFilesPath = "";
                        if (testerType == UniversalTestReader.LIVE_USER)
                        {
                            curFilesPath = localResultsPath;
                        }
                        else
                        {
                            curFilesPath = localResultsPath + @"\" + output;
                        }

                        if (!Directory.Exists(curFilesPath))
                        {
                            Directory.CreateDirectory(curFilesPath);
                        }
                        
                        // All web flags, speedsterTimeout included, go to the dialog.
                        WebTaskMediaDialog dlg = new WebTaskMediaDialog(imageElements, localPath, curFilesPath, imageStartIndex,
                            output, webCamReader, recordVideo, recordAudio, recordScreen, eyeGaze, emotionDetection, ScreenWidth, ScreenHeight, manualNavigation, freeBrowsing, useChromium, virtualShopping, timelineMockup, speedsterTimeout);
                        dlg.ShowDialog(this);
                        // For free browsing the progress dialog runs straight after the web
                        // dialog, before errors and warnings are checked, so its work is done even
                        // when the step then fails. Tasks whose dialog doesn't report
                        // isSpeedsterTask are counted.
                        if (freeBrowsing)
                        {
                            ProgressBarDialog prg2 = new ProgressBarDialog(UniversalTestRdr, dlg, output, curFilesPath, errorsLog);
                            prg2.ShowDialog(this);
                            prg2.Dispose();
                            if (!dlg.isSpeedsterTask)
                                nonSpeedsterCounter++;
                        }
                        if (dlg.errorMessage.Length > 0)
                        {
                            MessageBox.Show(this, dlg.errorMessage, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.errorMessage + Environment.NewLine);
                            isCalibrationOk = false;
                            dlg.logWebTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum,
                                dlg.head_size_ratio_count, dlg.errorMessage);
                            dlg.Dispose();
                            return false;
                        }
                        if (dlg.warningMessage.Length > 0)
                        {
                            MessageBox.Show(this, dlg.warningMessage, Properties.Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            File.AppendAllText(warningsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.warningMessage + Environment.NewLine);
                            this.basicUserAttemptCount++;
                            isCalibrationOk = false;
                            dlg.logWebTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum,
                                dlg.head_size_ratio_count, dlg.warningMessage);
                            dlg.Dispose();
                            return false;
                        }
                        // A clean end follows the same order as the other tasks: reset the index,
                        // set dummyMode, log, take StimuliInfo, merge the ids, grade the data,
                        // upload.
                        this.imageStartIndex = 0;
                        dummyMode = true;
                        dlg.logWebTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum,
                                dlg.head_size_ratio_count, "no error");
                        List<InfoMediaDialog.StimuliInfo> info = dlg.StimuliInfo;
                        dlg.Dispose();
                        this.allStimuliIds.AddRange(this.stimuliIds);
                        this.stimuliIds.Clear();

                        Thread.Sleep(10);
                        dataCorrection(curFilesPath, info);
                        Thread.Sleep(10);
                        startUploadProcess(curFilesPath, false);
                        return true;
                    }
                    else
                        throw new XmlException(Properties.Resources.xmlException_web);
                }
                else
                    throw new XmlException(Properties.Resources.xmlException_web_calib);
            }

            // Web recorder task. It is read with the watchtask reader and reuses the watchtask
            // exception texts. Its dialog gets the user and password taken from the survey
            // arguments.
            if (element.Name.Trim().CompareTo("webrecordertask") == 0)
            {
                String output;
                Boolean onlineAnalysis, recordVideo, recordAudio, eyeGaze, emotionDetection, shuffle;

                output = "";
                onlineAnalysis = false;
                shuffle = false;
                recordVideo = false;
                recordAudio = false;
                eyeGaze = false;
                emotionDetection = false;

                if (imageStartIndex == 0)
                {
                    imageElements = processImagetaskElement(element, out output, out onlineAnalysis, out recordVideo, out recordAudio, out eyeGaze, out emotionDetection, out shuffle);
                    
                }
                else
                {
                    processImagetaskElement(element, out output, out onlineAnalysis, out recordVideo, out recordAudio, out eyeGaze, out emotionDetection, out shuffle);
                }

                if (isCalibrationOnline.CompareTo(onlineAnalysis) == 0)
                {
                    if (imageElements != null)
                    {
                        string curFilesPath = "";
                        if (testerType == UniversalTestReader.LIVE_USER)
                        {
                            curFilesPath = localResultsPath;
                        }
                        else
                        {
                            curFilesPath = localResultsPath + @"\" + output;
                        }

                        if (!Directory.Exists(curFilesPath))
                        {
                            Directory.CreateDirectory(curFilesPath);
                        }

                        // Index 0 holds the user and index 1 the password. Either is an empty
                        // string when it is absent from the survey arguments.
                        string[] auth = getAuthUserAndPass();
                        
                        // Instead of group ids or a record_screen flag, the recorder dialog
                        // receives the two credentials.
                        WebTaskRecorderMediaDialog dlg = new WebTaskRecorderMediaDialog(imageElements, localPath, curFilesPath, imageStartIndex,
                            output, webCamReader, recordVideo, recordAudio, eyeGaze, emotionDetection, ScreenWidth, ScreenHeight, auth[0], auth[1]);
                        dlg.ShowDialog(this);    
                        if (dlg.errorMessage.Length > 0)
                        {
                            MessageBox.Show(this, dlg.errorMessage, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.errorMessage + Environment.NewLine);
                            this.imageStartIndex = dlg.ActiveImageIndex;
                            isCalibrationOk = false;
                            dlg.logWebRecorderTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum,
                                dlg.head_size_ratio_count, dlg.errorMessage);
                            dlg.Dispose();
                            return false;
                        }
                        if (dlg.warningMessage.Length > 0)
                        {
                            MessageBox.Show(this, dlg.warningMessage, Properties.Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            File.AppendAllText(warningsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + dlg.warningMessage + Environment.NewLine);
                            this.imageStartIndex = dlg.ActiveImageIndex;
                            this.basicUserAttemptCount++;
                            isCalibrationOk = false;
                            dlg.logWebRecorderTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum,
                                dlg.head_size_ratio_count, dlg.warningMessage);
                            dlg.Dispose();
                            return false;
                        }
                        this.imageStartIndex = 0;
                        dummyMode = true;
                        dlg.logWebRecorderTask(mainLog, output, dlg.start_time, dlg.image_quality_min, dlg.image_quality_sum, dlg.image_quality_count,
                                dlg.head_movement_max, dlg.head_movement_sum, dlg.head_movement_count, dlg.head_size_ratio_max, dlg.head_size_ratio_sum,
                                dlg.head_size_ratio_count, "no error");
                        List<InfoMediaDialog.StimuliInfo> info = dlg.StimuliInfo;
                        dlg.Dispose();
                        this.allStimuliIds.AddRange(this.stimuliIds);
                        this.stimuliIds.Clear();

                        Thread.Sleep(10);
                        dataCorrection(curFilesPath, info);
                        Thread.Sleep(10);
                        startUploadProcess(curFilesPath, false);
                        return true;
                    }
                    else
                        throw new XmlException(Properties.Resources.xmlException_watch);
                }
                else
                    throw new XmlException(Properties.Resources.xmlException_watch_calib);
            }


            // Survey step. It builds the survey address from src, the survey arguments and the
            // user, shows it, and always returns true, so a survey never sends the user back.
            if (element.Name.Trim().CompareTo("surveytask") == 0)
            {
                String output;
                String src;
                src = processSurveytaskElement(element, out output);
                string surveyArgs = UniversalTestRdr.GetSurveyArgs();
                // Worked cases with user U and arguments a=1. s.html gives s.html?a=1&pt_user=U.
                // s.html?x=1 gives s.html?x=1&a=1&pt_user=U. s.html? gives s.html?a=1&pt_user=U.
                // Blank arguments add only pt_user=U, by the same three rules. Null arguments
                // leave src unchanged.
                if (surveyArgs != null)
                {
                    surveyArgs = surveyArgs.Trim();
                    if (surveyArgs.Length > 0)
                    {
                        surveyArgs = surveyArgs + @"&pt_user=" + UniversalTestRdr.User;
                        if (src.Contains(@"?"))
                        {
                            if (src.IndexOf("?") < src.Length - 1)
                            {
                                src = src + @"&" + surveyArgs;
                            }
                            else
                            {
                                src += surveyArgs;
                            }
                        }
                        else
                        {
                            src = src + @"?" + surveyArgs;
                        }

                    }
                    else if(src.Contains(@"?"))
                    {
                        if (src.IndexOf("?") < src.Length - 1)
                        {
                            src = src + @"&pt_user=" + UniversalTestRdr.User;
                        }
                        else
                        {
                            src = src + @"pt_user=" + UniversalTestRdr.User;
                        }
                    }
                    else
                    {
                        src = src + @"?pt_user=" + UniversalTestRdr.User;
                    }
                }
                
                // Only an empty result skips the dialog. That happens when src is missing or empty
                // and the survey arguments are null.
                if (src.Length > 0)
                {
                    string url = "";
                    // A src that names a file inside the script folder opens that file, with the
                    // query that was added above. Anything else is passed to Uri as given, and a
                    // relative or malformed value makes the Uri constructor throw.
                    string srcFile = src.Split('?')[0];
                    if (File.Exists(localPath + @"\" + srcFile))
                    {
                        // AbsoluteUri turns the local path into a file URI, and the query text
                        // after the file name is appended to it unchanged.
                        url = new Uri(localPath + @"\" + srcFile).AbsoluteUri + src.Substring(srcFile.Length);
                    }
                    else
                    {
                        url = src;
                    }
                    // Answers are saved to a CSV named after output in the results folder, so
                    // output survey1 gives survey1.csv. The step is logged as no error however the
                    // dialog closed.
                    SurveyDialog dlg = new SurveyDialog(new Uri(url), localResultsPath + @"\" + output + ".csv");
                    dlg.ShowDialog(this);
                    dlg.logSurveyTask(mainLog, output, dlg.start_time, "no error");
                    dlg.Dispose();
                }
                return true;
            }

            // No branch matched the element name.
            throw new XmlException(Properties.Resources.xmlException_elem);
        }
        #endregion

        #region Region Create video path
        /// <summary>
        /// Opens a video writer through OpenCVCamera for the codec named in the
        /// rec_video_fourcc_codec setting. divx and xvid each pass their own code to the writer.
        /// Any other name throws badCodecException, and a non-zero result from the writer throws
        /// createVideoException.
        /// </summary>
        private void createVideoWriter(String recPath, double fps, int w, int h)
        {
            if (Properties.Settings.Default.rec_video_fourcc_codec.CompareTo("divx") == 0)
            {
                //media initialization
                int divx_mac = 0x58564944;
                int rez = OpenCVCamera.createVideoWriter(recPath, divx_mac, fps, w, h);
                if (rez != 0)
                {
                    throw new Exception(Properties.Resources.createVideoException);
                }
            }
            else if (Properties.Settings.Default.rec_video_fourcc_codec.CompareTo("xvid") == 0)
            {
                //media initialization
                int xvid_mac = 0x64697678;
                int rez = OpenCVCamera.createVideoWriter(recPath, xvid_mac, fps, w, h);
                if (rez != 0)
                {
                    throw new Exception(Properties.Resources.createVideoException);
                }
            }
            else
            {
                throw new Exception(Properties.Resources.badCodecException);
            }
        }
        #endregion

        #region Form Overrides
        /// <summary>
        /// Runs the first step once the form is visible. An empty script gets an error message and
        /// a close image on Next; clicking it finds no next element and closes the form with OK.
        /// Any exception, from the first step or from the setup here, shows the message, logs it
        /// and closes the form with Abort, without the confirmation prompt.
        /// </summary>
        private void InfoMediaDialog_Shown(object sender, EventArgs e)
        {
            try
            {
                if (currentXmlElementIndex == -1)
                {
                    MessageBox.Show(Properties.Resources.infoDialogError1, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + Properties.Resources.infoDialogError1 + Environment.NewLine);
                    nextButton.Image = Properties.Resources.close;
                    nextButton.Refresh();
                }
                else
                {
                    XmlElement elem = xmlElements[currentXmlElementIndex];
                    if (elem != null)
                    {

                        // Unlike the click handlers, this handler calls setButtonsText before the
                        // step runs and ignores the step's true or false result.
                        setButtonsText();
                        try
                        {
                            processElement(elem);
                        }
                        catch (Exception exc)
                        {
                            MessageBox.Show(exc.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + exc.Message + Environment.NewLine);
                            regularClose = true;
                            this.DialogResult = DialogResult.Abort;
                            Close();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + exc.Message + Environment.NewLine);
                regularClose = true;
                this.DialogResult = DialogResult.Abort;
                Close();
            }
        }

        /// <summary>
        /// Sets Previous and the Next image from the current position and the element that follows
        /// it. Previous is disabled at index 0 and enabled at index 1. At other indexes it keeps
        /// its state, except that it is disabled whenever a calibration comes next. Next shows the
        /// next image before an info, the start image before calibration, watchtask or clicktask,
        /// and the close image at the last element. Before any other kind it keeps its image.
        /// </summary>
        private void setButtonsText()
        {
            if (currentXmlElementIndex == 0)
            {
                prevButton.Enabled = false;
            }
            else if (currentXmlElementIndex == 1)
            {
                prevButton.Enabled = true;
            }

            if (currentXmlElementIndex + 1 < xmlElements.Count)
            {
                String nextElemName = xmlElements[currentXmlElementIndex + 1].Name;
                if (nextElemName.CompareTo("info") == 0)
                {
                    // The image is scaled to the button width rounded down to a multiple of 4, so
                    // a 103-pixel button gets a 100-pixel-wide image.
                    Bitmap bmpImg = new Bitmap(Properties.Resources.next, new Size(nextButton.Width / 4 * 4, nextButton.Height));
                    nextButton.Image = bmpImg;
                    nextButton.Refresh();
                }
                else if (nextElemName.CompareTo("calibration") == 0)
                {
                    Bitmap bmpImg = new Bitmap(Properties.Resources.start, new Size(nextButton.Width / 4 * 4, nextButton.Height));
                    nextButton.Image = bmpImg;
                    nextButton.Refresh();
                    prevButton.Enabled = false;
                }
                else if (nextElemName.CompareTo("watchtask") == 0)
                {
                    Bitmap bmpImg = new Bitmap(Properties.Resources.start, new Size(nextButton.Width / 4 * 4, nextButton.Height));
                    nextButton.Image = bmpImg;
                    nextButton.Refresh();
                }
                else if (nextElemName.CompareTo("clicktask") == 0)
                {
                    Bitmap bmpImg = new Bitmap(Properties.Resources.start, new Size(nextButton.Width / 4 * 4, nextButton.Height));
                    nextButton.Image = bmpImg;
                    nextButton.Refresh();
                }
            }
            else
            {
                //last element from list.
                Bitmap bmpImg = new Bitmap(Properties.Resources.close, new Size(nextButton.Width / 4 * 4, nextButton.Height));
                nextButton.Image = bmpImg;
                nextButton.Refresh();
            }
        }


        /// <summary>
        /// True only when optional is exactly "true" after trimming. Any other value, or no
        /// attribute, keeps the element.
        /// </summary>
        private Boolean isElemOptional(XmlElement elem)
        {
            return elem.HasAttribute("optional") && (elem.GetAttribute("optional").Trim().CompareTo("true") == 0);
        }

        /// <summary>
        /// Moves to the next step, runs it, and decides from its result what follows. Nothing runs
        /// unless the camera reports CamOk; otherwise the session ends with Abort. Reaching the end
        /// of the script empties startTaskName and closes the form with OK. Any exception ends the
        /// session with Abort after the message and stack trace are logged.
        /// </summary>
        private void nextButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (webCamReader.CamOk)
                {
                    XmlElement elem = getNextXmlElement();

                    // After an accepted test calibration, optional steps are skipped. With
                    // isCalibrationOk true and steps [info optional, watchtask], Next lands on the
                    // watchtask. If every remaining step is optional, elem ends null and the form
                    // closes with OK.
                    for (; elem != null && isCalibrationOk && isElemOptional(elem); elem = getNextXmlElement()) { }

                    if (elem != null)
                    {
                        Boolean proc = processElement(elem);
                        setButtonsText();

                        if (elem.Name.CompareTo("info") == 0)
                        {
                            // A live info that passed its camera check moves straight on to the
                            // step after it without another click, and that step's result isn't
                            // checked here. On a failed check the backward search finds this same
                            // live info first, so the element just before it runs again.
                            if (elem.HasAttribute("live") && elem.GetAttribute("live").CompareTo("true") == 0)
                            {
                                if(proc){
                                    elem = getNextXmlElement();
                                    if (elem != null)
                                    {
                                        processElement(elem);
                                        setButtonsText();
                                    }
                                    else
                                    {
                                        startTaskName = "";
                                        regularClose = true;
                                        this.DialogResult = DialogResult.OK;
                                        Close();
                                    }
                                }
                                else
                                {
                                    elem = jumpBeforeLastLiveInfoXmlElement();
                                    processElement(elem);
                                }
                            }
                        }
                        else if (elem.Name.CompareTo("testcalibration") == 0 && elem.HasAttribute("output") &&
                            elem.GetAttribute("output").CompareTo("testcalibration_main") == 0)
                        {
                            // A main test calibration that passed continues at the next step. When
                            // a start task is remembered, it continues instead at the element that
                            // jumpToTask returns, the one just before that task.
                            if (proc)
                            {
                                elem = getNextXmlElement();
                                if (elem != null)
                                {
                                    if (startTaskName != null && startTaskName.Length > 0)
                                    {
                                        // Trace: with the main test calibration at 2, an info at
                                        // 5, a clicktask with output b at 6 and startTaskName b,
                                        // Next moves to 3. jumpToTask then walks to 6 and returns
                                        // the info at 5, which runs next.
                                        elem = jumpToTask(startTaskName);
                                        processElement(elem);
                                        setButtonsText();
                                    }
                                    else
                                    {
                                        processElement(elem);
                                        setButtonsText();
                                    }
                                }
                                else
                                {
                                    startTaskName = "";
                                    regularClose = true;
                                    this.DialogResult = DialogResult.OK;
                                    Close();
                                }
                            }
                            else
                            {
                                // A failed main test calibration counts an attempt. Below
                                // basic_user_max_attempt_count the user is sent back before the
                                // last live info to calibrate again; at the limit the script moves
                                // on just as after a pass. With a limit of 3, attemptCount 1
                                // becomes 2 and the user repeats; from 2 it becomes 3 and the
                                // session moves on.
                                attemptCount++;
                                if (attemptCount < Properties.Settings.Default.basic_user_max_attempt_count)
                                {
                                    elem = jumpBeforeLastLiveInfoXmlElement();
                                    processElement(elem);
                                }
                                else
                                {
                                    elem = getNextXmlElement();
                                    if (elem != null)
                                    {
                                        if (startTaskName != null && startTaskName.Length > 0)
                                        {
                                            elem = jumpToTask(startTaskName);
                                            processElement(elem);
                                            setButtonsText();
                                        }
                                        else
                                        {
                                            processElement(elem);
                                            setButtonsText();
                                        }
                                    }
                                    else
                                    {
                                        startTaskName = "";
                                        regularClose = true;
                                        this.DialogResult = DialogResult.OK;
                                        Close();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Any other step that succeeded first stores the next task's output as
                            // startTaskName, then moves on.
                            if (proc)
                            {
                                setStartTaskNameWithNextTaskOutput();
                                elem = getNextXmlElement();
                                if (elem != null)
                                {
                                    processElement(elem);
                                    setButtonsText();
                                }
                                else
                                {
                                    startTaskName = "";
                                    regularClose = true;
                                    this.DialogResult = DialogResult.OK;
                                    Close();
                                }
                            }
                            else
                            {
                                // Any other failed step counts an attempt, with no limit on this
                                // path, and goes back before the last live info.
                                attemptCount++;
                                elem = jumpBeforeLastLiveInfoXmlElement();
                                processElement(elem);
                            }
                        }
                    }
                    else
                    {
                        startTaskName = "";
                        regularClose = true;
                        this.DialogResult = DialogResult.OK;
                        Close();
                    }
                }
                else
                {
                    MessageBox.Show(Properties.Resources.cameraDisconnectedError, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " Camera disconnected!" + Environment.NewLine);
                    regularClose = true;
                    this.DialogResult = DialogResult.Abort;
                    Close();
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + exc.Message + exc.StackTrace + Environment.NewLine);
                regularClose = true;
                this.DialogResult = DialogResult.Abort;
                Close();
            }
        }

        /// <summary>
        /// Steps back once, skipping optional elements while the calibration is accepted. Landing
        /// on anything other than an info goes further back, to the element just before the nearest
        /// earlier live info. The step's result is ignored. Without a camera, or on any exception,
        /// the session ends with Abort.
        /// </summary>
        private void prevButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (webCamReader.CamOk)
                {
                    XmlElement elem = getPreviousXmlElement();

                    for (; elem != null && isCalibrationOk && isElemOptional(elem); elem = getPreviousXmlElement()) { }
                    if (elem != null && elem.Name.CompareTo("info") != 0)
                    {
                        elem = jumpBeforeLastLiveInfoXmlElement();
                    }

                    if (elem != null)
                    {
                        processElement(elem);
                        setButtonsText();
                    }
                }
                else
                {
                    MessageBox.Show(Properties.Resources.cameraDisconnectedError, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " Camera disconnected!" + Environment.NewLine);
                    regularClose = true;
                    this.DialogResult = DialogResult.Abort;
                    Close();
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + exc.Message + Environment.NewLine);
                regularClose = true;
                this.DialogResult = DialogResult.Abort;
                Close();
            }
        }

        /// <summary>
        /// Runs one more cleanup and credit update after the form has closed; a failure only shows
        /// a message. Under a lock on the form, the camera check loop is stopped before the stream
        /// is closed.
        /// </summary>
        private void InfoMediaDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            try{
                int creditCount = TesterAlgo.Cleanup();
                UniversalTestRdr.IncCreditCount(testId, creditCount);
            }catch(Exception ex){
                MessageBox.Show(Properties.Resources.cleanupFailedError + " " + ex.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            lock (this)
            {
                if (webCamReader != null)
                {
                    webCamReader.stopCamCheck();
                    webCamReader.closeWebCamStream();
                }
            }
        }

        /// <summary>
        /// Closes started by the code itself pass straight through. Any other close, such as the
        /// window's close button, asks first with No as the default, and only Yes lets the form
        /// close.
        /// </summary>
        private void InfoMediaDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!regularClose)
            {
                var result = MessageBox.Show(this, Properties.Resources.testTerminationInfo,
                    Properties.Resources.warning_caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (result == DialogResult.Yes)
                {
                    e.Cancel = false;
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }
        #endregion

        #region Region ResizeFunctions

        /// <summary>
        /// Fits the panel into 80% of the form along whichever side limits it, keeping the designer
        /// panel's aspect ratio, and centres it. The picture box and buttons are scaled from their
        /// designer sizes by the panel's growth. For a 1920x1080 form and a 4:3 panel, 1920 &lt;
        /// 1080*4/3 = 1440 is false, so the height decides: the panel becomes 1152x864 at (384,
        /// 108). Any exception, such as from a zero designer size, restores the designer layout on
        /// an 862x719 form.
        /// </summary>
        private void scaleControlsToForm()
        {
            try
            {
                if (this.Width < this.Height * panel1Size.Width / panel1Size.Height)
                {
                    // Width-limited case: for a 1000x1000 form and a 4:3 panel, 1000 < 1333, so
                    // the panel becomes 800 wide and 600 high.
                    panel1.Size = new Size(Convert.ToInt32(this.Width * 0.8), Convert.ToInt32(this.Width * 0.8 * panel1Size.Height / panel1Size.Width));//the size of panel 
                    panel1.Location = new Point((this.Size.Width - panel1.Size.Width) / 2, (this.Size.Height - panel1.Size.Height) / 2);
                    // The picture box keeps its own designer aspect ratio, and its top offset is a
                    // 3-pixel margin scaled by the panel's height growth. Each integer product is
                    // truncated by the division.
                    pictureBox1.Size = new Size(panel1.Width * pictureBox1Size.Width / panel1Size.Width, panel1.Width * pictureBox1Size.Width / panel1Size.Width * pictureBox1Size.Height / pictureBox1Size.Width);
                    pictureBox1.Location = new Point((panel1.Size.Width - pictureBox1.Size.Width) / 2, 3 * panel1.Size.Height / panel1Size.Height);
                    prevButton.Width = panel1.Width * prevButtonSize.Width / panel1Size.Width;
                    prevButton.Height = panel1.Height * prevButtonSize.Height / panel1Size.Height;
                    nextButton.Width = panel1.Width * nextButtonSize.Width / panel1Size.Width;
                    nextButton.Height = panel1.Height * nextButtonSize.Height / panel1Size.Height;
                    //enlarged image dimensions are already taken into account, because we use panel1 size (which is already scaled)
                    prevButton.Location = new Point(pictureBox1.Location.X, prevButtonLoc.Y * panel1.Height / panel1Size.Height);
                    // Next is right-aligned with the picture box and Previous left-aligned. Both
                    // keep their designer vertical position, scaled by the panel height.
                    nextButton.Location = new Point(pictureBox1.Location.X + pictureBox1.Width - nextButton.Width, nextButtonLoc.Y * panel1.Height / panel1Size.Height);
                }
                else
                {
                    panel1.Size = new Size(Convert.ToInt32(this.Height * 0.8 * panel1Size.Width / panel1Size.Height), Convert.ToInt32(this.Height * 0.8));//the size of panel 
                    panel1.Location = new Point((this.Size.Width - panel1.Size.Width) / 2, (this.Size.Height - panel1.Size.Height) / 2);
                    pictureBox1.Size = new Size(panel1.Width * pictureBox1Size.Width / panel1Size.Width, panel1.Width * pictureBox1Size.Width / panel1Size.Width * pictureBox1Size.Height / pictureBox1Size.Width);
                    pictureBox1.Location = new Point((panel1.Size.Width - pictureBox1.Size.Width) / 2, 3 * panel1.Size.Height / panel1Size.Height);
                    prevButton.Size = new Size(panel1.Width * prevButtonSize.Width / panel1Size.Width, panel1.Height * prevButtonSize.Height / panel1Size.Height);
                    nextButton.Size = new Size(panel1.Width * nextButtonSize.Width / panel1Size.Width, panel1.Height * nextButtonSize.Height / panel1Size.Height);
                    //enlarged image dimensions are already taken into account, because we use panel1 size (which is already scaled)
                    prevButton.Location = new Point(pictureBox1.Location.X, prevButtonLoc.Y * panel1.Height / panel1Size.Height);
                    nextButton.Location = new Point(pictureBox1.Location.X + pictureBox1.Width - nextButton.Width, nextButtonLoc.Y * panel1.Height / panel1Size.Height);
                }
                this.Refresh();
            }
            catch (Exception)
            {
                this.Size = new Size(862, 719);
                prevButton.Size = prevButtonSize;
                nextButton.Size = nextButtonSize;
                panel1.Size = panel1Size;
                pictureBox1.Size = pictureBox1Size;
                prevButton.Location = prevButtonLoc;
                nextButton.Location = nextButtonLoc;
                panel1.Location = panel1Loc;
                pictureBox1.Location = pictureBox1Loc;
                this.Refresh();
            }
        }

        /// <summary>
        /// Rebuilds the next image at the new button size, its width rounded down to a multiple of
        /// 4. A resize therefore puts the next image back even when setButtonsText had set start or
        /// close.
        /// </summary>
        private void nextButton_Resize(object sender, EventArgs e)
        {
            Bitmap bmpImg = new Bitmap(Properties.Resources.next, new Size(nextButton.Width / 4 * 4, nextButton.Height));
            nextButton.Image = bmpImg;
        }
        /// <summary>
        /// Same rebuild for Previous, using the prev image.
        /// </summary>
        private void prevButton_Resize(object sender, EventArgs e)
        {
            Bitmap bmpImg = new Bitmap(Properties.Resources.prev, new Size(prevButton.Width / 4 * 4, prevButton.Height));
            prevButton.Image = bmpImg;
        }

        /// <summary>
        /// Names each screenshot from the timer's signal time: day, month and year, then hours,
        /// minutes and seconds separated by underscores. Two events in the same second therefore
        /// write the same file.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            createScreenshot(localResultsPath + @"\screenShot_" + e.SignalTime.ToString("ddMMyyyy_HH_mm_ss") + ".jpg");
        }
        #endregion

        #region Region Correcting data
        /// <summary>
        /// Grades each stimulus's gaze CSV and appends one row per stimulus to the data cleaning
        /// file, writing the header first when the file doesn't exist yet. A stimulus is usable
        /// only when four checks pass: enough points, enough of them inside the stimulus, a spread
        /// around the median of at least the set share of width and height, and no half holding the
        /// halvesRatio share or more. A stimulus whose CSV is missing gets no row. Any exception
        /// ends the pass, is shown and logged, and the stimuli after it get no row.
        /// </summary>
        private void dataCorrection(String folderPath, List<InfoMediaDialog.StimuliInfo> stimuliInfo)
        {
            try
            {
                string csvFilePath;
                List<Int32> csvTimes = new List<Int32>();
                List<Point> csvData = new List<Point>();
                int csvDuration = 0;
                int gazePointsNo = 0;
                Boolean gazeNoSuccess = false;
                int gazePointsInRatio = 0;
                double ratioInRatio = 0;
                Boolean ratio0Success = false;
                int gazePointsAreDeviated_X = 0;
                double deviationX = 0;
                double deviationY = 0;
                double deviationX_median = 0;
                double deviationY_median = 0;
                int gazePointsAreDeviated_X_median = 0;
              
                
                if (!File.Exists(dataCleaningPath))
                {
                    // The header is written once per results folder; later tasks append their rows
                    // to the same file.
                    File.WriteAllText(dataCleaningPath, "Stimulus;;Usable;;Enough_Points;Good_InRatio;Good_Deviation;Good_Dev_Median;Good_Halves;;Points_No;InRatio;Dev_X;Dev_Y;Dev_X_Med;Dev_Y_Med;leftHalf;rightHalf;upHalf;downHalf;;duration" + Environment.NewLine);
                }
                for(int t=0;t<stimuliInfo.Count;t++){
                    csvFilePath = stimuliInfo[t].csvOutput;
                    csvData.Clear();
                    csvTimes.Clear();
                    gazePointsNo = 0;
                    gazeNoSuccess = false;
                    gazePointsInRatio = 0;
                    ratioInRatio = 0;
                    ratio0Success = false;
                    gazePointsAreDeviated_X = 0;
                    deviationX = 0;
                    deviationY = 0;
                    deviationX_median = 0;
                    deviationY_median = 0;

                    gazePointsAreDeviated_X_median = 0;

                    int leftXPoints = 0;
                    int rightXPoints = 0;
                    int upYPoints = 0;
                    int downYPoints = 0;
                    double leftHalf = 0;
                    double rightHalf = 0;
                    double upHalf = 0;
                    double downHalf = 0;
                    int halvesSuccess = 0;

                    if (File.Exists(csvFilePath))
                    {
                        // Each line must hold time;x;y as integers; any further fields are
                        // ignored. A line that doesn't convert throws and ends the whole pass.
                        using (var reader = new StreamReader(File.OpenRead(csvFilePath)))
                        {
                            while (!reader.EndOfStream)
                            {
                                var line = reader.ReadLine();
                                var values = line.Split(';');
                                Point p = new Point(0, 0);
                                csvTimes.Add(Convert.ToInt32(values[0]));
                                p.X = Convert.ToInt32(values[1]);
                                p.Y = Convert.ToInt32(values[2]);
                                csvData.Add(p);

                            }
                            gazeNoSuccess = false;
                            ratio0Success = false;
                            ratioInRatio = 0;
                            gazePointsInRatio = 0;
                            gazePointsAreDeviated_X = 0;
                            deviationX = 0;
                            deviationY = 0;
                            gazePointsAreDeviated_X_median = 0;
                            deviationX_median = 0;
                            deviationY_median = 0;
                            csvDuration = 0;
                            // Duration in seconds: the last line's time divided by 1000, rounded
                            // half to even. 12500 gives 12.5 and then 12, while 13500 gives 14.
                            if (csvTimes.Count > 0)
                            {
                                double durationTime = Convert.ToDouble(csvTimes[csvTimes.Count - 1]) / 1000;
                                csvDuration = Convert.ToInt32(Math.Round(durationTime));
                            }
                            gazePointsNo = csvData.Count;
                            // Enough points means at least minGazePointsPerSecond times the
                            // duration and at least minGazePointsTotal. At a rate setting of 20,
                            // 12 seconds need 240 points even when the total minimum is lower.
                            if (csvData.Count < (Properties.Settings.Default.dataCleaning_minGazePointsPerSecond * csvDuration) ||
                                csvData.Count < Properties.Settings.Default.dataCleaning_minGazePointsTotal)
                            {
                                gazeNoSuccess = false;
                            }
                            else
                            {
                                gazeNoSuccess = true;
                            }

                            gazePointsInRatio = 0;
                            // Points count as inside only strictly between 0 and the stimulus
                            // size, so a point at x 0, or at x equal to the width, is outside.
                            for (int i = 0; i < csvData.Count; i++)
                            {
                                if (csvData[i].X > 0 && csvData[i].X < stimuliInfo[t].width && csvData[i].Y > 0 && csvData[i].Y < stimuliInfo[t].height)
                                {
                                    gazePointsInRatio++;
                                }
                            }
                            // The inside share is compared with dataCleaning_minInRatio; 80 of 100
                            // points inside gives 0.80.
                            ratioInRatio = ((double)gazePointsInRatio) / ((double)csvData.Count);
                            if (ratioInRatio < Properties.Settings.Default.dataCleaning_minInRatio)
                            {
                                ratio0Success = false;
                            }
                            else
                            {
                                ratio0Success = true;
                            }
                            double medianX = 0;
                            double medianY = 0;
                            // Sorted copies for the medians. ThenBy only orders the ties and
                            // doesn't change the median value.
                            List<Point> sortedDataX = csvData.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
                            List<Point> sortedDataY = csvData.OrderBy(p => p.Y).ThenBy(p => p.X).ToList();
                            // An even count averages the middle pair. An empty gaze file keeps
                            // the medians and means at 0.
                            if (csvData.Count > 0 && csvData.Count % 2 == 0)
                            {
                                // For X values 10, 20, 30 and 40 the median is (20 + 30) / 2 = 25.
                                medianX = (sortedDataX[sortedDataX.Count / 2 - 1].X + sortedDataX[sortedDataX.Count / 2].X) / 2.0;
                                medianY = (sortedDataY[sortedDataY.Count / 2 - 1].Y + sortedDataY[sortedDataY.Count / 2].Y) / 2.0;
                            }
                            else if (csvData.Count > 0)
                            {
                                medianX = sortedDataX[(sortedDataX.Count - 1) / 2].X;
                                medianY = sortedDataY[(sortedDataY.Count - 1) / 2].Y;
                            }
                            double avgValX = csvData.Count > 0 ? csvData.Average(d => d.X) : 0;
                            double avgValY = csvData.Count > 0 ? csvData.Average(d => d.Y) : 0;
                            
                            // Population spreads, dividing by n rather than n - 1, taken around
                            // the median and around the mean. X values 10 and 30 with median 20
                            // give sqrt((100 + 100) / 2) = 10.
                            double sumX = csvData.Sum(d => Math.Pow(d.X - medianX, 2));
                            double sumY = csvData.Sum(d => Math.Pow(d.Y - medianY, 2));
                            double stdevX_median = Math.Sqrt(sumX / csvData.Count());
                            double stdevY_median = Math.Sqrt(sumY / csvData.Count());
                            sumX = 0; sumY = 0;
                            sumX = csvData.Sum(d => Math.Pow(d.X - avgValX, 2));
                            sumY = csvData.Sum(d => Math.Pow(d.Y - avgValY, 2));
                            double stdevX = Math.Sqrt(sumX / csvData.Count());
                            double stdevY = Math.Sqrt(sumY / csvData.Count());
                            deviationX = stdevX;
                            deviationY = stdevY;
                            deviationX_median = stdevX_median;
                            deviationY_median = stdevY_median;
                            // The spread passes only when both axes reach their thresholds, a
                            // share of the width for X and of the height for Y; if either falls
                            // short the flag is 0. The mean-based flag is only written to the row.
                            // The usable verdict uses the median-based one.
                            if (stdevX < Properties.Settings.Default.dataCleaning_deviation_Th_X * stimuliInfo[t].width ||
                                stdevY < Properties.Settings.Default.dataCleaning_deviation_Th_Y * stimuliInfo[t].height)
                            {
                                gazePointsAreDeviated_X = 0;
                            }
                            else
                            {
                                gazePointsAreDeviated_X = 1;
                            }
                            if (stdevX_median < Properties.Settings.Default.dataCleaning_deviation_Th_X * stimuliInfo[t].width ||
                                stdevY_median < Properties.Settings.Default.dataCleaning_deviation_Th_Y * stimuliInfo[t].height)
                            {
                                gazePointsAreDeviated_X_median = 0;
                            }
                            else
                            {
                                gazePointsAreDeviated_X_median = 1;
                            }

                            leftXPoints = 0;
                            rightXPoints = 0;
                            upYPoints = 0;
                            downYPoints = 0;
                            leftHalf = 0;
                            rightHalf = 0;
                            upHalf = 0;
                            downHalf = 0;
                            halvesSuccess = 0;
                            for (int i = 0; i < csvData.Count; i++)
                            {
                                // The halves split at integer half sizes: for width 1001 the split
                                // is at 500, and a point at x 500 counts as right.
                                if (csvData[i].X < (stimuliInfo[t].width / 2))
                                {
                                    leftXPoints++;
                                }
                                else
                                {
                                    rightXPoints++;
                                }
                                if (csvData[i].Y < (stimuliInfo[t].height / 2))
                                {
                                    upYPoints++;
                                }
                                else
                                {
                                    downYPoints++;
                                }
                            }
                            leftHalf = (((double)leftXPoints) / ((double)csvData.Count));
                            rightHalf = (((double)rightXPoints) / ((double)csvData.Count));
                            upHalf = (((double)upYPoints) / ((double)csvData.Count));
                            downHalf = (((double)downYPoints) / ((double)csvData.Count));
                            // The halves pass only when no half holds the halvesRatio share or
                            // more. 95 of 100 points on the left give leftHalf 0.95, which fails
                            // any ratio up to 0.95.
                            if (leftHalf < Properties.Settings.Default.dataCleaning_halvesRatio &&
                                rightHalf < Properties.Settings.Default.dataCleaning_halvesRatio &&
                                upHalf < Properties.Settings.Default.dataCleaning_halvesRatio &&
                                downHalf < Properties.Settings.Default.dataCleaning_halvesRatio)
                            {
                                halvesSuccess = 1;
                            }
                            else
                            {
                                halvesSuccess = 0;
                            }
                            int resultStimulus = 0;
                            // Usable needs the point count, inside share, median spread and halves
                            // checks all passing.
                            if (gazeNoSuccess == true && ratio0Success == true && gazePointsAreDeviated_X_median == 1 && halvesSuccess == 1)
                            {
                                resultStimulus = 1;
                            }

                            // The row follows the header columns in order: file name without
                            // extension, the usable flag, and the five check flags. Then come the
                            // point count, the inside share, the four spreads and the four half
                            // shares, each with two decimals, and the duration in seconds. Empty
                            // columns separate the groups.
                            File.AppendAllText(dataCleaningPath, Path.GetFileNameWithoutExtension(csvFilePath) + ";;"
                                + resultStimulus.ToString()
                                + ";;" + (gazeNoSuccess ? 1 : 0).ToString() + ";" + (ratio0Success ? 1 : 0).ToString() + ";" + gazePointsAreDeviated_X.ToString() + ";" + gazePointsAreDeviated_X_median.ToString() +
                                ";" +halvesSuccess.ToString() + ";;" + gazePointsNo.ToString() + ";" + ratioInRatio.ToString("0.00") + ";" + deviationX.ToString("0.00") + ";" + deviationY.ToString("0.00") +
                                ";" + deviationX_median.ToString("0.00") + ";" + deviationY_median.ToString("0.00") + ";" + leftHalf.ToString("0.00") + ";" + rightHalf.ToString("0.00") + ";" + upHalf.ToString("0.00") + ";" + downHalf.ToString("0.00")+
                                ";;"+csvDuration.ToString() + Environment.NewLine);
                        }

                    }
                }

              
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                File.AppendAllText(errorsLog, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + e.Message + e.StackTrace + Environment.NewLine);
            }
        }
        #endregion

        /// <summary>
        /// One shown stimulus, as handed to the data pass. dataCorrection reads csvOutput as the
        /// gaze CSV path, and width and height as the bounds for the inside and halves checks.
        /// </summary>
        public struct StimuliInfo
        {
            public string csvOutput;
            public string csvCorrectedOutput;
            public int width;
            public int height;
            public string stimuliType;
        }
    }
}
