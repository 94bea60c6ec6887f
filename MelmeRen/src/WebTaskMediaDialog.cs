/*
 * Runs a web task: a sequence of pages, each described by a "webscreen" XML element, is shown in
 * one embedded browser while the user's eye gaze, emotions, clicks and visited URLs are written to
 * per-page CSV files, and webcam video, audio and the screen can be recorded. When the form is
 * shown it starts closeAllProcessor, which blocks on overlayDialogSleeper. It then builds one
 * template per element in setMainWebscreen, loads the first page and starts analyzeOnline on a
 * background thread. Browser navigation events only allow moves to template URLs (unless free
 * browsing), and setWebscreen swaps in the new page's stickers and output files. A pulse on
 * overlayDialogSleeper (final target, timeout, "finish" video id or failed setup) makes
 * closeAllProcessor clear the analysis flag, so analyzeOnline stops its recorders and closes the
 * form through the captured UI SynchronizationContext. Fields shared between these threads are
 * read and written under lock(this), mostly through the *Sync properties.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CefSharp;
using CefSharp.WinForms;
using System.IO;
using System.Runtime;
using System.Diagnostics;
using System.Linq;

namespace MelmeRen
{
    public partial class WebTaskMediaDialog : Form
    {
        // Constant value was found in the "windows.h" header file.
        private const int CP_NOCLOSE_BUTTON = 0x200;

        // Constants
        public const int XVID_CODEC = 0x64697678; //XVID

        /// <summary>
        /// Screen video frame rate and the matching frame spacing in milliseconds: 1000 / 15 =
        /// 66.67 ms, which recScreen uses to pace frames.
        /// </summary>
        public const int FRAMERATE = 15;
        public const double INTERVAL = 66.67;
        /// <summary>
        /// Width of the screen video; the height keeps the screen's aspect ratio, e.g. a 1920x1080
        /// screen gives 800 * 1080 / 1920 = 450.
        /// </summary>
        public const int VIDEO_WIDTH = 800;

        /// <summary>
        /// Return codes of setWebscreen: the URL matches no template, it matches a template marked
        /// final_target, or it matches an ordinary template.
        /// </summary>
        private const int HREF_FORBIDDEN = -1;
        private const int HREF_FINAL = 0;
        private const int HREF_OK = 1;

        /// <summary>
        /// Address the browser is created with before the first stimulus loads; the URL logging in
        /// processClick and closeAllProcessor skips it so it never shows up in the links CSV.
        /// </summary>
        public const string dummyUrl = "http://wait.example/wait.html";

        // Variables for sceen capture   
        private int screenWidth;
        private int screenHeight;
        private int screenBoundsX;
        private int screenBoundsY;
        /// <summary>
        /// videoWidth is handed to the screen video writer together with the full screen size;
        /// videoHeight is derived from it in the constructor.
        /// </summary>
        private int videoWidth;
        private int videoHeight;
        

        // Variables - shared + functions Sync over them
        private SynchronizationContext synchronizationContext;
        /// <summary>
        /// Pulsed at the end of analyzeOnline, after all recorders have stopped.
        /// </summary>
        private object sleeper;  // Sleeps main thread before exiting this dialog
        /// <summary>
        /// Set by checkScrollable: true when every non-null sticker of the page is marked vertical,
        /// and also when there are no stickers. When true, analyzeOnline passes the current scroll
        /// offset to the gaze analysis; otherwise it passes 0.
        /// </summary>
        private bool scrollable;  // Contains information if page is scrollable (contains "vertical" stickers)
        private string localPath; // Path where stimuli are located (path to the folder "stimuli")
        private string taskName;

        
        /// <summary>
        /// Base name for every output file of the current page, taken from the element's "output"
        /// attribute, e.g. "shop" gives shop.csv, shop_corrected.csv, shop_click.csv and so on.
        /// </summary>
        private string stimuli_output; //stimuli output - nombre del stimuli sin extension
        private WebCamReader webCamReader; // Camera reader from task sequence main window // Use webCamReaderSync!
        private List<XmlElement> imageElementList; // List of stimuli
        private int newWebBrowserY;  // Y coordinate of web browser with actual stimuli          
        /// <summary>
        /// Recomputed on each scroll as the previous offset minus the new scroll top; stickers and
        /// the help mark are moved by this amount.
        /// </summary>
        private int delta; // Contains difference between actual Y coordinate of web browser with stimuli and its original coordinate (always 0)
        private int scrollDeltaSum; // Contains summed up all scroll Y - movements
        /// <summary>
        /// Set by processClick and read by the navigation handlers: a navigation is only accepted
        /// (and checked against the templates) when a click in the page or on a sticker came before
        /// it.
        /// </summary>
        private bool htmlDocumentClicked; // Contains information whether an HTML element is clicked
        private Thread algoThread;   // Main thread
        private bool analysisStarted; // Contains if main thread is running
        private string errMessage; // error message
        private string warnMessage; // warning message
        private string csvFilePrefix;  //csvFileName without extension
        private string csvFilePath; // with extension
        private string csvCorrectedFilePath; // with extension
        private string csvEmotionFilePath; // with extension
        private string csvClickFilePath; // with extension
        private string csvBrowsingLinksFilePath; // with extension
        private string screenVideoFilePath; // with extension
        private string recVideoFilePath; // with extension
        private string recAudioFilePath; // with extension
        private int imageStartIndex;
        /// <summary>
        /// Starts at the given start index and is incremented on every page change made while
        /// analyzeOnline is running.
        /// </summary>
        private int activeImageIndex; // equals list index on the actual showed image
        /// <summary>
        /// Cleared while the output paths of a new page are being switched and set again
        /// afterwards, so the analysis thread never appends rows to a file that belongs to the
        /// previous page.
        /// </summary>
        private bool writeEyegazeToCsv; // Set true when browser is loaded and stimuli is displayed an vice versa in other cases
        /// <summary>
        /// Origin of every millisecond timestamp written to the click, gaze, emotion and URL CSVs;
        /// it is reset each time a new page is set.
        /// </summary>
        private DateTime stimuliStartTime; // Start time scratched from algorithm lasting
        private bool recScreenStarted; // Contains information whether rec screen in thread was started
        /// <summary>
        /// Time of the last written screen frame; recScreen compares the current time against it to
        /// pace frames to INTERVAL.
        /// </summary>
        private DateTime lastRecScreenTime; // Used to determine time for next frame
        /// <summary>
        /// 1 in debug mode, otherwise 0; passed unchanged to TesterAlgo.analyzeImageScrollEmo.
        /// </summary>
        private int log_errors;


        // Variables used for logging - data
        public DateTime start_time;
        /// <summary>
        /// Statistics accumulated by analyzeOnline on every analyzed frame and later passed to
        /// logWebTask. The minimum starts at 1000 so that the first real quality value replaces it.
        /// </summary>
        public double image_quality_min;
        public double image_quality_sum;
        public int image_quality_count;
        public double head_movement_max;
        public double head_movement_sum;
        public int head_movement_count;
        public double head_size_ratio_max;
        public double head_size_ratio_sum;
        public int head_size_ratio_count;

 

        // Variables for recording
        public int _recordVideo;
        /// <summary>
        /// The recording and analysis switches are stored as 0 or 1 because _eyeGaze and
        /// _emotionDetection are handed to the native analysis as integers.
        /// </summary>
        public int _recordAudio;
        public int _recordScreen;
        public int _eyeGaze;
        public int _emotionDetection;
        /// <summary>
        /// Starts true; on its first pass the analysis loop restarts the webcam and audio recorders
        /// on the current paths and then clears it.
        /// </summary>
        private bool isNewStimuli;



        // Speedster variables
        public bool isSpeedsterTask;



        // Variables for timeout stimuli ending
        private System.Windows.Forms.Timer timeoutTimer;   // Timer for stimuli show timeout. After every change of stimuli this timer is reseted through the browser event

        // Variables for special Webtask
        private System.Windows.Forms.Timer speedsterTimer; // Speed tester
        private bool manualNavigation; // Stimuli transition clicked from http html code
        /// <summary>
        /// When true, navigation is not restricted to template URLs and the visited addresses are
        /// logged to the links CSV instead.
        /// </summary>
        private bool freeBrowsing; // free browsing next page set through webtask xml
        /// <summary>
        /// Passed to every PtWebBrowser that is created here.
        /// </summary>
        private bool useChromium; // use Chromium web browser
        /// <summary>
        /// When true, every jsTimer tick calls setTimelineMockupScroll on the browser.
        /// </summary>
        private bool timelineMockup; // timeline mockup
        /// <summary>
        /// In milliseconds; the speedster timer fires 1000 ms after this, and only then is
        /// isSpeedsterTask set to false.
        /// </summary>
        private int speedsterTimeout; // timeout to consider the task as spedster

        // Variables for virtual shopping
        private bool virtualShopping; // Virtual shopping activated?  free browsing web page    

        // Variables used for detecting cursor position
        private System.Drawing.Point mousePosition;

        // Variables used for display message box over the browser
        private LightMessageBox lmb;

        // Web browser + WebTask properties       
        private List<PtWebBrowser> webTaskBrowsers; // Contains all web task pages
        /// <summary>
        /// The single browser control reused for every page: on a page change, setAllButBrowser
        /// copies the template's data (stickers, timeout, help fields) into it and the control
        /// itself stays.
        /// </summary>
        private PtWebBrowser activeBrowser; // Contains current loaded web page
        private bool stickersAdded; // Contains information whether stickers were added to the active browser

        // Variables listening on active browser
        private bool dummyPage;
        /// <summary>
        /// dummyPage (above) starts true and is cleared by the first load-end or document-complete
        /// event; firstPageLoaded reports its negation.
        /// </summary>
        private bool firstNavigation;

        // Browser disposing
        private bool browserDisposed; // Contains information whether browser was disposed or not

        // Variables listening location URL history        
        private List<InfoMediaDialog.StimuliInfo> stimuliInfo;  //List to compare stimuli with csv file and get results


        // Controls
        private System.Windows.Forms.Timer jsTimer = new System.Windows.Forms.Timer();

        // out of date
        private Panel helpMarkPanel;
        /// <summary>
        /// Registered in the page's JavaScript as "bound". It holds the last click coordinates,
        /// scroll top and video data together with "old" copies, so jsTimer can spot changes by
        /// comparing the two.
        /// </summary>
        private JSBound jsBound;




        /// <summary>
        /// -1 until the first page is set up, then 0, and after that the stimulus-relative time of
        /// the last click. URL rows are only written when it is above 0, i.e. once the user has
        /// clicked at least once.
        /// </summary>
        private int lastUrlTimestamp;
        private string lastUrlValue;            
        /// <summary>
        /// Parallel lists: entry i of urls, urlTimestamps and urlNormalizedStartTimestamps describe
        /// the same logged URL or video (video entries store the inner video time in ms, page
        /// entries 0).
        /// </summary>
        private List<int> urlTimestamps;
        private List<String> urls;
        private List<int> urlNormalizedStartTimestamps;


        // overlayDialogSleeper
        private Object overlayDialogSleeper;
        // Set with the pulses sent while the page is set up, which may come before
        // closeAllProcessor waits.
        private bool closeAllRequested;
        /// <summary>
        /// Help overlay shown over the browser; closeAllProcessor reads its DialogResult to decide
        /// whether the task is written as finished, abandoned or canceled.
        /// </summary>
        private BasicMessageBox overlayDialog;   
        /// <summary>
        /// Background thread running closeAllProcessor; it is started before the first page is set
        /// up.
        /// </summary>
        private Thread closeAllThread;

        /// <summary>
        /// Adds CP_NOCLOSE_BUTTON (the Win32 CS_NOCLOSE class style) to the window class, which
        /// disables the Close item of the window menu and the title-bar close button.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams myCp = base.CreateParams;
                myCp.ClassStyle = myCp.ClassStyle | CP_NOCLOSE_BUTTON;
                return myCp;
            }
        }

        /// <summary>
        /// Only stores parameters and creates helpers, timers and the overlay; no page is loaded
        /// until the form is shown. The bool flags are converted to 0/1 integers and the help
        /// overlay gets a log file under the stimuli folder.
        /// </summary>
        public WebTaskMediaDialog(List<XmlElement> imageElements, string path, string resultsPath, int startIndex,
             string outputName, WebCamReader camReader, bool recordVideo, bool recordAudio, bool recordScreen, bool eyeGaze, bool emotionDetection, 
             int _screenWidth, int _screenHeight, bool _manualNavigation,
             bool _freeBrowsing, bool _useChromium, bool _virtualShopping, bool _timelineMockup, int _speedsterTimeout)
        {           
            // Must run first because panel1, which is positioned next, is created by
            // InitializeComponent.
            InitializeComponent();

            // Set panel at center of secondary monitor
            panel1.Location = new Point(_screenWidth / 2 - panel1.Width / 2, panel1.Location.Y);

            // Lock object that analyzeOnline pulses when it finishes.
            sleeper = new object();

            // Measures the screen that holds the form at construction time; these sizes are used
            // for the analysis box, the overlay position and the screen video.
            screenWidth = Screen.FromControl(this).Bounds.Width;
            screenHeight = Screen.FromControl(this).Bounds.Height;
            screenBoundsX = Screen.FromControl(this).Bounds.X;
            screenBoundsY = Screen.FromControl(this).Bounds.Y;
            videoWidth = VIDEO_WIDTH;
            // Integer arithmetic, so the height is truncated, e.g. 1366x768 gives 800 * 768 / 1366
            // = 449.
            videoHeight = VIDEO_WIDTH * screenHeight / screenWidth;

            // Load the most important parameters
            localPath = path;
            imageElementList = imageElements;
            webCamReader = camReader;
            // Captured here so the background threads can marshal CloseForm and browser disposal
            // back onto this thread; this requires the constructor to run on the UI thread.
            synchronizationContext = SynchronizationContext.Current;

            // Load recording parameters
            _recordVideo = 0;
            _recordAudio = 0;
            _recordScreen = 0;
            _eyeGaze = 0;
            _emotionDetection = 0;
            // true becomes 1 and false stays 0.
            if (recordVideo) _recordVideo = 1;
            if (recordAudio) _recordAudio = 1;
            if (recordScreen) _recordScreen = 1;
            if (eyeGaze) _eyeGaze = 1;
            if (emotionDetection) _emotionDetection = 1;


            // Load CSV filename management
            csvFilePrefix = resultsPath + "\\";
            // Empty until setMainWebscreen builds the real paths; analyzeOnline treats an empty
            // screen video path as not ready yet.
            screenVideoFilePath = "";
            recVideoFilePath = ""; 
            recAudioFilePath = "";
            errMessage = "";
            warnMessage = "";
            taskName = outputName;
            imageStartIndex = startIndex;
            activeImageIndex = startIndex;

            // Initialize thread fields
            writeEyegazeToCsv = false;
            recScreenStarted = false;
            // DateTime.MinValue makes the first interval check in recScreen large, so no wait
            // happens before the first frame.
            lastRecScreenTime = DateTime.MinValue;   // determines the minimum value for System.DateTime.
            #region Recognizing debug mode

            // We didn't have a means to observe information of a task which was not successful. We wanted to see the image quality, the error message, etc. The only possability was to watch the video (which we didn't want to do). 
            // So, a file "log.txt" appears in the folder "test_001" where all the control info is displayed. To be able to do that the following "if-block" with the following variables is created
            if(MelmeRen.Properties.Settings.Default.debug_mode == true)
            {
                // Debug mode switches the native analysis logging on.
                log_errors = 1;
            }
            else
            {
                log_errors = 0;
            }
            #endregion
    
            // Debug text fields initialization        
            start_time = DateTime.Now;
            image_quality_min = 1000;  // Very high number because we want minimum number
            image_quality_sum = 0;
            image_quality_count = 0;
            head_movement_max = 0;
            head_movement_sum = 0;
            head_movement_count = 0;
            head_size_ratio_max = 0;
            head_size_ratio_sum = 0;
            head_size_ratio_count = 0;

            // Internal variables
            analysisStarted = false;
            // Makes the analysis loop restart its recorders once on its first pass.
            isNewStimuli = true;
            // Stays true unless the speedster timer fires before the form closes.
            isSpeedsterTask = true;
            stimuliStartTime = DateTime.Now;
            htmlDocumentClicked = false;
            mousePosition = new System.Drawing.Point(10, 10); // value is not important
            stickersAdded = false;
            // True until the browser reports its first load, which is what firstPageLoaded checks.
            dummyPage = true;
            firstNavigation = true;
            // Replaced by checkScrollable once the first page's stickers are known.
            scrollable = true;

            // Initialize new list
            stimuliInfo = new List<InfoMediaDialog.StimuliInfo>();
            // Small red marker that OnHelpTimeoutEvent shows at the help position and
            // processScroll moves along with the page.
            helpMarkPanel = new Panel();
            helpMarkPanel.BackColor = Color.Red;
            helpMarkPanel.ForeColor = Color.Red;
            helpMarkPanel.Size = new System.Drawing.Size(10, 10);
            helpMarkPanel.Location = new Point(0, 0);
            helpMarkPanel.Visible = false;
            Controls.Add(helpMarkPanel);

            // The interval is set per page from the element's timeout; when it fires the task
            // ends.
            timeoutTimer = new System.Windows.Forms.Timer();
            timeoutTimer.Tick += new EventHandler(OnTimeoutEvent);       

            // Initialize Speedster
            speedsterTimer = new System.Windows.Forms.Timer();
            // The interval is in milliseconds, e.g. a speedster timeout of 5000 gives a timer of
            // 6000 ms.
            speedsterTimer.Interval = (_speedsterTimeout + 1000);
            speedsterTimer.Tick += new EventHandler(SpeedsterEvent);

            // WebTask variables load from webtask parameters    
            manualNavigation = _manualNavigation;
            freeBrowsing = _freeBrowsing;     
            useChromium = _useChromium;
            timelineMockup = _timelineMockup;
            speedsterTimeout = _speedsterTimeout;
            virtualShopping = _virtualShopping;

            // jsBound initialization
            jsBound = new JSBound();

            // overlayDialogSleeper initialization
            overlayDialogSleeper = new Object();
            // The overlay shares overlayDialogSleeper and writes its log to webTask_log.txt inside
            // the video folder of the stimuli path.
            overlayDialog  = new BasicMessageBox("WebTask", overlayDialogSleeper, path + "\\" +
                MelmeRen.Properties.Settings.Default.rec_video_folder_name + "\\webTask_log.txt", outputName, this);

            
            overlayDialog.Opacity = 0.75;

            browserDisposed = false;

            // Initialize lastUrl
            lastUrlTimestamp = -1;
            // Empty until setMainWebscreen stores the first page's URL.
            lastUrlValue = "";

            // Initialize lists
            urls = new List<String>();
            // Kept empty until URLs are logged; the public properties return these same list
            // instances.
            urlTimestamps = new List<int>();
            urlNormalizedStartTimestamps = new List<int>();         
        }


        /// <summary>
        /// Does nothing when the browser has no history entry to go back to.
        /// </summary>
        public void goBackInActiveBrowser()
        {
            if (activeBrowser.browser.CanGoBack)
                activeBrowser.browser.Back();
        }

        /// <summary>
        /// Tells callers whether any page load has finished, i.e. whether a load event has already
        /// cleared dummyPage.
        /// </summary>
        public bool firstPageLoaded()
        {
            bool re;
            lock (this)
            {
                re = !dummyPage;
            }
            return re;
        }


        /// <summary>
        /// Becomes true only after disposeBrowser has run on the UI thread.
        /// </summary>
        public bool isBrowserDisposed()
        {
            bool re;
            lock (this)
            {
                re = browserDisposed;
            }

            return re;
        }

        #region Threads
        /// <summary>
        /// Called through synchronizationContext.Send from FormClosed. It detaches the same load
        /// handlers that setMainWebscreen attached before disposing the control, and holds
        /// lock(this) so that readers of browserDisposed see the change only once disposal is done.
        /// </summary>
        private void disposeBrowser(object state)
        {          
            lock (this)
            {
                activeBrowser.browser.DetachOnFrameLoadStart(browser_FrameLoadStart, browser_Navigating);
                activeBrowser.browser.DetachOnFrameLoadEnd(browser_FrameLoadEnd, browser_DocumentCompleted, browser_Navigated);
                activeBrowser.browser.Dispose();

                browserDisposed = true;
            }
        }

        #endregion


        #region MainThreadEvents
        /// <summary>
        /// Starts the close-watcher thread first and then creates the browser on dummyUrl and sets
        /// up all pages. If anything here throws, the error is recorded and closeAllRequested is
        /// set, so the watcher ends the task at once, even if it has not reached its Wait yet.
        /// </summary>
        private void WebTaskMediaDialog_Shown(object sender, EventArgs e)
        {

            try
            {
                // Stretches the page panel to the full client height of the now maximized form.
                panel1.Height = this.ClientSize.Height;
  
                // Closing all
                string language = ((InfoMediaDialog)Owner).UniversalTestRdr.GetLanguage();
                // Background thread, so it cannot keep the process alive if the form goes away
                // without pulsing it.
                closeAllThread = new Thread(new ThreadStart(closeAllProcessor));
                closeAllThread.IsBackground = true;
                // "default" leaves the thread culture unchanged; any other value must be a valid
                // culture name, or CultureInfo throws and the catch below ends the task.
                if (language.CompareTo("default") != 0) {
                    CultureInfo culture = new CultureInfo(language);
                    closeAllThread.CurrentCulture = culture;
                    closeAllThread.CurrentUICulture = culture;
                }
                closeAllThread.Start();
                
                // Setting browser 
                activeBrowser = new PtWebBrowser(dummyUrl, useChromium);
                // Parses all elements and loads the first page; an XmlException from a bad element
                // lands in the catch below.
                setMainWebscreen(activeBrowser);      
            }   
            catch(Exception ex)
            { 
                // Keeps the message and stack trace so the owner can show the failure after the
                // form closes.
                errorMessage += Environment.NewLine + ex.Message + Environment.NewLine + "    " + ex.StackTrace;            
                // Without a page the task ends at once.
                lock (overlayDialogSleeper)
                {
                    // The flag covers the case where closeAllProcessor has not started waiting
                    // yet, because a Pulse wakes only a thread already in Wait.
                    closeAllRequested = true;
                    Monitor.Pulse(overlayDialogSleeper);
                }
            }
        }
        #endregion


        #region BrowserFunction
        /// <summary>
        /// Reads one "webscreen" element into out values, and its "target" children into stickers
        /// bound to the given browser. Timeouts are given in seconds and returned in milliseconds;
        /// missing help attributes give -1 (help timeout 0, message ""). Any parse failure (missing
        /// or non-numeric id, timeout or target coordinates, an unreadable sticker image file, an
        /// invalid URI) is rethrown as XmlException with a resource message; a different element
        /// name throws one too.
        /// </summary>
        private Uri processWebscreenElement(XmlElement webtaskElement,  UniversalBrowser wb, out string output, out int stimuli_id, out int timeout,  out bool finalTarget,  
            out List<WebTaskSticker> stickers, 
            out int helpPositionX, out int helpPositionY, out int helpTimeout, out string helpMessage, out int helpWidth, out int helpHeight,
            out int helpStartPositionX, out int helpStartPositionY)
        {
            if (webtaskElement.Name.Trim().CompareTo("webscreen") == 0)
            {
                try
                {
                    String strUri = webtaskElement.GetAttribute("src");   
                    output = webtaskElement.GetAttribute("output");
                    stimuli_id = Int32.Parse(webtaskElement.GetAttribute("id"));
                    // GetAttribute returns "" for a missing attribute, so a missing timeout makes
                    // Int32.Parse throw; e.g. timeout="30" gives 30000 ms.
                    timeout = Int32.Parse(webtaskElement.GetAttribute("timeout")) * 1000;      
                    // Compared after ToLower, so "True" and "TRUE" also mark the page as the final
                    // target.
                    finalTarget = webtaskElement.HasAttribute("final_target")? webtaskElement.GetAttribute("final_target").ToLower().CompareTo("true") == 0 : false;
                    helpPositionX = webtaskElement.HasAttribute("helpX") ? Int32.Parse(webtaskElement.GetAttribute("helpX")) : -1;
                    helpPositionY = webtaskElement.HasAttribute("helpY") ? Int32.Parse(webtaskElement.GetAttribute("helpY")) : -1;
                    // Seconds to milliseconds, e.g. helpTimeout="10" gives 10000; 0 when absent.
                    helpTimeout = webtaskElement.HasAttribute("helpTimeout") ? Int32.Parse(webtaskElement.GetAttribute("helpTimeout")) * 1000 : 0;
                    helpWidth = webtaskElement.HasAttribute("helpWidth") ? Int32.Parse(webtaskElement.GetAttribute("helpWidth")) : -1;
                    helpHeight = webtaskElement.HasAttribute("helpHeight") ? Int32.Parse(webtaskElement.GetAttribute("helpHeight")) : -1;
                    helpStartPositionX = webtaskElement.HasAttribute("helpStartPositionX") ? Int32.Parse(webtaskElement.GetAttribute("helpStartPositionX")) : -1;
                    helpStartPositionY = webtaskElement.HasAttribute("helpStartPositionY") ? Int32.Parse(webtaskElement.GetAttribute("helpStartPositionY")) : -1;
                    helpMessage = webtaskElement.HasAttribute("helpMessage")? webtaskElement.GetAttribute("helpMessage") : "";
         
                    //** READ STICKERS
                    // Note:  sticker has to have own stickerBrowser which is different from the internal "base" browser
                    stickers = new List<WebTaskSticker>();
                    // Held for the whole sticker read, so the sticker list is built in one piece
                    // relative to other users of lock(this).
                    lock(this)
                    {                     
                        if (webtaskElement.HasChildNodes)
                        {
                            int t_x = 0;
                            int t_y = 0;
                            int t_width = 0;
                            int t_height = 0;
                            string t_image_src = "";
                            string t_href = "";
                            string t_scrollable = "";
                            // Only element children named "target" become stickers; text, comments
                            // and other elements are skipped.
                            for (int i = 0; i < webtaskElement.ChildNodes.Count; i++)
                            {
                                if (webtaskElement.ChildNodes[i].NodeType == XmlNodeType.Element && 
                                    webtaskElement.ChildNodes[i].Name.CompareTo("target") == 0) 
                                {
                                    // targetX, targetY, targetW and targetH are required: a
                                    // missing one makes Int32.Parse throw and the whole element
                                    // fails.
                                    XmlElement targetElement = webtaskElement.ChildNodes[i] as XmlElement;                                                
                                    t_x = Int32.Parse(targetElement.GetAttribute("targetX"));
                                    t_y = Int32.Parse(targetElement.GetAttribute("targetY"));
                                    t_width = Int32.Parse(targetElement.GetAttribute("targetW"));
                                    t_height = Int32.Parse(targetElement.GetAttribute("targetH"));
                                    // targetSrc is a path relative to the stimuli folder; an empty
                                    // or missing value gives a sticker without image.
                                    t_image_src = targetElement.HasAttribute("targetSrc") ? targetElement.GetAttribute("targetSrc").Trim() : "";
                                    t_href = targetElement.GetAttribute("targetHref");
                                    t_scrollable = targetElement.HasAttribute("scrollable") ? targetElement.GetAttribute("scrollable") : "";
                                    
                                    // Note: in the following line some attribute which may not exist are parsed. No attribute or an empty string may be the consequence
                                    System.Drawing.Image t_image = (t_image_src.Trim().Length > 0) ? System.Drawing.Image.FromStream(new MemoryStream(File.ReadAllBytes(localPath + "\\" + t_image_src))) : null;               
                                    // Target coordinates are relative to the page panel, so the
                                    // panel offset is added, e.g. targetX 100 with the panel at X
                                    // 310 places the sticker at X 410 on the form.
                                    System.Drawing.Point t_position = new System.Drawing.Point(t_x + panel1.Location.X, t_y + panel1.Location.Y);
                                    // Local value for this sticker only: only the exact,
                                    // case-sensitive value "vertical" makes it move with
                                    // scrolling.
                                    bool scrollable = t_scrollable.CompareTo("vertical") == 0;
                                    // Each sticker gets the browser passed in, which
                                    // setMainWebscreen gives as the active browser, not the
                                    // template's own.
                                    WebTaskSticker sticker = new WebTaskSticker(t_position, t_width, t_height, t_image, t_href, scrollable, wb);
                                    stickers.Add(sticker);
                                }
                            }
                        }
                    }

                    // Needs an absolute URI; a relative or malformed src makes the Uri constructor
                    // throw and ends up as the XmlException below.
                    return new Uri(strUri);
                }
                catch (Exception)
                {
                    // The original exception is replaced, so only the resource text reaches the
                    // caller.
                    throw new XmlException(MelmeRen.Properties.Resources.xmlException_web_attr);
                }
            }
            else
            {
                // Any element other than "webscreen" (leading and trailing spaces ignored) stops
                // the setup.
                throw new XmlException(MelmeRen.Properties.Resources.xmlException_web_elem);
            }
        }

        // Sets Web stimuli function
        private void setMainWebscreen(PtWebBrowser activeBrowser)
        {
            // Turns every XML element into a PtWebBrowser template, then loads the first template
            // into the active browser. It also opens the first page's output files, starts the
            // timers and the analysis thread. With no elements it only pulses the close watcher.
            // An exception from a bad element is not caught here and ends up in the Shown handler.
            int tmptimeout = 0;
            string tmpHelpMessage = "";
            int tmpHelpWidth = 0;
            int tmpHelpHeight = 0;
            int tmpHelpStartPositionX = 0;
            int tmpHelpStartPositionY = 0;

            stimuli_output = "";
            int stimuli_id = -1;

            // One template per element, in XML order; templates hold the URL and page data but are
            // never displayed themselves.
            webTaskBrowsers = new List<PtWebBrowser>();
            foreach (XmlElement webElem in imageElementList)
            {
                PtWebBrowser t_browser = new PtWebBrowser(null, useChromium);
                Uri imageUri = this.processWebscreenElement(webElem, activeBrowser.browser, out t_browser.stimuli_output, out t_browser.stimuli_id,
                    out t_browser.timeout, out t_browser.finalTarget, out t_browser.webTaskStickers,
                    out t_browser.helpMarkPositionX, out t_browser.helpMarkPositionY, out t_browser.helpTimeout, out t_browser.helpMessage,
                    out t_browser.helpWidth, out t_browser.helpHeight, out t_browser.helpStartPositionX, out t_browser.helpStartPositionY);
                // The help mark's current position starts at the configured help coordinates and
                // is shifted by processScroll afterwards.
                t_browser.helpMarkScrollPosition = new Point(t_browser.helpMarkPositionX, t_browser.helpMarkPositionY);

                t_browser.url = imageUri;              
                webTaskBrowsers.Add(t_browser);
            }

            // An empty element list skips all setup and jumps to the else branch, which ends the
            // task.
            if (webTaskBrowsers.Count > 0)
            {
                // The first element is the start page.
                PtWebBrowser b = webTaskBrowsers[0];
             
                tmptimeout = b.timeout;
                tmpHelpMessage = b.helpMessage;
                tmpHelpWidth = b.helpWidth;
                tmpHelpHeight = b.helpHeight;
                tmpHelpStartPositionX = b.helpStartPositionX;
                tmpHelpStartPositionY = b.helpStartPositionY;
          

                stimuli_output = b.stimuli_output;
                stimuli_id = b.stimuli_id;

                // Browser initialization and reset

                // Set browser ancestor as free browsing web page
                activeBrowser.setAllButBrowser(b);
                // Registered before the first Load so that the page scripts can find the "bound"
                // object from the start.
                activeBrowser.browser.RegisterJsObject("bound", jsBound);
                // Set new browser actions
                activeBrowser.browser.AttachOnFrameLoadStart(browser_FrameLoadStart, browser_Navigating);
                // Load-start and load-end handlers decide whether a navigation is allowed and
                // re-attach the click and scroll hooks after every load.
                activeBrowser.browser.AttachOnFrameLoadEnd(browser_FrameLoadEnd, browser_DocumentCompleted, browser_Navigated);

                // Polls jsBound every 20 ms; it is only started by the first browser_FrameLoadEnd.
                jsTimer.Tick += new EventHandler(jsTimerEventProcessor);
                jsTimer.Interval = 20;


                // Load url
                activeBrowser.browser.Load(b.url.ToString());
                    
                // Add this stimuli to scrollPanel  - depends on show call
                activeBrowser.browser.addBrowserToPanel(panel1);
                
                // Determine whether stimuli is scrollable
                scrollable = checkScrollable(b.webTaskStickers);

                // Get original Y position - always 0
                newWebBrowserY = activeBrowser.browser.Location.Y;

                // Set scroll delta to 0
                delta = 0;
                // A new page always starts with no scroll offset applied to stickers or the help
                // mark.
                scrollDeltaSum = 0;

                // Set new stickers
                foreach (WebTaskSticker t in activeBrowser.webTaskStickers)
                {
                    // Null entries in the sticker list are skipped here and everywhere else
                    // stickers are walked.
                    if(t != null)
                        t.addSticker(this);
                }
                // Set after all stickers are on the form.
                stickersAdded = true;

                // Tells panel to refresh and show this browser
                this.Refresh();


                // Show progress bar and jump in
                ProgressBarDialog progressBar = new ProgressBarDialog(this, true);
                // Modal: the rest of the setup (overlay, files, timers, analysis thread) waits
                // until the progress dialog closes.
                progressBar.ShowDialog();

                // Set up message
                if (!virtualShopping)
                {                
                    // Virtual shopping shows no help overlay.
                    overlayDialog.setMessage(tmpHelpMessage);  // helpMessage;
                    overlayDialog.setNewSize(tmpHelpWidth, tmpHelpHeight);
                    // A negative start coordinate means none was given, and the overlay goes to
                    // the top-right corner with a 5 px margin, e.g. screen 1920 and overlay width
                    // 400 give X 1515.
                    if (tmpHelpStartPositionX >= 0 && tmpHelpStartPositionY >= 0)
                    {
                        overlayDialog.setStartPosition(tmpHelpStartPositionX, tmpHelpStartPositionY);
                    }
                    else
                    {
                        overlayDialog.setStartPosition(screenWidth - overlayDialog.Width - 5, 5);
                    }
                    overlayDialog.Show();
                }

                // Reset writeEyeGaze
                writeEyegazeToCsvSync = false;

                // CSV output open
                csvBrowsingLinksFilePath = csvFilePrefix + stimuli_output + "_urls" + ".csv";
                // The click and links files are always created and truncated, even with eye gaze
                // and emotion off.
                csvClickFilePath = csvFilePrefix + stimuli_output + "_click" + ".csv"; // do not delete
                File.WriteAllText(csvClickFilePath, "");
                File.WriteAllText(csvBrowsingLinksFilePath, ""); 

                // Eye & emotion output
                if (_eyeGaze == 1) {
                    // Gaze rows go to two files: raw gaze points and the corrected second gaze
                    // point from the analysis.
                    csvFilePath = csvFilePrefix + stimuli_output + ".csv";
                    csvCorrectedFilePath = csvFilePrefix + stimuli_output + "_corrected" + ".csv";

                    File.WriteAllText(csvFilePath, "");
                    File.WriteAllText(csvCorrectedFilePath, "");

                    // Write info to list (stimuli - eye tracking csv)
                    InfoMediaDialog.StimuliInfo info = new InfoMediaDialog.StimuliInfo();
                    // Two entries per page, plain and corrected CSV, in that order; the load
                    // handlers later fill in the page size on the last two entries.
                    info.csvOutput = csvFilePath;
                    stimuliInfo.Add(info);
                    info.csvOutput = csvCorrectedFilePath;
                    stimuliInfo.Add(info);
                }

                if (_emotionDetection == 1) {
                    // Emotion rows are written only when emotion detection is on.
                    csvEmotionFilePath = csvFilePrefix + stimuli_output + "_emotions" + ".csv"; // do not delete
                    File.WriteAllText(csvEmotionFilePath, "");
                }

                // Recording output
                screenVideoFilePath = csvFilePrefix + stimuli_output + ".avi";
                recVideoFilePath = csvFilePrefix + stimuli_output + "_out" + ".avi";
                recAudioFilePath = csvFilePrefix + stimuli_output + "_audio" + ".wav";

                // Start speedster
                speedsterTimer.Start();

                // Start timeout timer
                if (tmptimeout > 0) {
                    // With timeout 0 the timeout timer is not started, and this page then never
                    // times out on its own.
                    timeoutTimer.Stop();
                    timeoutTimer.Interval = tmptimeout;
                    timeoutTimer.Start();
                }


                // Load stimuli id
                ((InfoMediaDialog)Owner).addStimuliId(stimuli_id);

                // Delete csv output if basic user and this stimuli (stimuli_id) does not equal null                  
                if (stimuli_id > 0 && ((InfoMediaDialog)Owner).TesterType == 0 && ((InfoMediaDialog)Owner).BasicUserAttemptCount >= MelmeRen.Properties.Settings.Default.basic_user_max_attempt_count) {
                    ((InfoMediaDialog)Owner).UniversalTestRdr.SetDummyStimuli(stimuli_id);
                    // For a basic tester who has used up the allowed attempts, the page is marked
                    // as dummy and its output files are deleted. Failed deletions are ignored, and
                    // a path that was never set is skipped.
                    try {
                        if (csvFilePath != null) File.Delete(csvFilePath);
                        if (csvCorrectedFilePath != null) File.Delete(csvCorrectedFilePath);
                        File.Delete(csvClickFilePath);
                        if (csvEmotionFilePath != null) File.Delete(csvEmotionFilePath);
                    } catch {
                    }
                }

                // Analysis is started?
                if (analysisStartedSync)
                {
                    activeImageIndex++;
                    File.AppendAllText(((InfoMediaDialog)Owner).SequenceFilePath, "/" + stimuli_output + Environment.NewLine);
                }
                // A disconnected camera does not stop the task; it only adds a line to the error
                // message.
                if (!webCamReaderSync.CamOk) {
                    errorMessage += Environment.NewLine + MelmeRen.Properties.Resources.cameraDisconnectedError;
                }

                // Renew stimuli start
                StimuliStartTimeSync = DateTime.Now;


                // We can go on parsing new data
                writeEyegazeToCsvSync = true;

                // Creae main thread + set language as parameter
                string language = ((InfoMediaDialog)Owner).UniversalTestRdr.GetLanguage();               
                // The analysis thread gets the same culture as the close watcher, which also sets
                // the decimal separator of the emotion values it writes.
                algoThread = new Thread(new ThreadStart(analyzeOnline));
                algoThread.IsBackground = true;
                if(language.CompareTo("default") != 0)
                {
                    CultureInfo culture = new CultureInfo(language);
                    algoThread.CurrentCulture = culture;
                    algoThread.CurrentUICulture = culture;
                }         
                // Started only after all output paths are set, because analyzeOnline reads them
                // right away.
                algoThread.Start();
                
                // Sets lastUrlValue
                lastUrlValue = b.url.ToString();
                lastUrlTimestamp = 0;
            }
            else
            {
                // Sets the flag as well as pulsing, because the close watcher may not be waiting
                // yet.
                lock (overlayDialogSleeper)
                {                   
                    closeAllRequested = true;
                    Monitor.Pulse(overlayDialogSleeper);
                    
                }
            }
        }

        /// <summary>
        /// ORs the click flags of all stickers and resets every flag, so each sticker click is
        /// counted only once; the loop does not stop early, so all flags are cleared.
        /// </summary>
        private bool stickerClicked() {
            bool wasClicked = false;
            foreach(WebTaskSticker s in activeBrowser.webTaskStickers) {
                wasClicked = wasClicked || s.StickerClicked;
                s.StickerClicked = false;
            }
            return wasClicked;
        }

        /// <summary>
        /// Stops at the first non-null sticker that is not scrollable, e.g. [vertical, fixed,
        /// vertical] gives false; an empty list or only null entries give true.
        /// </summary>
        private bool checkScrollable(List<WebTaskSticker> stickers) {
            int i = 0;
            bool retValue = true;
            while (i < stickers.Count && retValue != false)
            {
                if(stickers[i] != null)
                    retValue = stickers[i].Scrollable;
             
                i++;
            }
            return retValue;
        }

        // Sets title to the window        
        private void setFormTitle(object state) {

            // Shows the polled scroll top and last click coordinates in the title bar.
            this.Text = "Webtask - scroll top: " + jsBound.scrollTopValue + "  coords: " + jsBound.clickX + "," + jsBound.clickY;
        }


        // virtual shopping videos
        private void processVirtualShopVideoClick(string videoId, string innerVideoTime)
        {
            // "UNDEFINED" is what the page reports when no video is selected; such values are
            // ignored.
            if(videoId != "UNDEFINED" && innerVideoTime != "UNDEFINED")
            {
                // Milliseconds since the current page started, e.g. a video clicked 12.3 s in
                // gives 12300.
                int timestamp = (int)DateTime.Now.Subtract(StimuliStartTimeSync).TotalMilliseconds;

                // Virtual-shopping video rows have a third field with the inner video time, unlike
                // normal page rows.
                if (freeBrowsing && virtualShopping && csvBrowsingLinksFilePath != null && File.Exists(csvBrowsingLinksFilePath))
                {
                    lastUrlValue = "video_id=" + videoId;
                    File.AppendAllText(csvBrowsingLinksFilePath, timestamp + ";" + lastUrlValue + ";" + innerVideoTime + Environment.NewLine);
                    urlTimestamps.Add(timestamp);
                    urls.Add(lastUrlValue);

                    double innerVideoSeconds = 0;
                    // The page reports the inner video time in seconds with a dot, whatever the
                    // culture; an unparsable value becomes 0. Example: "12.5" becomes 12500 ms.
                    Double.TryParse(innerVideoTime, NumberStyles.Float, CultureInfo.InvariantCulture, out innerVideoSeconds);
                    urlNormalizedStartTimestamps.Add((int) (innerVideoSeconds*1000)); // milliseconds
                }

                // Updated even when no row was written, so later page rows are timed from this
                // video click.
                lastUrlTimestamp = (int)DateTime.Now.Subtract(StimuliStartTimeSync).TotalMilliseconds;

                // unfinished video added to the urls (if exists)
                if(videoId.Trim().ToLower() == "finish")
                {
                    // A "finish" video id (any case, spaces ignored) pulses the close watcher and
                    // ends the task.
                    lock (overlayDialogSleeper)
                    {
                        Monitor.Pulse(overlayDialogSleeper);
                    }

                }
            }
        }


        /// <summary>
        /// Writes one "ms;x;y" row per click and marks the document as clicked so the next
        /// navigation is accepted. In free browsing it also logs the current address with the time
        /// of the previous click: a click at 4000 ms leading from A to B, then a click at 9000 ms
        /// on B, writes "4000;B" and stores 9000.
        /// </summary>
        private void processClick(int mouseX, int mouseY)
        {         
            // Clicks arrive from both the DOM click hook and the jsTimer poll, so the click file
            // and URL state are updated under the lock.
            lock (this) {
                htmlDocumentClicked = true;
                File.AppendAllText(csvClickFilePath, (int)DateTime.Now.Subtract(StimuliStartTimeSync).TotalMilliseconds 
                    + ";" + mouseX.ToString() + ";" + mouseY.ToString() + Environment.NewLine);
                
                       
               
                // Skips the wait page, an address already logged, the time before the first click,
                // and a links file that does not exist.
                if (!virtualShopping && freeBrowsing && activeBrowser.browser.Address.CompareTo(dummyUrl) != 0 && 
                      activeBrowser.browser.Address.CompareTo(lastUrlValue) != 0 &&
                        lastUrlTimestamp > 0  &&
                        csvBrowsingLinksFilePath != null
                        && File.Exists(csvBrowsingLinksFilePath))
                {                
                    lastUrlValue = activeBrowser.browser.Address;
                    File.AppendAllText(csvBrowsingLinksFilePath, lastUrlTimestamp + ";" + lastUrlValue + Environment.NewLine);
                    urlTimestamps.Add(lastUrlTimestamp);
                    urls.Add(lastUrlValue);     
                    urlNormalizedStartTimestamps.Add(0);
                }
                lastUrlTimestamp = (int)DateTime.Now.Subtract(StimuliStartTimeSync).TotalMilliseconds;
                
                
            }
        }

        /// <summary>
        /// Moves scrollable stickers and the help mark so that they keep their place on the
        /// scrolled page. Example: previous scroll top 100 (newWebBrowserY -100) and new scroll top
        /// 250 give delta 100 - 250 = -150, so they move up 150 px and scrollDeltaSum grows by 150.
        /// Errors while moving are swallowed so a scroll never stops the task.
        /// </summary>
        private void processScroll(int scrollTop)
        {
            try
            {
                lock(this)
                {
                    // newWebBrowserY stores the negative scroll top, so its absolute value is the
                    // previous scroll top.
                    delta = Math.Abs(newWebBrowserY) - scrollTop;
                    newWebBrowserY = -scrollTop;
               
                    for (int i = 0; i < activeBrowser.webTaskStickers.Count; i++)
                    {
                        // Stickers not marked vertical stay where they are on the form.
                        if (activeBrowser.webTaskStickers[i].Scrollable)
                            activeBrowser.webTaskStickers[i].moveStickerFor(this, 0, delta);
                    }                    
                    scrollDeltaSum -= delta;

                    // move help-mark
                    activeBrowser.helpMarkScrollPosition = new Point(activeBrowser.helpMarkScrollPosition.X, activeBrowser.helpMarkScrollPosition.Y + delta);
                    // The help mark follows the scroll even while it is hidden, and BringToFront
                    // keeps it above the browser.
                    helpMarkPanel.Location = activeBrowser.helpMarkScrollPosition;
                    helpMarkPanel.BringToFront();                  
                }   
            }
            catch(NullReferenceException) { }
            catch(Exception r){}
        }


        // This function does nothing
        private void setFreeBrowsingWebscreen()
        {
          
          
            return;
        }

        // Sets next webscreen after new web target is clicked
        private int setWebscreen(string href) {
            // Looks up the template whose URL equals href; the first match wins. On a match it
            // swaps the active page's stickers for the template's, resets the scroll state and
            // reopens the output files. It also resets the timeout, and returns HREF_FINAL or
            // HREF_OK. With no match nothing changes and HREF_FORBIDDEN is returned.
            int tmptimeout = 0;
            stimuli_output = "";
            int stimuli_id = -1;
            bool isTargetFinal = false;
            bool foundWebTaskBrowser= false;
            foreach (PtWebBrowser  p in webTaskBrowsers) {
                // The template URL is compared in its Uri.ToString form, which can differ from the
                // XML text, e.g. a host-only URL gains a trailing slash.
                if(p.url.ToString().CompareTo(href) == 0) {
                    foundWebTaskBrowser = true;

                    // remove help stickers
                    foreach (WebTaskSticker s in activeBrowser.webTaskStickers)
                    {
                        // The old page's stickers are removed before the new ones are added, so
                        // none of them remain on the form.
                        if(s != null)
                            s.removeSticker(this);
                    }

                    tmptimeout = p.timeout;
                    stimuli_output = p.stimuli_output;
                    stimuli_id = p.stimuli_id;

                    isTargetFinal = p.finalTarget;
                   
                    // Template copy, scroll reset and new stickers are done as one step for the
                    // analysis thread, which reads newWebBrowserY and the browser under the same
                    // lock.
                    lock (this)
                    {
                        activeBrowser.setAllButBrowser(p);
                        scrollable = checkScrollable(p.webTaskStickers);                    
                        newWebBrowserY = activeBrowser.browser.Location.Y;
                        delta = 0;
                        scrollDeltaSum = 0;
                        foreach (WebTaskSticker t in activeBrowser.webTaskStickers)
                        {
                            if(t != null)
                                t.addSticker(this);
                        }
                        stickersAdded = true;
                    }

                    // Repaints so the new stickers appear with the new page.
                    this.Refresh();

                    break;
                }
            }
            if(foundWebTaskBrowser == true) {
                // Reset writeEyeGaze
                writeEyegazeToCsvSync = false;
                lock(this)
                {
                    // The previous page's click file stays as it was; each page writes its own.
                    csvClickFilePath = csvFilePrefix + stimuli_output + "_click" + ".csv";  // do not delete
                    File.WriteAllText(csvClickFilePath, "");

                    if (_eyeGaze == 1) {
                        // CSV output open

                        csvFilePath = csvFilePrefix + stimuli_output + ".csv";
                        csvCorrectedFilePath = csvFilePrefix + stimuli_output + "_corrected" + ".csv";
                        csvClickFilePath = csvFilePrefix + stimuli_output + "_click" + ".csv";  // do not delete

                        File.WriteAllText(csvFilePath, "");
                        File.WriteAllText(csvCorrectedFilePath, "");
                        File.WriteAllText(csvClickFilePath, "");

                        // Write info to list (stimuli - eye tracking csv)
                        InfoMediaDialog.StimuliInfo info = new InfoMediaDialog.StimuliInfo();
                        // As in setMainWebscreen, two entries per page are added, plain and
                        // corrected.
                        info.csvOutput = csvFilePath;
                        stimuliInfo.Add(info);
                        info.csvOutput = csvCorrectedFilePath;
                        stimuliInfo.Add(info);
                    }

                    if (_emotionDetection == 1) {
                        csvEmotionFilePath = csvFilePrefix + stimuli_output + "_emotions" + ".csv"; // do not delete
                        File.WriteAllText(csvEmotionFilePath, "");
                    }
                }

                // Reset timeout timer
                if(tmptimeout > 0) {
                    // With timeout 0 on the new page the timer is left as it was, so a running
                    // timer from an earlier page keeps counting.
                    timeoutTimer.Stop();
                    timeoutTimer.Interval = tmptimeout;
                    timeoutTimer.Start();
                }

                // Load stimuli id
                ((InfoMediaDialog)Owner).addStimuliId(stimuli_id);

                // Delete csv output if basic user and this stimuli (stimuli_id) does not equal null
                if(stimuli_id > 0 && ((InfoMediaDialog)Owner).TesterType == 0 && ((InfoMediaDialog)Owner).BasicUserAttemptCount >= MelmeRen.Properties.Settings.Default.basic_user_max_attempt_count) {
                    ((InfoMediaDialog)Owner).UniversalTestRdr.SetDummyStimuli(stimuli_id);
                    try {
                        lock (this)
                        {
                            if (csvFilePath != null) File.Delete(csvFilePath);
                            if (csvCorrectedFilePath != null) File.Delete(csvCorrectedFilePath);
                            File.Delete(csvClickFilePath);
                            if (csvEmotionFilePath != null) File.Delete(csvEmotionFilePath);
                        }
                    } catch {
                    }
                }

                // Analysis is started?
                if (analysisStartedSync)
                {
                    // Page changes while the analysis runs bump the image index and append "/name"
                    // to the owner's sequence file.
                    activeImageIndex++;
                    lock (this)
                    {
                        File.AppendAllText(((InfoMediaDialog)Owner).SequenceFilePath, "/" + stimuli_output + Environment.NewLine);
                    }
                }
                // Only recorded as an error; the page change still goes ahead.
                if (!webCamReaderSync.CamOk) {
                    errorMessage += Environment.NewLine + MelmeRen.Properties.Resources.cameraDisconnectedError;
                }
              
                // Renew stimuli start
                StimuliStartTimeSync = DateTime.Now;

                // We can go on parsing new data
                writeEyegazeToCsvSync = true;

                // If target was correct!
                if(isTargetFinal)
                    return HREF_FINAL;
                else
                    return HREF_OK;
            } else {
                // Main web task target was not clicked, so we get back to old site
                return HREF_FORBIDDEN;
            }
        }
        #endregion 


        #region BrowserEvents
        // On FrameLoadStart user clicked somewhere and we have to check...
        private void browser_FrameLoadStart(object sender, FrameLoadStartEventArgs e)
        {
            // In free browsing every navigation is allowed without checks.
            if (freeBrowsing)
                return;

            // Loads not caused by a click (and not by a sticker) are undone with GoBack; a clicked
            // load is checked against the templates.
            try
            {
                bool htmlWasClicked;
                lock (this)
                {
                    // The flag is copied under the lock, and the lock is released before
                    // setWebscreen, which takes it again itself.
                    htmlWasClicked = htmlDocumentClicked;
                }

                // Short-circuit: after an HTML click stickerClicked is not called, so sticker
                // click flags stay set until a later check.
                if (htmlWasClicked || stickerClicked())
                {
                    // element was clicked
                    int retVal = setWebscreen(e.Url);

                    // An allowed non-final target hides the help mark, which belongs to the
                    // previous page.
                    if(retVal == HREF_OK) {
                        // target was correct
                        helpMarkPanel.Visible = false;
                    } else if(retVal == HREF_FORBIDDEN) {
                        // target was not correct, we are not going to click the other way
                        e.Browser.GoBack();

                        // Shows at most one "link forbidden" box at a time, at the mouse position;
                        // ShowDialog keeps this handler waiting until the box is closed.
                        if(lmb == null) {
                            lmb = new LightMessageBox(MelmeRen.Properties.Resources.linkForbidden_caption, 
                                MelmeRen.Properties.Resources.linkForbidden_text);

                            lmb.StartPosition = FormStartPosition.Manual;
                            lmb.Location = Control.MousePosition;
                            lmb.ShowDialog(this);
                            lmb = null;
                        }
                    } else if (retVal == HREF_FINAL) {
                        // The final target is not shown: the browser goes back and the close
                        // watcher is pulsed, ending the task.
                        e.Browser.GoBack();
                       
                        lock(overlayDialogSleeper)
                        {
                           
                            Monitor.Pulse(overlayDialogSleeper);
                           
                        }
                    }           
                    // Each click allows only one checked navigation.
                    lock (this)
                    {
                        htmlDocumentClicked = false;
                    }
                }
                else
                {
                    // user didn't click
                    e.Browser.GoBack();
                }
            }
            catch (NullReferenceException) { }
            catch (Exception r)
            {
                // On an unexpected error the click is dropped, the navigation is undone and the
                // message is kept.
                lock (this)
                {
                    htmlDocumentClicked = false;
                }
                e.Browser.GoBack();
                errorMessage += Environment.NewLine + r.Message;
            }
        }

        /// <summary>
        /// Same checks as browser_FrameLoadStart for the event with a cancelable argument: a
        /// forbidden or final target cancels the navigation instead of going back.
        /// </summary>
        private void browser_Navigating(object sender, System.Windows.Forms.WebBrowserNavigatingEventArgs e) {
            if (freeBrowsing)
                return;

            try
            {           
                bool htmlWasClicked;

                lock (this)
                {
                    htmlWasClicked = htmlDocumentClicked;
                }

                if (htmlWasClicked || stickerClicked())
                {
                    // element was clicked
                    int retVal = setWebscreen(e.Url.ToString());

                    if (retVal == HREF_OK)
                    {
                        // target was correct
                        helpMarkPanel.Visible = false;
                    }
                    else if (retVal == HREF_FORBIDDEN)
                    {
                        // target was not correct, we are not going to click the other way
                        e.Cancel = true;

                        if (lmb == null)
                        {
                            lmb = new LightMessageBox(MelmeRen.Properties.Resources.linkForbidden_caption,
                                MelmeRen.Properties.Resources.linkForbidden_text);

                            lmb.StartPosition = FormStartPosition.Manual;
                            lmb.Location = Control.MousePosition;
                            lmb.ShowDialog(this);
                            lmb = null;
                        }
                    }
                    else if (retVal == HREF_FINAL)
                    {                      
                        // Cancelling keeps the current page on screen while the close watcher ends
                        // the task.
                        e.Cancel = true;
                        lock(overlayDialogSleeper)
                        {                       
                                  Monitor.Pulse(overlayDialogSleeper);                       
                        }
                      }
                    lock (this)
                    {
                        htmlDocumentClicked = false;
                    }
                }
                else
                {
                    // user didn't click
                    e.Cancel = true;
                }
            }
            catch(NullReferenceException) { }
            catch(Exception r) {
                lock(this) {
                    htmlDocumentClicked = false;
                }
                e.Cancel = true;
                errorMessage += Environment.NewLine + r.Message;
            }
        }

        // Attaches stickers after jump in ...
        private void browser_Navigated(object sender, System.Windows.Forms.WebBrowserNavigatedEventArgs e) {
            // Once the browser reports the URL it is now on, the scroll hook is detached and
            // attached again, so the page that just loaded has exactly one scroll handler.
            try {
                if(activeBrowser.browser.Address.CompareTo(e.Url.AbsoluteUri) == 0) {
                    lock(this) {
                        // detach old event attachment from last URL
                        activeBrowser.browser.DetachScroll(browser_documentScroll);

                        // attach again after page has loaded
                        activeBrowser.browser.AttachScroll(browser_documentScroll);
                    }
                }           
            }
            catch(NullReferenceException) { }
            catch(Exception r) {
                errorMessage += Environment.NewLine + r.Message;
            }
        }
        /// <summary>
        /// Fires for every frame load, so the work here must be safe to repeat: it clears
        /// dummyPage, resets the "old" jsBound values and re-attaches the click and scroll hooks.
        /// For the main frame it writes the browser size into the last two stimulus entries, then
        /// restarts the polling timer.
        /// </summary>
        private void browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            #region Recognizing first Navigation
            // We recently experienced strange, yet still deterministic behaviour where new stimulus after new stimulus has opened, but the flow was still blocked at this point and another stimulus could had been visited.
            // Unfortunately this (FrameLoadEnd) happens around 100 times for every new stimulus.
            // dummyPage logic was added that the only "timer" type loaded content is dealt with.
            // setFreeBrowsingWebscreen... - only applies for free browsing. So, it is not affecting the rest of check scenarios.
            lock(this)
            {
                // Any finished load, even of a sub-frame, counts as the first page being loaded.
                dummyPage = false;
            }
            #endregion

            try {
                // Polling is paused while the old values are reset, so a tick in between cannot
                // see a difference.
                jsTimer.Stop();

                // Copying the current values into the "old" ones means a click or scroll from the
                // previous page is not reported again on this one.
                jsBound.oldClickX = jsBound.clickX;
                jsBound.oldClickY = jsBound.clickY;
                jsBound.oldScrollTopValue = jsBound.scrollTopValue;

                // Attach click and scroll
                activeBrowser.browser.AttachClick(browser_documentClick);
                activeBrowser.browser.AttachScroll(browser_documentScroll);

                // It is rather dummyurl
                if (freeBrowsing) {
                    lock (this)
                    {
                        setFreeBrowsingWebscreen();
                    }
                    lock (this){
                        htmlDocumentClicked = false;   
                    }
                }
                // Stimuli loaded !!

                // New stimuli size detection
                if (activeBrowser.browser.Address.CompareTo(e.Url) == 0) {
                    // Needs at least two entries (eye gaze on); the last two, plain and corrected
                    // of the current page, are replaced by copies carrying the browser width and
                    // height. E.g. with four entries, indexes 2 and 3 are updated.
                    lock (this) {
                        if (stimuliInfo.Count > 1) {
                            InfoMediaDialog.StimuliInfo info = new InfoMediaDialog.StimuliInfo();
                            // Index Count - 2 is the plain CSV entry of the current page.
                            int i = stimuliInfo.Count - 2;
                            info.csvOutput = stimuliInfo[i].csvOutput;
                            info.width = activeBrowser.browser.Width;
                            info.height = activeBrowser.browser.Height;
                            stimuliInfo.RemoveAt(i);
                            stimuliInfo.Insert(i, info);
                            // Index Count - 1 is the corrected CSV entry; the same info value is
                            // reused with only csvOutput changed.
                            i = stimuliInfo.Count - 1;
                            info.csvOutput = stimuliInfo[i].csvOutput;
                            stimuliInfo.RemoveAt(i);
                            stimuliInfo.Insert(i, info);
                        }
                    }
                }
                // Enable jsTimer again
                jsTimer.Start();
            }
               catch (NullReferenceException) { }
            catch (Exception r) {
                errorMessage += Environment.NewLine + r.Message;
            }
        }

        /// <summary>
        /// Does the same reset and size update as browser_FrameLoadEnd, for the document-complete
        /// event. It does not touch the polling timer or the scroll hook.
        /// </summary>
        private void browser_DocumentCompleted(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
        {
            #region Recognizing first Navigation

            // Most important three lines of the page!!!
            lock (this)
            {
                // Clearing dummyPage here is what makes firstPageLoaded return true.
                dummyPage = false;
            }

            #endregion


            #region Stimuli size detection

            try
            {

                 // Reset last click and scroll states
                jsBound.oldClickX = jsBound.clickX;
                // Resets the "old" copies so that jsTimer does not report the previous page's
                // click again.
                jsBound.oldClickY = jsBound.clickY;           
                jsBound.oldScrollTopValue = jsBound.scrollTopValue;

                // Attach click
                activeBrowser.browser.AttachClick(browser_documentClick);

                // It is rather dummyurl
                if (freeBrowsing)
                {
                    lock (this)
                    {
                        setFreeBrowsingWebscreen();
                    }
                    lock (this)
                    {
                        htmlDocumentClicked = false;
                    }
                }
                // Stimuli loaded !!

                // New stimuli size detection (for timeline mockup)
                if (activeBrowser.browser.Address.CompareTo(e.Url.ToString()) == 0)
                {
                    lock (this)
                    {
                        // Same update of the last two entries as in browser_FrameLoadEnd.
                        if (stimuliInfo.Count > 1)
                        {
                            InfoMediaDialog.StimuliInfo info = new InfoMediaDialog.StimuliInfo();
                            int i = stimuliInfo.Count - 2;
                            info.csvOutput = stimuliInfo[i].csvOutput;
                            info.width = activeBrowser.browser.Width;
                            info.height = activeBrowser.browser.Height;
                            stimuliInfo.RemoveAt(i);
                            stimuliInfo.Insert(i, info);
                            i = stimuliInfo.Count - 1;
                            info.csvOutput = stimuliInfo[i].csvOutput;
                            stimuliInfo.RemoveAt(i);
                            stimuliInfo.Insert(i, info);
                        }
                    }
                }
            }
            catch (NullReferenceException) { }
            catch (Exception r)
            {
                errorMessage += Environment.NewLine + r.Message;
            }
            #endregion
   
        }
        #endregion


        #region BrowserDocumentEvents
        /// <summary>
        /// Only left-button clicks are recorded; the position is stored in jsBound and passed on to
        /// processClick.
        /// </summary>
        private void browser_documentClick(object sender, System.Windows.Forms.HtmlElementEventArgs e) {
            if (e.MouseButtonsPressed == MouseButtons.Left)
            {
                System.Drawing.Point pnt = e.ClientMousePosition;
                jsBound.clickX = pnt.X;
                jsBound.clickY = pnt.Y;
                processClick(jsBound.clickX, jsBound.clickY);
            }
        }

        /// <summary>
        /// Reads the scroll top from the page and applies it at once, in addition to the jsTimer
        /// poll.
        /// </summary>
        private void browser_documentScroll(object sender, EventArgs e) {
            jsBound.scrollTopValue = activeBrowser.browser.getScrollTop();
            processScroll(jsBound.scrollTopValue);
        }
        #endregion


        #region jsTimerEventProcessors
        /// <summary>
        /// Runs every 20 ms on the UI thread. It compares each jsBound value with its "old" copy
        /// and handles only changes: a new click, a new scroll top, or a new virtual-shopping video
        /// id. The timer is stopped at the start and started at the end, so the next tick comes 20
        /// ms after this one finishes.
        /// </summary>
        private void jsTimerEventProcessor(Object myObject, EventArgs myEventArgs) {
            jsTimer.Stop();
            // A polled value counts as a new click when X or Y differs from the previous click.
            if (jsBound.clickX != jsBound.oldClickX || jsBound.clickY != jsBound.oldClickY) {
                // The old copies are updated only after handling, so each click position is
                // processed once.
                processClick(jsBound.clickX, jsBound.clickY);
                jsBound.oldClickX = jsBound.clickX;
                jsBound.oldClickY = jsBound.clickY;
            }
            if (timelineMockup) {
                activeBrowser.browser.setTimelineMockupScroll();

            }

            // Scrolls that the page reports through jsBound are applied here even when no scroll
            // event came in.
            if(jsBound.scrollTopValue != jsBound.oldScrollTopValue)
            {
                processScroll(jsBound.scrollTopValue);
                jsBound.oldScrollTopValue = jsBound.scrollTopValue;
            }  
            
            if(virtualShopping)
            {
                // Asks the page to refresh the video id and inner time in jsBound before they are
                // compared.
                activeBrowser.browser.setVideoId();
                activeBrowser.browser.setInnerVideoTime();

                // Only a change of video id counts; clicking the same video again, or only the
                // inner time changing, writes no row.
                if(jsBound.virtualShopperVideoId != jsBound.oldVirtualShopperVideoId)
                {                  
                    processVirtualShopVideoClick(jsBound.virtualShopperVideoId, jsBound.virtualShopperInnerVideoTime);
                    jsBound.oldVirtualShopperVideoId = jsBound.virtualShopperVideoId;
                    jsBound.oldVirtualShopperInnerVideoTime = jsBound.virtualShopperInnerVideoTime;              
                }
            }
            jsTimer.Start();
        }

        #endregion


        #region Timer Methods

        // Timer events
        private void OnTimeoutEvent(object obj, EventArgs args) {
            // Stopped first so that the timeout pulses the close watcher only once.
            timeoutTimer.Stop();
            lock(overlayDialogSleeper)
            {
                                     
                Monitor.Pulse(overlayDialogSleeper);           
            }
        }

        private void SpeedsterEvent(object obj, EventArgs args) {
            // Fires once; isSpeedsterTask then stays false for the rest of the task.
            speedsterTimer.Stop();
            isSpeedsterTask = false;
        }

        private void OnHelpTimeoutEvent(object obj, EventArgs args) {
            try {
              // A help X of -1 (the default when helpX is missing) means there is no help mark for
              // this page.
              if(activeBrowser.helpMarkPositionX >=0 ) {
                  // scroll to reveal the hidden element on X, Y  
                  activeBrowser.browser.ScrollTo(activeBrowser.helpMarkPositionX, activeBrowser.helpMarkPositionY);

                  helpMarkPanel.Location = activeBrowser.helpMarkScrollPosition;  // new Point(helpMarkPositionX, helpMarkPositionY);
                  helpMarkPanel.Visible = true;
                  helpMarkPanel.BringToFront();
                  
              }
            }
            catch(Exception w) {
                // Errors are shown in a message box instead of being added to errorMessage.
                MessageBox.Show(w.Message + " " + w.StackTrace);
            }  
        }

        #endregion

        #region Pausing browsing

        /// <summary>
        /// Runs on closeAllThread and ends the task once woken. It clears the analysis flag so
        /// analyzeOnline leaves its loop, stops the polling timer and logs the last visited URL in
        /// free browsing. It then appends the outcome row to the links CSV, or closes the form
        /// itself when no page was ever set up.
        /// </summary>
        private void closeAllProcessor()
        {

            lock(overlayDialogSleeper)
            {                          
                // Blocks until something pulses overlayDialogSleeper: a final target, the stimulus
                // timeout, a "finish" video id, an empty page list or a failed page setup. A Pulse
                // wakes only a thread already inside Wait, so the last two, which may come before
                // this thread gets here, also set closeAllRequested.
                if (!closeAllRequested)
                    Monitor.Wait(overlayDialogSleeper);                
            }

            // analyzeOnline polls this flag, so clearing it stops the recording loop, whose
            // finally block closes the form.
            analysisStartedSync = false;
            timeoutTimer.Stop();
            jsTimer.Stop();
            // Disposed after stopping, so no further polling tick runs.
            jsTimer.Dispose();

            // wait for timer async processing
            Thread.Sleep(50);

            // Logs the page reached by the last click, timed at that click, under the same
            // conditions as processClick.
            if(freeBrowsing && activeBrowser.browser.Address.CompareTo(dummyUrl) != 0 && 
                activeBrowser.browser.Address.CompareTo(lastUrlValue) != 0 && 
                lastUrlTimestamp > 0 &&
                !virtualShopping) {
                // Reset lastUrlValue
                lastUrlValue = activeBrowser.browser.Address;

                File.AppendAllText(csvBrowsingLinksFilePath, lastUrlTimestamp + ";" + lastUrlValue + Environment.NewLine);
                urlTimestamps.Add(lastUrlTimestamp);
                urls.Add(lastUrlValue);
                urlNormalizedStartTimestamps.Add(0);
            }

            // Without a page there is no browsing-links file, and no analysis that closes the form.
            if (csvBrowsingLinksFilePath == null) {
                // With no page set up, analyzeOnline never started, so the form is closed from
                // here.
                synchronizationContext.Send(new SendOrPostCallback(this.CloseForm), null);
            } else if (overlayDialog.DialogResult == System.Windows.Forms.DialogResult.OK) {
                // The last row has no line break: "ms;finished" for OK, "ms;abandoned" for Abort
                // and "ms;canceled" for any other dialog result, e.g. "61250;canceled".
                File.AppendAllText(csvBrowsingLinksFilePath, ((int)DateTime.Now.Subtract(StimuliStartTimeSync).TotalMilliseconds).ToString() + ";" + "finished");
            } else if (overlayDialog.DialogResult == System.Windows.Forms.DialogResult.Abort) {
                File.AppendAllText(csvBrowsingLinksFilePath, ((int)DateTime.Now.Subtract(StimuliStartTimeSync).TotalMilliseconds).ToString() + ";" + "abandoned");
            } else {
                File.AppendAllText(csvBrowsingLinksFilePath, ((int)DateTime.Now.Subtract(StimuliStartTimeSync).TotalMilliseconds).ToString() + ";" + "canceled");
            }
        }

        #endregion


        #region Analysis

        /// <summary>
        /// Paces screen frames to at most one per INTERVAL: if 20 ms passed since the last frame,
        /// it sleeps Math.Round(66.67 - 20) = 47 ms before writing. A late call writes at once and
        /// does not make up missed frames, so a slow loop gives fewer than 15 frames per second.
        /// </summary>
        private void recScreen() {
            
            double timeDif = (DateTime.Now - lastRecScreenTimeSync).TotalMilliseconds;
            if(timeDif < INTERVAL) {
                Thread.Sleep((int)Math.Round(INTERVAL - timeDif));
            }
            lastRecScreenTimeSync = DateTime.Now;
            OpenCVCamera.writeDesktopFrame();
        }

        // Scale point according to browser width and height
        private System.Drawing.Point scaleGaze(System.Drawing.Point inPoint, int imageW, int imageH, int picBoxW, int picBoxH)
        {
            System.Drawing.Point result = System.Drawing.Point.Empty;
            // Fits the image into the box keeping aspect ratio, then maps a box point back to
            // image pixels, removing the margin on the padded side. Example: an image of 1280x720
            // in a 1920x720 box gives scale 1 and scaleW 1.5. The else branch runs with xMargin (1920
            // - 1280) / 2 = 320, so a gaze at X 960 maps to 640.
            double scale = (double)picBoxH / (double)imageH;
            double scaleW = (double)picBoxW / (double)imageW;
            int yMargin = (int)((picBoxH - imageH * scaleW) / 2.0);
            int xMargin = (int)((picBoxW - imageW * scale) / 2.0);
            // If branch example: an image of 1280x720 in a 1280x1080 box gives scaleW 1 and scale
            // 1.5, yMargin (1080 - 720) / 2 = 180, so a gaze at Y 540 maps to 360.
            if (scaleW < scale)
            {
                result.X = (int)((float)inPoint.X / scaleW);
                result.Y = (int)((float)(inPoint.Y - yMargin) / scaleW);
            }
            else
            {
                result.X = (int)((float)(inPoint.X - xMargin) / scale);
                result.Y = (int)((float)inPoint.Y / scale);
            }
            return result;
        }


        // Main test tester algorithm logic        
        private void analyzeOnline() {

            // Audio recorder
            AudioRecorder AR = new AudioRecorder();

            // Runs on algoThread. It opens the chosen recorders, then loops until the analysis
            // flag is cleared: each frame is analyzed for gaze and emotion, rows are appended to
            // the current page's CSVs and video, audio and screen frames are written. The finally
            // block always stops the recorders and closes the form through the UI context. A
            // non-zero analysis status deletes the page's outputs and ends the loop as a warning.
            try
            {
                #region Checking audio & Vars initizalization

                // vars
                int status;
                int imageCount = 0;
                // Set here, so setMainWebscreen has already finished its first-page setup before
                // this flag turns true.
                analysisStartedSync = true;
                int eyeGaze1x = -1;
                int eyeGaze1y = -1;
                int eyeGaze2x = -1;
                int eyeGaze2y = -1;
                double totalQualityResult = 0;
                double totalHeadMovementResult = 0;
                double totalHeadSizeRatioResult = 0;
                double valence = 0;
                double global = 0;
                double joyScore = 0;
                double surpriseScore = 0;
                double angerScore = 0;
                double disgustScore = 0;
                double sadnessScore = 0;
                double fearScore = 0;
                bool isEmpty = true;
                // Pointer to the current webcam frame, passed to the native analysis.
                IntPtr currentPtr = IntPtr.Zero;

                System.Drawing.Point cutPicBoxGazePoint1 = new System.Drawing.Point(0, 0);
                System.Drawing.Point cutPicBoxGazePoint2 = new System.Drawing.Point(0, 0);
                string _screenVideoFilePath = "";
                string _recVideoFilePath = "";
                string _recAudioFilePath = "";

                // An empty screen video path is waited on only once for 100 ms before the writer
                // is opened.
                if (_recordScreen == 1)
                {
                    lock (this)
                    {
                        isEmpty = (screenVideoFilePath.Length == 0);
                    }

                    if (isEmpty)
                    {
                        Thread.Sleep(100);
                    }

                    lock(this)
                    {
                        _screenVideoFilePath = screenVideoFilePath;
                    }

                    OpenCVCamera.createVideoWriterVideo(_screenVideoFilePath, XVID_CODEC, FRAMERATE, screenWidth, screenHeight, videoWidth);
                    // Dated back by INTERVAL so that the first recScreen call writes at once.
                    lastRecScreenTimeSync = DateTime.Now.AddMilliseconds(-INTERVAL);
                    recScreen();
                }

                if (_recordVideo == 1)
                {
                    lock(this)
                    {
                        _recVideoFilePath = recVideoFilePath;
                    }
                   
                    // The recorders are opened on the paths built for the first page.
                    webCamReaderSync.startRec(_recVideoFilePath);
                }

                if (_recordAudio == 1)
                {
                    lock(this)
                    {
                        _recAudioFilePath = recAudioFilePath;
                    }            

                    AR.startAudioRecording(_recAudioFilePath);
                }   

                #endregion

                #region Analyzer & screener & camera reader RECORDERS!!!

                // Ends when closeAllProcessor or a closing attempt clears the flag, or when an
                // exception leaves the loop.
                while (analysisStartedSync)
                {
                    // If this stimuli is not the same as the last one - then set name of new csv file....
                    webCamReaderSync.nextImage();
                    // Counts loop passes.
                    imageCount++;

                    #region new testing algo
                     // Use PTCore algorithm                    
                    if (((InfoMediaDialog)Owner).BasicUserAttemptCount < MelmeRen.Properties.Settings.Default.basic_user_max_attempt_count) {

                        // The native analysis runs only when eye gaze or emotion output is on and
                        // the tester has attempts left.
                        if (_eyeGaze == 1 || _emotionDetection == 1)
                        {   
                            currentPtr = webCamReaderSync.CurrentImagePtr;

                            int _picBoxW = 0, _picBoxH = 0;
                            lock(this)
                            {
                                // The analysis box is the full screen size of the form's screen.
                                _picBoxW = screenWidth;
                                _picBoxH = screenHeight;
                            }

                            // For scrollable pages the current scroll top, the absolute value of
                            // newWebBrowserY, is passed so that gaze points refer to the whole
                            // page and not just the visible part.
                            if (scrollable)
                            {
                                status = TesterAlgo.analyzeImageScrollEmo(currentPtr, _eyeGaze, _emotionDetection, 0, ref eyeGaze1x, ref eyeGaze1y, ref eyeGaze2x, ref eyeGaze2y, _picBoxW, _picBoxH, 0, Math.Abs(newWebBrowserYSync), log_errors,
                                    ref totalQualityResult, ref totalHeadMovementResult, ref totalHeadSizeRatioResult, ref valence, ref global, ref joyScore, ref surpriseScore, ref angerScore, ref disgustScore, ref sadnessScore, ref fearScore);
                            }
                            else
                            {
                                status = TesterAlgo.analyzeImageScrollEmo(currentPtr, _eyeGaze, _emotionDetection, 0, ref eyeGaze1x, ref eyeGaze1y, ref eyeGaze2x, ref eyeGaze2y, _picBoxW, _picBoxH, 0, 0, log_errors,
                                  ref totalQualityResult, ref totalHeadMovementResult, ref totalHeadSizeRatioResult, ref valence, ref global, ref joyScore, ref surpriseScore, ref angerScore, ref disgustScore, ref sadnessScore, ref fearScore);
                            }

                            // Two gaze points come back from the analysis; the second one goes to
                            // the corrected CSV.
                            System.Drawing.Point gazePoint1 = new System.Drawing.Point(eyeGaze1x, eyeGaze1y);
                            System.Drawing.Point gazePoint2 = new System.Drawing.Point(eyeGaze2x, eyeGaze2y);

                            lock(this)
                            {
                                // The height passed equals the browser height, so scale is 1 and
                                // only the width is fitted: with a 1920 px screen and a 1299 px
                                // browser, scaleW > 1 and the else branch subtracts the centring
                                // margin (1920 - 1299) / 2 = 310 from X.
                                cutPicBoxGazePoint1 = scaleGaze(gazePoint1, activeBrowser.browser.Width, activeBrowser.browser.Height, _picBoxW, activeBrowser.browser.Height);
                                cutPicBoxGazePoint2 = scaleGaze(gazePoint2, activeBrowser.browser.Width, activeBrowser.browser.Height, _picBoxW, activeBrowser.browser.Height);  
                            }

                            // Statistics are updated for every analyzed frame, including one whose
                            // status fails below.
                            image_quality_sum += totalQualityResult;
                            image_quality_count++;

                            if (image_quality_min > totalQualityResult)
                            {
                                image_quality_min = totalQualityResult;
                            }

                            head_movement_sum += totalHeadMovementResult;
                            head_movement_count++;

                            if (head_movement_max < totalHeadMovementResult)
                            {
                                head_movement_max = totalHeadMovementResult;
                            }

                            // Stored as distance from 1, e.g. ratio 0.8 gives 0.2. The sum
                            // includes a ratio of 0 (adding 1), but the maximum ignores it.
                            head_size_ratio_sum += Math.Abs(1 - totalHeadSizeRatioResult);
                            head_size_ratio_count++;

                            if (head_size_ratio_max < Math.Abs(1 - totalHeadSizeRatioResult) && totalHeadSizeRatioResult != 0)
                            {
                                head_size_ratio_max = Math.Abs(1 - totalHeadSizeRatioResult);
                            }

                            //Validity check
                            if (status == 0)
                            {
                                // Rows are skipped while a page change is switching the output
                                // paths.
                                if (writeEyegazeToCsvSync)
                                {
                                    lock (this)
                                    {
                                        if (_eyeGaze == 1)
                                        {
                                            // Row format "ms;x;y", with ms measured from the
                                            // current page start.
                                            File.AppendAllText(csvFilePath, ((int)DateTime.Now.Subtract(StimuliStartTimeSync).TotalMilliseconds).ToString() + ";" + cutPicBoxGazePoint1.X.ToString() + ";" + cutPicBoxGazePoint1.Y.ToString() + Environment.NewLine);
                                            File.AppendAllText(csvCorrectedFilePath, ((int)DateTime.Now.Subtract(StimuliStartTimeSync).TotalMilliseconds).ToString() + ";" + cutPicBoxGazePoint2.X.ToString() + ";" + cutPicBoxGazePoint2.Y.ToString() + Environment.NewLine);
                                        }
                                        if (_emotionDetection == 1)
                                        {
                                            // Values use three decimals in the thread's culture,
                                            // so with a comma-decimal culture a row can read
                                            // "1520;0,250;...", with ";" as field separator.
                                            File.AppendAllText(csvEmotionFilePath, ((int)DateTime.Now.Subtract(StimuliStartTimeSync).TotalMilliseconds).ToString() + ";" + valence.ToString("0.000") + ";"
                                                + global.ToString("0.000") + ";" + joyScore.ToString("0.000") + ";" + surpriseScore.ToString("0.000") + ";" + angerScore.ToString("0.000") + ";"
                                                + disgustScore.ToString("0.000") + ";" + sadnessScore.ToString("0.000") + ";" + fearScore.ToString("0.000") + ";" + Environment.NewLine);
                                        }
                                    }
                                }

                            }
                            else
                            {
                                //Delete files
                                // also delete special csv files
                                try
                                {
                                    // Deletion failures are ignored; the TesterAlgoException below
                                    // ends the loop either way.
                                    lock (this)
                                    {
                                        if (csvFilePath != null) File.Delete(csvFilePath);
                                        if (csvCorrectedFilePath != null) File.Delete(csvCorrectedFilePath);
                                        File.Delete(csvClickFilePath);
                                        if (csvEmotionFilePath != null) File.Delete(csvEmotionFilePath);
                                    }
                                }
                                catch 
                                {
                                }
                                throw new TesterAlgoException(status);
                            }
                        }
                    }
                    else
                    {
                        // Without analysis the loop still runs for recording, with a short sleep
                        // per pass.
                        Thread.Sleep(10);
                    }

                    #endregion

                    // If recording video - object webCam is in use
                    // Change of video recorder path -> capture image, close the recorder and create new recorder on the new-video path  
                    // Writte image to avi
                    if (_recordVideo == 1)
                    {
                        // If isNewStimuli than stop the rec video so that a new video can start recording through the method "startRec"
                        if (isNewStimuli)
                        {
                            // On the first pass the webcam recording is restarted on the current
                            // video path before frames are written.
                            webCamReaderSync.stopRec();
                            lock(this)
                            {
                                _recVideoFilePath = recVideoFilePath;
                            }
                            webCamReaderSync.startRec(_recVideoFilePath);
                            webCamReaderSync.writeToAvi();

                            // Don't write more when no audio is chosen
                            if (_recordAudio == 0)
                            {
                                // With audio on, the flag is cleared only after the audio block
                                // below has also restarted.
                                isNewStimuli = false;
                            }
                        }
                        else
                        {
                            webCamReaderSync.writeToAvi();
                        }
                    }
     
                    // If stimuli is changed - restart audio recording
                    if(_recordAudio == 1 && isNewStimuli)  {
                        // Audio is restarted on the current audio path together with the video.
                        AR.stopAudioRecording();
                        lock(this) {
                            _recAudioFilePath = recAudioFilePath;
                        }                       
                        AR.startAudioRecording(_recAudioFilePath);

                        // not new stimuli - ever
                        isNewStimuli = false;
                    }         

                    // Writes screen
                    if(_recordScreen == 1)
                    {
                        // One screen frame per loop pass, paced by recScreen.
                        recScreen();
                    }    
                } 
                #endregion
            }
            catch (TesterAlgoException ex)
            {
                // A failed analysis status is reported as a warning, not as an error.
                warningMessage += Environment.NewLine + ex.Message;
            }
            catch (Exception e)
            {
                errorMessage += Environment.NewLine + e.Message;
            }
            finally
            {
                #region Stop recording

                // Stop recording & Recorders Sync !!!!
                try
                {
                    // Every recorder that was switched on is stopped, whether the loop ended
                    // normally or by exception.
                    if(_recordScreen == 1)
                    {
                        OpenCVCamera.disposeVideoWriterVideo();
                    }
                    if (_recordVideo == 1)
                    {
                        webCamReaderSync.stopRec();
                    }
                    if (_recordAudio == 1)
                    {
                        AR.stopAudioRecording();
                    }
                }
                catch (Exception e)
                {
                    errorMessage += Environment.NewLine + e.Message;
                }

                // Cleared here too, so the FormClosing handler lets the close go ahead.
                analysisStartedSync = false;
                lock (sleeper)
                {
                    Monitor.Pulse(sleeper);
                }

                #endregion

                // Short pause before the blocking Send, which runs CloseForm on the UI thread and
                // waits for it.
                Thread.Sleep(10);


                // Send message in Main-thread
                synchronizationContext.Send(new SendOrPostCallback(this.CloseForm), null);
            }
        }

        // Logs webtask data into a text file
        public void logWebTask(string filePath, string webTaskName, DateTime _start_time, double _image_quality_min, double _image_quality_sum, int _image_quality_count,
        double _head_movement_max, double _head_movement_sum, int _head_movement_count, double _head_size_ratio_max, double _head_size_ratio_sum, int _head_size_ratio_count, string _error)
        {
            // Each average divides sum by count and falls back to 0 when the count is 0, e.g. sum
            // 9.6 over 12 frames gives 0.8.
            double image_quality_result = 0;
            if(_image_quality_count > 0)
            {
                image_quality_result = _image_quality_sum / _image_quality_count;
            }
            else
            {
                image_quality_result = 0;
            }

            double head_movement_result;
            if(_head_movement_count > 0)
            {
                head_movement_result = _head_movement_sum / _head_movement_count;
            }
            else
            {
                head_movement_result = 0;
            }

            double head_size_ratio_result;
            if(_head_size_ratio_count > 0)
            {
                head_size_ratio_result = _head_size_ratio_sum / _head_size_ratio_count;
            }
            else
            {
                head_size_ratio_result = 0;
            }
            // Appends one block per task with start and end times as day.month.year and
            // hours-minutes-seconds, followed by the min, max and mean statistics and the error
            // text.
            File.AppendAllText(filePath, Environment.NewLine + "WEBTASK: " + webTaskName + Environment.NewLine + "Start time: " + _start_time.ToString("dd.MM.yyyy HH-mm-ss")
           + Environment.NewLine + "End time: " + DateTime.Now.ToString("dd.MM.yyyy HH-mm-ss") + Environment.NewLine
           + "Image quality minimum value: " + _image_quality_min + Environment.NewLine + "Image quality mean value: " + image_quality_result
           + Environment.NewLine + "Head movement maximum value: " + _head_movement_max + Environment.NewLine + "Head movement mean value: " + head_movement_result
           + Environment.NewLine + "Head size ratio maximum value: " + _head_size_ratio_max + Environment.NewLine + "Head size ratio mean value: " + head_size_ratio_result
           + Environment.NewLine + "Error: " + _error + Environment.NewLine);
        }

        #endregion


        #region formControlMethods
        private void CloseForm(object state)
        {
            // Target of the SynchronizationContext posts from the background threads, so Close
            // always runs on the UI thread.
            this.Close();
        }

        private void WebTaskMediaDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing takes two steps: while the analysis runs, the close is cancelled and the
            // flag cleared. analyzeOnline then leaves its loop, stops its recorders and calls
            // CloseForm again, which now goes through.
            if (analysisStartedSync)
            {
                e.Cancel = true;
                analysisStartedSync = false;
                return;
            }
            else
            {
                e.Cancel = false;

                // Dispose of test forms
                synchronizationContext.Send((state) =>
                {
                    // The help overlay is closed with the form unless it has already been
                    // disposed.
                    if (!overlayDialog.IsDisposed)
                    {
                        overlayDialog.Close();
                    } 
                }, null);
            }
        }

        /// <summary>
        /// The browser is disposed on the UI thread after the form has closed.
        /// </summary>
        private void WebTaskMediaDialog_FormClosed(object sender, FormClosedEventArgs e) {

            // Dispose of browsers
            synchronizationContext.Send(disposeBrowser, null);
        }

        #endregion


        #region sync_my_scope

        /// <summary>
        /// The *Sync properties read or write a single field under lock(this), the same lock the
        /// methods above use. Monitor locks can be taken again by the same thread, so these can be
        /// called from inside lock(this) blocks, as processClick does.
        /// </summary>
        private WebCamReader webCamReaderSync {
            get
            {
                WebCamReader tmp;
                lock (this)
                {
                    tmp = webCamReader;
                }
                return tmp;
            }
        }

        private int newWebBrowserYSync
        {
            get
            {
                int tmp;
                lock (this)
                {
                    tmp = newWebBrowserY;
                }
                return tmp;
            }
        }

        /// <summary>
        /// The run flag shared by analyzeOnline, closeAllProcessor and FormClosing.
        /// </summary>
        private bool analysisStartedSync
        {
            set
            {
	            lock (this)
                {
                    analysisStarted = value;
                }
            }
            get {
                bool tmp;
                lock (this)
                {
                    tmp = analysisStarted;
                }
                return tmp;
            }
        }

        /// <summary>
        /// Messages are added to with +=, so each message is appended after a line break.
        /// </summary>
        public string errorMessage {
            get {
                string retVal;
                lock(this) {
                    retVal = errMessage;
                }
                return retVal;
            }
            set {
                lock(this) {
                    errMessage = value;
                }
            }
        }

        
        public string warningMessage
        {
            get
            {
                string retVal;
                lock (this)
                {
                    retVal = warnMessage;
                }
                return retVal;
            }
            set
            {
                lock (this)
                {
                    warnMessage = value;
                }
            }
        }


        /// <summary>
        /// Paths of the current page's output files; they change on every page change.
        /// </summary>
        public string CsvFilePath {
            get
            {
                string tmp;
                lock (this) {
                    tmp = csvFilePath;
                }
                return tmp;
            }
        }

        public string CsvCorrectedFilePath
        {
            get
            {
                string tmp;
                lock (this)
                {
                    tmp = csvCorrectedFilePath;
                }
                return tmp;
            }
        }

        public string CsvEmotionFilePath
        {
            get
            {
                string tmp;
                lock (this)
                {
                    tmp = csvEmotionFilePath;
                }
                return tmp;
            }
        }

        public string CsvClickFilePath
        {
            get
            {
                string tmp;
                lock (this)
                {
                    tmp = csvClickFilePath;
                }
                return tmp;
            }
        }

        public int ActiveImageIndex {
            get {
                return activeImageIndex;
            }
        }

        private bool writeEyegazeToCsvSync {
            get
            {
                bool tmp;
                lock (this) {
                    tmp = writeEyegazeToCsv;
                }
                return tmp;
            }
            set {
                lock (this) {
                    writeEyegazeToCsv = value;
                }
            }
        }

        /// <summary>
        /// Timestamps in every CSV are milliseconds since this value.
        /// </summary>
        public DateTime StimuliStartTimeSync {
            get
            {
                DateTime retVal;
                lock (this)
                {
                    retVal = stimuliStartTime;
                }
                return retVal;
            }
            set
            {
                lock (this)
                {
                    stimuliStartTime = value;
                }
            }
        }        

        private bool recScreenStartedSync {
            get {
                bool tmp;
                lock(this) {
                    tmp = recScreenStarted;
                }
                return tmp;
            }
            set {
                lock(this) {
                    recScreenStarted = value;
                }
            }
        }

        /// <summary>
        /// Read and written only by recScreen and the analysis setup.
        /// </summary>
        private DateTime lastRecScreenTimeSync {
            get {
                DateTime tmp;
                lock(this) {
                    tmp = lastRecScreenTime;
                }
                return tmp;
            }
            set {
                lock(this)
                {
                    lastRecScreenTime = value;
                }
            }
        }
   

        public bool isVirtualShopping {
            get {
                bool tmp;
                lock(this) {
                    tmp = virtualShopping;
                }
                return tmp;
            }
        }

        /// <summary>
        /// Returns the list itself, two entries per page when eye gaze is on.
        /// </summary>
        public List<InfoMediaDialog.StimuliInfo> StimuliInfo {
            get
            {
                List<InfoMediaDialog.StimuliInfo> retVal;
                lock (this)
                {
                    retVal = stimuliInfo;
                }
                return retVal;
            }
            set
            {
                lock (this)
                {
                    stimuliInfo = value;
                }
            }
        }


        /// <summary>
        /// Returns the live list; index i matches the same index in Urls and
        /// UrlNormalizedStartTimestamps.
        /// </summary>
        public List<int> UrlTimestamps {
            get {
                List<int> tmp;
                lock (this) {
                    tmp = urlTimestamps;
                }
                return tmp;
            }
        }

        public List<string> Urls {
            get {
                List<string> tmp;
                lock (this) {
                    tmp = urls;
                }
                return tmp;
            }
        }


        public List<int> UrlNormalizedStartTimestamps {
            get {
                List<int> tmp;
                lock (this)
                {
                    tmp = urlNormalizedStartTimestamps;
                }
                return tmp;
            }
        }
        #endregion       
    }
}
