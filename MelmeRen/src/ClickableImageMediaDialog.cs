/*
 * Runs a full-screen click task. Each stimulus element from the XML list is loaded as an image
 * with clickable target rectangles and shown until a target is clicked or its timeout passes. The
 * next screen is chosen either by list order or by the clicked target's output name. Two
 * background threads share the form's fields under lock(this): setClickscreen drives the screens
 * and creates each screen's output files, while analyzeOnline pulls webcam frames, runs TesterAlgo
 * on them, appends gaze and emotion rows to CSV files and records webcam, audio and screen video.
 * They hand off through Monitor waits and pulses on analysisSleeper (first screen ready) and
 * sleeper (screen done), and through the analysisStarted flag; analyzeOnline finally closes the
 * form through the UI synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Media;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Xml;


namespace MelmeRen
{
    public partial class ClickableImageMediaDialog : Form
    {

        /// <summary>
        /// Adds CP_NOCLOSE_BUTTON to the window class style each time the handle is created, so the
        /// window class has no working close command. The form can still be closed from code, which
        /// CloseForm does when analysis ends.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle = cp.ClassStyle | CP_NOCLOSE_BUTTON;
                return cp;
            }
        }

        #region Fields

        /// <summary>
        /// Window class style bit that the CreateParams override above ORs into ClassStyle.
        /// </summary>
        private const int CP_NOCLOSE_BUTTON = 0x200;
        /// <summary>
        /// Scroll modes held in scrollable. analyzeOnline treats any value above NONE_SCROLL as a
        /// scrolled screen, so NONE_SCROLL must stay the smallest value.
        /// </summary>
        private const int NONE_SCROLL = 0;
        private const int HORIZONTAL_SCROLL = 1;
        private const int VERTICAL_SCROLL = 2;
        private const int BOTH_SCROLL = 3;
        /// <summary>
        /// Codec code passed unchanged to OpenCVCamera.createVideoWriterVideo for the screen
        /// recording.
        /// </summary>
        public const int XVID_CODEC = 0x64697678;
        /// <summary>
        /// Screen-video frame rate. INTERVAL is its frame period in milliseconds (1000 / 15 ≈
        /// 66.67), and recScreen paces frames with it, so changing one of them needs the other
        /// changed too.
        /// </summary>
        public const int FRAMERATE = 15;
        public const double INTERVAL = 66.67;
        /// <summary>
        /// Width of the screen recording. The constructor derives videoHeight from it to keep the
        /// screen's aspect ratio.
        /// </summary>
        public const int VIDEO_WIDTH = 800;


        /// <summary>
        /// Returns webCamReader while holding the form's own monitor, the same one that lock(this)
        /// blocks take elsewhere. The Monitor.Enter overload with lockTaken lets finally release
        /// only a monitor that was really acquired; the other Sync properties follow the same
        /// pattern.
        /// </summary>
        private WebCamReader webCamReaderSync
        {
            get { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); return webCamReader; } finally { if (lockTaken) { Monitor.Exit(this); } } }
        }

        /// <summary>
        /// UI-thread context captured in the constructor. The worker threads call Send on it for
        /// every change to pictureBox1 and for closing the form, because WinForms controls must be
        /// touched from the thread that created them.
        /// </summary>
        private SynchronizationContext synchronizationContext;
        /// <summary>
        /// Size passed in by the caller, used to lay out the picture box and to map gaze. The
        /// ForVideo pair comes from the screen the form is actually on and sizes only the screen
        /// recording.
        /// </summary>
        private int screenWidth;
        private int screenHeight;
        private int screenWidthForVideo;
        private int screenHeightForVideo;
        private int videoWidth;
        private int videoHeight;
        /// <summary>
        /// Pixel size of the stimulus image now shown, set by setClickscreen. scaleGaze uses it for
        /// both gaze and click mapping, and it stays 0 until the first screen is set.
        /// </summary>
        private int imageWidth;
        private int imageHeight;
        /// <summary>
        /// Current scroll offset, read by analyzeOnline under the monitor. It is the picture box
        /// location last set by the scroll handlers, so it is never positive.
        /// </summary>
        private int newPicBoxYSync
        {
            get { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); return newPicBoxLocation.Y; } finally { if (lockTaken) { Monitor.Exit(this); } } }
        }

        private int newPicBoxXSync
        {
            get { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); return newPicBoxLocation.X; } finally { if (lockTaken) { Monitor.Exit(this); } } }
        }
        private string localPath;
        private string taskName;
        private string recVideoFilePath;
        private string recAudioFilePath;
        private string stimuli_output;
        
        private WebCamReader webCamReader;
        /// <summary>
        /// Stimulus elements in file order. setClickscreen walks indexes into this list, and
        /// getIndexOfClickscreen returns them.
        /// </summary>
        private List<XmlElement> imageElementList;
        /// <summary>
        /// Target rectangles of the current screen, already scaled into picture-box coordinates.
        /// Each maps to that target's next-screen output name, which may be empty. The dictionary
        /// is rebuilt for every screen under lock(this).
        /// </summary>
        private Dictionary<Rectangle, string> currentClickableTargetsDictionary;
        /// <summary>
        /// Output name of the screen to show next in non-shuffle mode. It starts as the screen's
        /// default_target_output and is replaced by the clicked target's value; an empty name means
        /// there is no next screen.
        /// </summary>
        private string currentTargetId;

        /// <summary>
        /// Holds one of the scroll-mode constants. processClickscreenElement writes it on the UI
        /// thread, and the key, wheel and analysis code read it.
        /// </summary>
        private int scrollable;
        /// <summary>
        /// Picture box location kept by the scroll handlers. Each coordinate stays in the range
        /// -maxDelta..0.
        /// </summary>
        private Point newPicBoxLocation;
        private Point delta;
        /// <summary>
        /// How far the picture box may be shifted on each axis: the absolute difference between the
        /// screen size and the picture box size.
        /// </summary>
        private Point maxDelta;

        /// <summary>
        /// imagesThread runs setClickscreen and algoThread runs analyzeOnline. Both are background
        /// threads started from the Shown handler.
        /// </summary>
        private Thread imagesThread;
        private Thread algoThread;

        private bool isShuffle;

        /// <summary>
        /// True while analyzeOnline's frame loop should keep running. analyzeOnline sets it on
        /// start and clears it in finally. setClickscreen clears it in its own finally to stop that
        /// loop, and reads it after each screen to decide whether to go on.
        /// </summary>
        private bool analysisStarted;
        private bool analysisStartedSync
        {
            get { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); return analysisStarted; } finally { if (lockTaken) { Monitor.Exit(this); } } }
            set { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); analysisStarted = value; } finally { if (lockTaken) { Monitor.Exit(this); } } }
        }

        /// <summary>
        /// Error text collected by the worker threads, with each new message appended after a
        /// newline. The owner reads it through errorMessage.
        /// </summary>
        private string errMessage;
        public string errorMessage
        {
            get { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); return errMessage; } finally { if (lockTaken) { Monitor.Exit(this); } } }
            set { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); errMessage = value; } finally { if (lockTaken) { Monitor.Exit(this); } } }
        }

        /// <summary>
        /// Works like errMessage, but is filled only from TesterAlgoException, that is, a nonzero
        /// result from the analysis call.
        /// </summary>
        private string warnMessage;
        public string warningMessage
        {
            get { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); return warnMessage; } finally { if (lockTaken) { Monitor.Exit(this); } } }
            set { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); warnMessage = value; } finally { if (lockTaken) { Monitor.Exit(this); } } }
        }

        /// <summary>
        /// Results folder with a trailing backslash. Every per-screen file name is this prefix plus
        /// the screen's output attribute and a suffix.
        /// </summary>
        private string csvFilePrefix;
        private string csvFilePath;
        private string csvCorrectedFilePath;
        private string csvEmotionFilePath;
        private string csvClickFilePath;
        private string screenVideoFilePath;

        private List<Bitmap> heatMasks;
        public List<Bitmap> HeatMasks
        {
            get { return heatMasks; }
        }

        /// <summary>
        /// Images and names of the screens finished while analysis was still running, appended in
        /// display order by setClickscreen.
        /// </summary>
        private List<Image> images;
        public List<Image> Images
        {
            get { return images; }
        }

        private List<string> imageNames;
        public List<string> ImageNames
        {
            get { return imageNames; }
        }

        /// <summary>
        /// Index in imageElementList of the first screen shown. After each completed screen,
        /// activeImageIndex is updated to the index of the next one.
        /// </summary>
        private int imageStartIndex;
        private int activeImageIndex;
        public int ActiveImageIndex
        {
            get { return activeImageIndex; }
        }

        /// <summary>
        /// Gates CSV writing in analyzeOnline. It is true only from the moment a screen's files are
        /// created until that screen's wait ends, so frames taken between screens are not written.
        /// </summary>
        private bool writeEyegazeToCsv;
        private bool writeEyegazeToCsvSync
        {
            get { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); return writeEyegazeToCsv; } finally { if (lockTaken) { Monitor.Exit(this); } } }
            set { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); writeEyegazeToCsv = value; } finally { if (lockTaken) { Monitor.Exit(this); } } }
        }

        /// <summary>
        /// Time the current screen was shown; every CSV row starts with the milliseconds elapsed
        /// since then. For example, a frame 1234.9 ms later is written as 1234.
        /// </summary>
        private DateTime stimuliStartTime;
        public DateTime StimuliStartTimeSync
        {
            get { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); return stimuliStartTime; } finally { if (lockTaken) { Monitor.Exit(this); } } }
            set { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); stimuliStartTime = value; } finally { if (lockTaken) { Monitor.Exit(this); } } }
        }

        private bool recScreenStarted;
        private bool recScreenStartedSync
        {
            get { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); return recScreenStarted; } finally { if (lockTaken) { Monitor.Exit(this); } } }
            set { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); recScreenStarted = value; } finally { if (lockTaken) { Monitor.Exit(this); } } }
        }

        /// <summary>
        /// Time of the last screen-video frame, used by recScreen to pace frames.
        /// </summary>
        private DateTime lastRecScreenTime;
        private DateTime lastRecScreenTimeSync
        {
            get { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); return lastRecScreenTime; } finally { if (lockTaken) { Monitor.Exit(this); } } }
            set { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); lastRecScreenTime = value; } finally { if (lockTaken) { Monitor.Exit(this); } } }
        }

        /// <summary>
        /// setClickscreen waits on sleeper while a screen is shown, and a click on a target or the
        /// end of analyzeOnline pulses it. analyzeOnline waits on analysisSleeper until
        /// setClickscreen has set up the first screen's paths.
        /// </summary>
        private object sleeper;
        private object analysisSleeper;

        // Log variables
        private int log_errors = MelmeRen.Properties.Settings.Default.debug_mode ? 1 : 0;
        public DateTime start_time = System.DateTime.Now;
        /// <summary>
        /// Running statistics for logClickTask. The minimum starts at 1000, so the first sample
        /// replaces it unless that sample is 1000 or more; the maxima start at 0.
        /// </summary>
        public double image_quality_min = 1000;
        public double image_quality_sum = 0;
        public int image_quality_count = 0;
        public double head_movement_max = 0;
        public double head_movement_sum = 0;
        public int head_movement_count = 0;
        public double head_size_ratio_max = 0;
        public double head_size_ratio_sum = 0;
        public int head_size_ratio_count = 0;
        /// <summary>
        /// Feature switches stored as 0 or 1. The eye gaze and emotion flags are passed to
        /// TesterAlgo as ints, and all of them are compared with 1 elsewhere.
        /// </summary>
        public int _recordVideo = 0;
        public int _recordAudio = 0;
        public int _recordScreen = 0;
        public int _eyeGaze = 0;
        public int _emotionDetection = 0;


        /// <summary>
        /// Set by setClickscreen after it stores a new screen's file paths. analyzeOnline then
        /// restarts the video and audio recorders on those paths and clears the flag. It starts as
        /// true.
        /// </summary>
        private bool isNewStimuli;

        /// <summary>
        /// Gets two entries per screen when eye gaze is on, one for the .csv file and one for the
        /// _corrected.csv file, each carrying the image size.
        /// </summary>
        private List<InfoMediaDialog.StimuliInfo> stimuliInfo;

        public List<InfoMediaDialog.StimuliInfo> StimuliInfo
        {
            get { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); return stimuliInfo; } finally { if (lockTaken) { Monitor.Exit(this); } } }
            set { bool lockTaken =false; try { Monitor.Enter(this, ref lockTaken); stimuliInfo = value; } finally { if (lockTaken) { Monitor.Exit(this); } } }
        }
        #endregion

        // For shuffling stimuli its needed to generate ids.
        // If stimuli plays which has id from groups ids list or there are no groups(group ids list's length = 0), then this stimuli is finished to play.
        private List<int> groupStimuliIds;

        /// <summary>
        /// Only stores settings and sizes; no thread runs until the form is shown. groupStimuli may
        /// be null or empty, and then every screen counts as played.
        /// </summary>
        public ClickableImageMediaDialog(List<XmlElement> imageElements, string path, string resultsPath, int startIndex,
                                         string outputName, WebCamReader camReader, bool shuffle, bool recordVideo, bool recordAudio, bool recordScreen,
                                         bool eyeGaze, bool emotionDetection, int _screenWidth, int _screenHeight, int[] groupStimuli)
        {
            InitializeComponent();
            this.MouseWheel += new MouseEventHandler(this.onMouseScroll);

            // KeyPreview plus PreviewKeyDown on both the form and the picture box route the arrow
            // and WASD keys to pictureBox1_KeyDown.
            KeyPreview = true;
            PreviewKeyDown += new PreviewKeyDownEventHandler(pictureBox1_KeyDown);
            pictureBox1.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(pictureBox1_KeyDown);

            sleeper = new object();
            analysisSleeper = new object();
            screenWidth = _screenWidth;
            screenHeight = _screenHeight;
            // Bounds of the screen the form is on, used only for screen recording. They can differ
            // from the _screenWidth and _screenHeight passed in.
            screenWidthForVideo = Screen.FromControl(this).Bounds.Width;
            screenHeightForVideo = Screen.FromControl(this).Bounds.Height;
            videoWidth = VIDEO_WIDTH;
            // Keeps the screen's aspect ratio, and the integer division truncates. On a 1920x1080
            // screen, 800 * 1080 / 1920 = 450.
            videoHeight = (VIDEO_WIDTH * screenHeightForVideo) / screenWidthForVideo;

            imageWidth = 0;
            imageHeight = 0;

            localPath = path;
            imageElementList = imageElements;
            webCamReader = camReader;

            // The constructor runs on the UI thread, so SynchronizationContext.Current is the
            // WinForms context the workers later Send to.
            synchronizationContext = SynchronizationContext.Current;

            currentClickableTargetsDictionary = null;
            currentTargetId = "";

            scrollable = NONE_SCROLL;

            _recordVideo = 0;
            _recordAudio = 0;
            _recordScreen = 0;
            _eyeGaze = 0;
            _emotionDetection = 0;
            if (recordVideo)
            {
                _recordVideo = 1;
            }
            if (recordAudio)
            {
                _recordAudio = 1;
            }
            if (recordScreen)
            {
                _recordScreen = 1;
            }
            if (eyeGaze)
            {
                _eyeGaze = 1;
            }
            if (emotionDetection)
            {
                _emotionDetection = 1;
            }
            isShuffle = shuffle;
            csvFilePrefix = resultsPath + "\\";
            recVideoFilePath = "";
            recAudioFilePath = "";
            screenVideoFilePath = "";
            errMessage = "";
            warnMessage = "";
            taskName = outputName;
            imageStartIndex = startIndex;
            activeImageIndex = startIndex;
            heatMasks = new List<Bitmap>();
            images = new List<Image>();
            imageNames = new List<string>();
            writeEyegazeToCsv = false;

            isNewStimuli = true;

            stimuliInfo = new List<InfoMediaDialog.StimuliInfo>();
            stimuliStartTime = DateTime.Now;

            recScreenStarted = false;
            lastRecScreenTime = DateTime.MinValue;

            // Prepare group of ids. If groupStimuli = null - creates empty list.
            if ((groupStimuli != null) && (groupStimuli.Length > 0))
            {
                // Copies the array into a list so Contains can be checked per screen. The ids are
                // compared with each screen's id attribute.
                groupStimuliIds = groupStimuli.Cast<int>().ToList();
            }
            else
            {
                groupStimuliIds = new List<int>();
            }
        }


        /// <summary>
        /// Writes one desktop frame to the open screen video, first sleeping so that frames are at
        /// least INTERVAL ms apart. If the last frame was 40 ms ago it sleeps round(26.67) = 27 ms;
        /// if it was 80 ms ago it writes at once. Only analyzeOnline calls it, after
        /// createVideoWriterVideo.
        /// </summary>
        private void recScreen()
        {
            double ms = (DateTime.Now - lastRecScreenTimeSync).TotalMilliseconds;
            if (ms < INTERVAL)
            {
                Thread.Sleep((int) Math.Round(INTERVAL - ms));
            }

            // The stamp is taken before the write, so pacing measures from the start of one frame
            // to the start of the next.
            lastRecScreenTimeSync = DateTime.Now;
            OpenCVCamera.writeDesktopFrame();
        }

        /// <summary>
        /// This maps a point in picture-box coordinates to image pixels, assuming the image is
        /// fitted with its aspect kept and centred. heightRatio and widthRatio are the box-to-image
        /// ratios of each axis. The smaller ratio is the fit scale, and the other axis gets a
        /// centred band.
        /// </summary>
        private Point scaleGaze(Point inPoint, int imageW, int imageH, int picBoxW, int picBoxH)
        {
            Point outPoint = Point.Empty;

            double heightRatio = (double) picBoxH / (double) imageH;
            double widthRatio = (double) picBoxW / (double) imageW;

            // Example: a 1920x1080 box and a 1000x1000 image give heightRatio 1.08 and widthRatio
            // 1.92, so height limits the fit. moveRight = (1920 - 1080) / 2 = 420, and the else
            // branch maps box point (960, 540) to ((960 - 420) / 1.08, 540 / 1.08) = (500, 500).
            // Here moveUp comes out negative and is not used.
            int moveUp = (int) ((picBoxH - (imageH * widthRatio)) / 2), moveRight = (int) ((picBoxW - (imageW * heightRatio)) / 2);
            if (widthRatio < heightRatio)
            {
                // When width limits the fit, the image fills the width and is centred vertically,
                // so only Y is shifted by the band moveUp.
                outPoint.X = (int) (inPoint.X / widthRatio);
                outPoint.Y = (int) ((inPoint.Y - moveUp) / widthRatio);
            }
            else
            {
                outPoint.X = (int) ((inPoint.X - moveRight) / heightRatio);
                outPoint.Y = (int) (inPoint.Y / heightRatio);
            }

            return outPoint;
        }

        /// <summary>
        /// Inverse of scaleGaze: maps a rectangle in image pixels into picture-box coordinates with
        /// the same fit-and-centre rule, so it must run after the picture box has its final size
        /// for the screen. With a 1920x1080 box and a 1000x1000 image, rectangle (500, 500, 100,
        /// 100) becomes (500 * 1.08 + 420, 540, 108, 108) = (960, 540, 108, 108).
        /// </summary>
        private Rectangle getScaledRectangle(Image img, PictureBox picBox, int x, int y, int w, int h)
        {
            double heightRatio = (double) picBox.Height / (double) img.Height;
            double widthRatio = (double) picBox.Width / (double) img.Width;

            int moveUp = (int) ((picBox.Height - (img.Height * widthRatio)) / 2), moveRight = (int) ((picBox.Width - (img.Width * heightRatio)) / 2);
            Rectangle resultRect;
            if (widthRatio < heightRatio)
            {
                resultRect = new Rectangle((int) (x * widthRatio), (int) (y * widthRatio) + moveUp, (int) (w * widthRatio), (int) (h * widthRatio));
            }
            else
            {
                resultRect = new Rectangle((int) (x * heightRatio) + moveRight, (int) (y * heightRatio), (int) (w * heightRatio), (int) (h * heightRatio));
            }
            return resultRect;
        }

        /// <summary>
        /// Reads one clickscreen element. It loads the image relative to localPath, returns the
        /// output name, id and timeout, sizes and places the picture box for the scroll mode, and
        /// rebuilds the target rectangles. It resizes pictureBox1, so it must run on the UI thread.
        /// Any failure inside, including a bad number or a missing file, surfaces as an
        /// XmlException with the click-attribute message.
        /// </summary>
        private Image processClickscreenElement(XmlElement clicktaskImageElement, out string output, out int stimuli_id,
                                                out int timeout)
        {
            Image processedImage;
            if (clicktaskImageElement.Name.Trim().CompareTo("clickscreen") == 0)
            {
                try
                {
                    string imageSource = clicktaskImageElement.GetAttribute("src");
                    // The file is read into memory and decoded from a MemoryStream, so the Image
                    // does not hold the file itself open.
                    Image resultImage = Image.FromStream(new MemoryStream(File.ReadAllBytes(localPath + "\\" + imageSource)));

                    output = clicktaskImageElement.GetAttribute("output");
                    stimuli_id = Int32.Parse(clicktaskImageElement.GetAttribute("id"));
                    // The attribute is in seconds, so 5 becomes 5000 ms. Zero or a negative value
                    // means setClickscreen waits until a target is clicked.
                    timeout = (Int32.Parse(clicktaskImageElement.GetAttribute("timeout"))) * 1000;

                    // Takes into account scrollable image attribute
                    if (clicktaskImageElement.HasAttribute("scrollable"))
                    {
                        // Each scroll mode resizes the picture box so the image keeps its aspect
                        // ratio and one or both sides go past the screen. It then resets the
                        // position to the top-left corner and sets maxDelta to the overhang.
                        string scroll = clicktaskImageElement.GetAttribute("scrollable");
                        if (scroll.CompareTo("vertical") == 0)
                        {
                            scrollable = VERTICAL_SCROLL;

                            lock (this)
                            {
                                pictureBox1.Width = screenWidth;
                                // Example: a 1920x1080 screen and a 1000x3000 image give height
                                // round(3000 * 1.92) = 5760, so maxDelta.Y = 5760 - 1080 = 4680.
                                pictureBox1.Height = getScrollHeight(resultImage);
                                pictureBox1.Location = new Point(0, 0);
                                this.newPicBoxLocation = new Point(0, 0);
                                maxDelta = new Point(0, Math.Abs(screenHeight - pictureBox1.Height));
                                delta = new Point(0, maxDelta.Y);
                            }
                        }
                        else if (scroll.CompareTo("horizontal") == 0)
                        {
                            scrollable = HORIZONTAL_SCROLL;

                            lock (this)
                            {
                                pictureBox1.Width = getScrollWidth(resultImage);
                                pictureBox1.Height = screenHeight;
                                pictureBox1.Location = new Point(0, 0);

                                this.newPicBoxLocation = new Point(0, 0);
                                maxDelta = new Point(Math.Abs(screenWidth - pictureBox1.Width), 0);
                                delta = new Point(maxDelta.X, 0);
                            }
                        }
                        else if (scroll.CompareTo("both") == 0)
                        {
                            if (clicktaskImageElement.HasAttribute("scrollable_zoom"))
                            {
                                // Percent passed to getScaledWidth and getScaledHeight. A value of
                                // 100 gives about the screen's area, and larger values give a
                                // smaller box.
                                int scrollPercent = Int32.Parse(clicktaskImageElement.GetAttribute("scrollable_zoom"));

                                scrollable = BOTH_SCROLL;
                                lock (this)
                                {
                                    pictureBox1.Width = getScaledWidth(resultImage, scrollPercent);
                                    pictureBox1.Height = getScaledHeight(resultImage, scrollPercent);
                                    pictureBox1.Location = new Point(0, 0);

                                    this.newPicBoxLocation = new Point(0, 0);
                                    maxDelta = new Point(Math.Abs(screenWidth - pictureBox1.Width), Math.Abs(screenHeight - pictureBox1.Height));
                                    delta = new Point(maxDelta.X, maxDelta.Y);
                                }
                            }
                            else
                            {
                                scrollable = NONE_SCROLL;
                                // The catch below replaces this with the generic click-attribute
                                // XmlException, so this text never reaches errorMessage.
                                throw new Exception("Scrollable zoom missing!");
                            }
                        }
                        else
                        {
                            // Any unknown scrollable value turns scrolling off.
                            scrollable = NONE_SCROLL;
                        }
                    }
                    else
                    {
                        // With no scroll attribute, the box covers exactly the screen at the
                        // origin.
                        scrollable = NONE_SCROLL;
                        lock (this)
                        {
                            pictureBox1.Width = screenWidth;
                            pictureBox1.Height = screenHeight;
                            pictureBox1.Location = new Point(0, 0);
                        }
                    }

                    // In non-shuffle mode, this is the next screen used when the timeout passes
                    // without a target click.
                    if (clicktaskImageElement.HasAttribute("default_target_output"))
                    {
                        lock (this)
                        {
                            currentTargetId = clicktaskImageElement.GetAttribute("default_target_output");
                        }
                    }
                    else
                    {
                        lock (this)
                        {
                            currentTargetId = "";
                        }
                    }
                   
                    lock (this)
                    {
                        // A new dictionary is built per screen, and only child elements named
                        // target count. Two targets that scale to the same rectangle make Add
                        // throw, which ends up as the XmlException below.
                        currentClickableTargetsDictionary = new Dictionary<Rectangle, string>();

                        if (clicktaskImageElement.HasChildNodes)
                        {
                            int x = 0;
                            int y = 0;
                            int w = 0;
                            int h = 0;
                            string target_output = "";
                            for (int nodeIndex = 0; nodeIndex < clicktaskImageElement.ChildNodes.Count; nodeIndex++)
                            {
                                if ((clicktaskImageElement.ChildNodes[nodeIndex].NodeType == XmlNodeType.Element) &&
                                    (clicktaskImageElement.ChildNodes[nodeIndex].Name.CompareTo("target") == 0))
                                {
                                    XmlElement targetNode = clicktaskImageElement.ChildNodes[nodeIndex] as XmlElement;

                                    x = Int32.Parse(targetNode.GetAttribute("targetX"));
                                    y = Int32.Parse(targetNode.GetAttribute("targetY"));
                                    w = Int32.Parse(targetNode.GetAttribute("targetW"));
                                    h = Int32.Parse(targetNode.GetAttribute("targetH"));
                                    if (targetNode.HasAttribute("target_clickscreen_output"))
                                    {
                                        target_output = targetNode.GetAttribute("target_clickscreen_output");
                                    }
                                    else
                                    {
                                        target_output = "";
                                    }
                                    // Rectangles are stored in picture-box coordinates, so
                                    // pictureBox1_MouseClick can test e.Location directly.
                                    currentClickableTargetsDictionary.Add(getScaledRectangle(resultImage, pictureBox1, x, y, w, h), target_output);
                                }
                            }
                        }
                    }
                    processedImage = resultImage;
                }
                catch (Exception)
                {
                    throw new XmlException(Properties.Resources.xmlException_click_attr);
                }
            }
            else
            {
                // Any element other than clickscreen is rejected with its own message.
                throw new XmlException(Properties.Resources.xmlException_click_elem);
            }
            return processedImage;
        }

        /// <summary>
        /// Maps an output name to its index in imageElementList by comparing trimmed output
        /// attributes. It returns the first match, -2 when nothing matches, and -1 for an empty
        /// name. Either negative value ends setClickscreen's loop; -2 is reported as a bad XML
        /// error.
        /// </summary>
        private int getIndexOfClickscreen(string output)
        {
            int index = 0;
            if (output.Length > 0)
            {
                for (; index < imageElementList.Count; index++)
                {
                    XmlElement element = imageElementList[index];
                    if (element.GetAttribute("output").Trim().CompareTo(output) == 0)
                    {
                        return index;
                    }
                }
                return -2;
            }
            return -1;
        }

        /// <summary>
        /// Width of an image scaled to the screen height. A 3000x1000 image on a 1080-high screen
        /// gives round(3000 * 1.08) = 3240.
        /// </summary>
        private int getScrollWidth(Image img)
        {
            double ratio = (double) screenHeight / (double) img.Height;

            return (int) (Math.Round((double) img.Width * ratio));
        }

        /// <summary>
        /// Height of an image scaled to the screen width, the mirror of getScrollWidth.
        /// </summary>
        private int getScrollHeight(Image img)
        {
            double ratio = (double) screenWidth / (double) img.Width;

            return (int) (Math.Round((double) img.Height * ratio));
        }

        /// <summary>
        /// Width of a box with the image's aspect ratio whose area is the screen area divided by
        /// percent/100: sqrt(screenW * screenH / (imgH * ratio) * imgW). With a 1920x1080 screen, a
        /// 2000x1000 image and 200 percent: sqrt(2073600 / 2000 * 2000) = 1440. A percent of 0
        /// returns the image's own width.
        /// </summary>
        private int getScaledWidth(Image img, int percent)
        {
            double ratio = (double) percent / 100.0;
            if (ratio != 0)
                return (int) Math.Round(Math.Sqrt((double) (screenWidth * screenHeight) / ((double) img.Height * ratio) * (double) img.Width));
            else
                return img.Width;
        }

        /// <summary>
        /// Height counterpart of getScaledWidth. With the same example, sqrt(2073600 / 4000 * 1000)
        /// = 720, so the box is 1440x720, half the screen area at 200 percent.
        /// </summary>
        private int getScaledHeight(Image img, int percent)
        {
            double ratio = (double) percent / 100.0;
            if (ratio != 0)
                return (int) Math.Round(Math.Sqrt((double) (screenWidth * screenHeight) / ((double) img.Width * ratio) * (double) img.Height));
            else
                return img.Height;
        }

        /// <summary>
        /// analyzeOnline's finally calls this on the UI thread through synchronizationContext.Send.
        /// </summary>
        private void CloseForm(object state)
        {
            lock (this)
            {
                Close();
            }
        }


        /// <summary>
        /// Screen loop of imagesThread. For each index it has the UI thread build the screen and
        /// skips screens whose id is outside a non-empty group list. Otherwise it shows the image,
        /// creates that screen's empty files, enables CSV writing, wakes the analysis thread and
        /// waits on sleeper. The next index is index + 1 in shuffle mode, or the index of
        /// currentTargetId otherwise. Errors become errorMessage text.
        /// </summary>
        private void setClickscreen(object xmlList)
        {
            List<XmlElement> imgElementList = (List<XmlElement>) xmlList;
            Image img = null;
            int index = imageStartIndex;
            int timeout = 0;
            stimuli_output = "";
            int stimuli_id = -1;
            bool run = true;
            try
            {
                // The loop ends on a negative index from getIndexOfClickscreen, on running past
                // the list, on a lost camera, or when run is turned off after analysis stops.
                while ((index >= 0) && (index < imageElementList.Count) && (webCamReaderSync.CamOk) && (run))
                {
                    // Send blocks this thread until the UI thread has built the screen, so img,
                    // stimuli_output, stimuli_id and timeout are all set when it returns.
                    synchronizationContext.Send(new SendOrPostCallback(o =>
                    {
                        img = processClickscreenElement(imgElementList[index], out stimuli_output, out stimuli_id, out timeout);

                    }), null);

                    // A skipped screen still went through processClickscreenElement, so
                    // currentTargetId holds its default target and the non-shuffle chain continues
                    // from there.
                    if ((groupStimuliIds.Count == 0) || (groupStimuliIds.Contains(stimuli_id)))
                    {
                        synchronizationContext.Send(new SendOrPostCallback(o =>
                        {
                            lock (this)
                            {
                                // These paths are used at the next recorder switch; analyzeOnline
                                // reads them under the same lock when it sees isNewStimuli.
                                recVideoFilePath = csvFilePrefix + stimuli_output + "_out.avi";
                                recAudioFilePath = csvFilePrefix + stimuli_output + "_audio.wav";
                                screenVideoFilePath = csvFilePrefix + stimuli_output + ".avi";
                                // The recorders switch files only once this screen's paths are set.
                                isNewStimuli = true;
                                pictureBox1.Image = img;
                                pictureBox1.Refresh();
                            }
                        }), null);

                        lock (this)
                        {
                            imageWidth = img.Size.Width;
                            imageHeight = img.Size.Height;
                            csvClickFilePath = csvFilePrefix + stimuli_output + "_click.csv";
                            // Each file is created empty, or truncated, here; rows are appended to
                            // it later with File.AppendAllText.
                            File.WriteAllText(csvClickFilePath, "");

                            if (_eyeGaze == 1)
                            {
                                csvFilePath = csvFilePrefix + stimuli_output + ".csv";
                                csvCorrectedFilePath = csvFilePrefix + stimuli_output + "_corrected.csv";

                                File.WriteAllText(csvFilePath, "");
                                File.WriteAllText(csvCorrectedFilePath, "");

                                InfoMediaDialog.StimuliInfo stInfo = new InfoMediaDialog.StimuliInfo();
                                stInfo.csvOutput = csvFilePath;
                                stInfo.width = imageWidth;
                                stInfo.height = imageHeight;
                                StimuliInfo.Add(stInfo);

                                stInfo.csvOutput = csvCorrectedFilePath;
                                StimuliInfo.Add(stInfo);
                            }

                            if (_emotionDetection == 1)
                            {
                                csvEmotionFilePath = csvFilePrefix + stimuli_output + "_emotions.csv";
                                File.WriteAllText(csvEmotionFilePath, "");
                            }
                        }
                        // The start time is set before writing is enabled, so the first row's
                        // elapsed time is measured from this screen.
                        StimuliStartTimeSync = DateTime.Now;
                        writeEyegazeToCsvSync = true;
                        // Wakes analyzeOnline if it is still waiting for the first screen. A Pulse
                        // with no waiter has no effect, so the pulses after the first screen do
                        // nothing.
                        lock (analysisSleeper)
                        {
                            Monitor.Pulse(analysisSleeper);
                        }

                        // Returns on a pulse from a target click or from analyzeOnline ending, or
                        // after timeout ms.
                        if (timeout > 0)
                        {
                            lock (sleeper)
                            {
                                Monitor.Wait(sleeper, timeout);
                            }
                        }
                        else
                        {
                            lock (sleeper)
                            {
                                Monitor.Wait(sleeper);
                            }
                        }

                        // currentTargetId was set by the click handler, or it still holds the
                        // default target after a timeout.
                        lock (this)
                        {
                            if (isShuffle)
                            {
                                index++;
                            }
                            else
                            {
                                index = getIndexOfClickscreen(currentTargetId);
                            }
                        }

                        // Stops CSV writing before the basic-user branch below may delete this
                        // screen's files.
                        writeEyegazeToCsvSync = false;

                        ((InfoMediaDialog) Owner).addStimuliId(stimuli_id);

                        // Basic test delete shuffle stimuli file records
                        if ((stimuli_id > 0) && (((InfoMediaDialog) Owner).TesterType == UniversalTestReader.BASIC_USER) && (((InfoMediaDialog) Owner).BasicUserAttemptCount >= Properties.Settings.Default.basic_user_max_attempt_count))
                        {
                            ((InfoMediaDialog) Owner).UniversalTestRdr.SetDummyStimuli(stimuli_id);

                            // Failures while deleting are swallowed so the screen loop goes on.
                            try
                            {
                                lock (this)
                                {
                                    if (csvFilePath != null) File.Delete(csvFilePath);
                                    if (csvCorrectedFilePath != null) File.Delete(csvCorrectedFilePath);
                                    File.Delete(csvClickFilePath);
                                    if (csvEmotionFilePath != null) File.Delete(csvEmotionFilePath);
                                }
                            }
                            catch { }
                        }

                        // Analysis is still running: record the finished screen and append "/"
                        // plus its output name to the owner's sequence file.
                        if (analysisStartedSync)
                        {
                            images.Add(img);
                            imageNames.Add(stimuli_output);
                            activeImageIndex = index;
                            run = true;
                            lock (this)
                            {
                                File.AppendAllText(((InfoMediaDialog) Owner).SequenceFilePath, "/" + stimuli_output + Environment.NewLine);

                            }
                        }
                        else
                        {
                            // Analysis has stopped: end the loop unless the basic-user attempt
                            // limit has been reached, in which case screens keep going without
                            // analysis.
                            if (((InfoMediaDialog)Owner).BasicUserAttemptCount < Properties.Settings.Default.basic_user_max_attempt_count)
                            {
                                run = false;
                            }
                            else
                            {
                                run = true;
                            }
                        }
                    }
                    else
                    {
                        lock (this)
                        {
                            if (isShuffle)
                            {
                                index++;
                            }
                            else
                            {
                                index = getIndexOfClickscreen(currentTargetId);
                            }
                        }
                    }
                }

                // A lost camera is reported first; -2 means some target named an output that no
                // element has.
                if (!webCamReaderSync.CamOk)
                {
                    errorMessage = errorMessage + Environment.NewLine + Properties.Resources.cameraDisconnectedError;
                }
                else if (index == -2)
                {
                    errorMessage = errorMessage + Environment.NewLine + "Bad XML file! Check <clickscreen> element targets.";
                }
            }
            catch (Exception error)
            {
                // Any exception, including the XmlException from a bad element, is appended to
                // errorMessage.
                errorMessage = errorMessage + Environment.NewLine + error.Message;
            }
            finally
            {
                // Stops analyzeOnline's frame loop, whose finally then stops recording and closes
                // the form.
                analysisStartedSync = false;
            }
        }

        /// <summary>
        /// Frame loop of algoThread. It waits for the first screen, then starts the screen, webcam
        /// and audio recorders on that screen's paths. For each webcam frame it runs TesterAlgo,
        /// maps both gaze points to image pixels, updates the statistics and appends rows while
        /// writing is enabled. On each new screen it moves the recorders to the new paths. Its
        /// finally stops the recorders, wakes setClickscreen and closes the form.
        /// </summary>
        private void analyzeOnline()
        {

            AudioRecorder audRec = new AudioRecorder();



            try
            {
                int result;
                int frameCount = 0;
                int imageCount = 0;

                // Set before the wait, so setClickscreen sees analysis as running from the first
                // screen on.
                analysisStartedSync = true;

                int leftEyeX = -1;
                int leftEyeY = -1;
                int rightEyeX = -1;
                int rightEyeY = -1;

                double image_quality = 0, head_movement = 0, head_size_ratio_temp = 0,
                       neut = 0, happy = 0, angry = 0, disgust = 0,
                       fear = 0, sad = 0, surprise = 0;
                
                string path = "";
                string audioPath = "";
                string screenVideoPath = "";

                IntPtr imagePtr = IntPtr.Zero;
                Point new_gaze = new Point(0, 0);
                Point corrected_gaze;

                lock (analysisSleeper)
                {
                    // Returns when setClickscreen pulses after creating the first screen's files,
                    // or after 100 s at most.
                    Monitor.Wait(analysisSleeper, 100000);
                }

                // Only the first screen's screenVideoFilePath is opened; later screens keep
                // writing into this same screen video.
                if (_recordScreen == 1)
                {
                    lock (this)
                    {
                        screenVideoPath = screenVideoFilePath;
                    }
                    OpenCVCamera.createVideoWriterVideo(screenVideoPath, XVID_CODEC, FRAMERATE, screenWidthForVideo, screenHeightForVideo, videoWidth);
                    // Backdated by one INTERVAL so the first recScreen call writes a frame without
                    // sleeping.
                    lastRecScreenTimeSync = DateTime.Now.AddMilliseconds(-INTERVAL);
                    recScreen();
                }

                if (_recordVideo == 1)
                {
                    lock (this)
                    {
                        path = recVideoFilePath;
                    }

                    webCamReaderSync.startRec(path);
                }

                if (_recordAudio == 1)
                {
                    lock (this)
                    {
                        audioPath = recAudioFilePath;
                    }
                    audRec.startAudioRecording(audioPath);
                }

                while (analysisStartedSync)
                {
                    // Advances the camera reader to its next frame on every pass, whether or not
                    // the frame is analyzed.
                    webCamReaderSync.nextImage();

                    imageCount++;
                    // Frames are analyzed only while the basic-user attempt limit is not reached
                    // and the screen thread is alive. Otherwise the loop sleeps 10 ms and keeps
                    // recording.
                    if ((((InfoMediaDialog) Owner).BasicUserAttemptCount < Properties.Settings.Default.basic_user_max_attempt_count) && (imagesThread.IsAlive))
                    {
                        if ((_eyeGaze == 1) || (_emotionDetection == 1))
                        {
                            imagePtr = webCamReaderSync.CurrentImagePtr;
                            // For scrolled screens the analysis call gets the picture box size and
                            // its current offset as positive numbers, and gaze is mapped with the
                            // box size instead of the screen size.
                            if (scrollable > NONE_SCROLL)
                            {
                                int picBoxWidth = 0;
                                int picBoxHeight = 0;
                                lock (this)
                                {
                                    picBoxWidth = pictureBox1.Width;
                                    picBoxHeight = pictureBox1.Height;
                                }

                                result = TesterAlgo.analyzeImageScrollEmo(imagePtr, _eyeGaze, _emotionDetection, frameCount, ref leftEyeX, ref leftEyeY, ref rightEyeX, ref rightEyeY,
                                    picBoxWidth, picBoxHeight, Math.Abs(newPicBoxXSync), Math.Abs(newPicBoxYSync), log_errors, ref image_quality, ref head_movement, ref head_size_ratio_temp, ref neut, ref happy, ref angry, ref disgust, ref fear, ref sad, ref surprise);
                                // The first pair of eye outputs goes to the plain CSV and the
                                // second pair to the _corrected CSV, both in image pixels.
                                new_gaze = scaleGaze(new Point(leftEyeX, leftEyeY), this.imageWidth, this.imageHeight, picBoxWidth, picBoxHeight);
                                corrected_gaze = scaleGaze(new Point(rightEyeX, rightEyeY), this.imageWidth, this.imageHeight, picBoxWidth, picBoxHeight);

                                image_quality_sum = image_quality_sum + image_quality;
                                image_quality_count++;
                                if (image_quality_min > image_quality) image_quality_min = image_quality; // Minimal value
                                head_movement_sum = head_movement_sum + head_movement;
                                head_movement_count++;
                                if (head_movement_max < head_movement) head_movement_max = head_movement; // Maximum value
                                // Head size is scored as its distance from 1, so a ratio of 0.8 or
                                // 1.2 adds 0.2. A ratio of 0 still counts toward the mean, adding
                                // 1, but is left out of the maximum.
                                head_size_ratio_sum = head_size_ratio_sum + Math.Abs(1.0 - head_size_ratio_temp);
                                head_size_ratio_count++;
                                if ((head_size_ratio_max < Math.Abs(1.0 - head_size_ratio_temp)) && (head_size_ratio_temp != 0)) head_size_ratio_max = Math.Abs(1.0 - head_size_ratio_temp); // Maximum value
                            }
                            else
                            {
                                result = TesterAlgo.analyzeImageEmo(imagePtr, _eyeGaze, _emotionDetection, frameCount, ref leftEyeX, ref leftEyeY, ref rightEyeX, ref rightEyeY, log_errors, ref image_quality, ref head_movement, ref head_size_ratio_temp, ref neut, ref happy, ref angry, ref disgust, ref fear, ref sad, ref surprise);
                                new_gaze = scaleGaze(new Point(leftEyeX, leftEyeY), this.imageWidth, this.imageHeight, this.screenWidth, this.screenHeight);
                                corrected_gaze = scaleGaze(new Point(rightEyeX, rightEyeY), this.imageWidth, this.imageHeight, this.screenWidth, this.screenHeight);

                                image_quality_sum = image_quality_sum + image_quality;
                                image_quality_count++;
                                if (image_quality_min > image_quality) image_quality_min = image_quality; // Minimal value
                                head_movement_sum = head_movement_sum + head_movement;
                                head_movement_count++;
                                if (head_movement_max < head_movement) head_movement_max = head_movement; // Maximum value
                                head_size_ratio_sum = head_size_ratio_sum + Math.Abs(1.0 - head_size_ratio_temp);
                                head_size_ratio_count++;
                                if ((head_size_ratio_max < Math.Abs(1.0 - head_size_ratio_temp)) && (head_size_ratio_temp != 0)) head_size_ratio_max = Math.Abs(1.0 - head_size_ratio_temp); // Maximum value
                            }
                            // 0 means success. Any other value deletes this screen's files and
                            // leaves the loop through TesterAlgoException, which is reported as a
                            // warning.
                            if (result == 0)
                            {
                                if (writeEyegazeToCsvSync)
                                {
                                    lock (this)
                                    {
                                        if (_eyeGaze == 1)
                                        {
                                            // Each row is the milliseconds since the screen
                                            // started, then X and Y, separated by semicolons, for
                                            // example 1234;500;500.
                                            File.AppendAllText(csvFilePath, (int) (DateTime.Now.Subtract(StimuliStartTimeSync)).TotalMilliseconds + ";" + new_gaze.X + ";" + new_gaze.Y + Environment.NewLine);
                                            File.AppendAllText(csvCorrectedFilePath, (int) (DateTime.Now.Subtract(StimuliStartTimeSync)).TotalMilliseconds + ";" + corrected_gaze.X + ";" + corrected_gaze.Y + Environment.NewLine);
                                        }
                                        if (_emotionDetection == 1)
                                        {
                                            // Writes seven emotion values with three decimals
                                            // each, and the row ends with a semicolon. ToString
                                            // uses the thread culture set in the Shown handler, so
                                            // that culture decides the decimal separator.
                                            File.AppendAllText(csvEmotionFilePath, (int) (DateTime.Now.Subtract(StimuliStartTimeSync)).TotalMilliseconds + ";" + neut.ToString("0.000") + ";" + happy.ToString("0.000") + ";" + angry.ToString("0.000") + ";" + disgust.ToString("0.000") + ";" + fear.ToString("0.000") + ";" + sad.ToString("0.000") + ";" + surprise.ToString("0.000") + ";" + Environment.NewLine);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                try
                                {
                                    lock (this)
                                    {
                                        if (csvFilePath != null) File.Delete(csvFilePath);
                                        if (csvCorrectedFilePath != null) File.Delete(csvCorrectedFilePath);
                                        File.Delete(csvClickFilePath);
                                        if (csvEmotionFilePath != null) File.Delete(csvEmotionFilePath);
                                    }
                                }
                                catch { }
                                throw new TesterAlgoException(result);
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }

                    if (_recordVideo == 1)
                    {
                        // On a new screen, closes the current video file, starts a new one at
                        // recVideoFilePath and writes this frame to it.
                        if (isNewStimuli)
                        {
                            webCamReaderSync.stopRec();

                            lock (this)
                            {
                                path = recVideoFilePath;
                            }

                            webCamReaderSync.startRec(path);
                            webCamReaderSync.writeToAvi();

                            // With audio on, the audio block below clears the flag, so both
                            // recorders switch files on the same frame.
                            if (_recordAudio == 0) isNewStimuli = false;
                        }
                        else
                        {
                            webCamReaderSync.writeToAvi();
                        }
                    }

                    if ((_recordAudio == 1) && (isNewStimuli))
                    {
                        audRec.stopAudioRecording();

                        lock (this)
                        {
                            audioPath = recAudioFilePath;
                        }

                        audRec.startAudioRecording(audioPath);
                        isNewStimuli = false;
                    }

                    if (_recordScreen == 1)
                    {
                        // Logs the screen video path with the previous frame's time, before
                        // recScreen writes the next frame.
                        File.AppendAllText(csvFilePrefix + "screenRec.log", screenVideoPath + " : " + lastRecScreenTimeSync.ToString("HH:mm:ss:fff") + Environment.NewLine);
                        recScreen();
                    }
                }
            }
            catch (TesterAlgoException error)
            {
                // A TesterAlgoException becomes a warning and any other exception an error; both
                // end the loop.
                warningMessage = warningMessage + Environment.NewLine + error.Message;
            }
            catch (Exception error)
            {
                errorMessage = errorMessage + Environment.NewLine + error.Message;
            }
            finally
            {
                
                // Errors while stopping the recorders go to errorMessage, so the flag reset, the
                // pulse and the close below still run.
                try
                {
                    if (_recordScreen == 1)
                    {
                        OpenCVCamera.disposeVideoWriterVideo();
                    }
                    if (_recordVideo == 1)
                    {
                        webCamReaderSync.stopRec();
                    }
                    if (_recordAudio == 1)
                    {
                        audRec.stopAudioRecording();
                    }
                }
                catch (Exception error)
                {
                    errorMessage = errorMessage + Environment.NewLine + error.Message;
                }
                analysisStartedSync = false;
                lock (sleeper)
                {
                    // Wakes setClickscreen if it is waiting on a screen. It then sees analysis
                    // stopped and ends, unless the attempt limit was reached.
                    Monitor.Pulse(sleeper);
                }

                Thread.Sleep(10);

                // Send runs CloseForm on the UI thread and waits for it to finish.
                synchronizationContext.Send(new SendOrPostCallback(CloseForm), null);
            }
        }

        /// <summary>
        /// Starts the two worker threads once the form is visible: imagesThread runs setClickscreen
        /// over imageElementList, and about 20 ms later algoThread runs analyzeOnline. Unless the
        /// tester language is "default", both threads get that culture, which affects resource
        /// messages and number formatting.
        /// </summary>
        private void ClickableImageMediaDialog_Shown(object sender, EventArgs e)
        {
            string testerLanguage = ((InfoMediaDialog) Owner).UniversalTestRdr.GetLanguage();

            imagesThread = new Thread(new ParameterizedThreadStart(setClickscreen));
            imagesThread.IsBackground = true;

            if (testerLanguage.CompareTo("default") != 0)
            {
                CultureInfo runningCulture = new CultureInfo(testerLanguage);
                imagesThread.CurrentCulture = runningCulture;
                imagesThread.CurrentUICulture = runningCulture;
            }

            imagesThread.Start(imageElementList);

            // Gives the screen thread a 20 ms head start; analyzeOnline then waits on
            // analysisSleeper for the first screen in any case.
            Thread.Sleep(20);

            algoThread = new Thread(new ThreadStart(analyzeOnline));
            algoThread.IsBackground = true;
            if (testerLanguage.CompareTo("default") != 0)
            {
                CultureInfo runningCulture = new CultureInfo(testerLanguage);
                algoThread.CurrentCulture = runningCulture;
                algoThread.CurrentUICulture = runningCulture;
            }
            algoThread.Start();
        }


        /// <summary>
        /// Scrolls vertically by 50 px per wheel event in VERTICAL and BOTH modes. A negative
        /// Delta, from turning the wheel toward the user, moves the box up to show lower parts of
        /// the image.
        /// </summary>
        private void onMouseScroll(object sender, MouseEventArgs e)
        {
            lock (this)
            {
                int step = 0;
                if (scrollable == VERTICAL_SCROLL || scrollable == BOTH_SCROLL)
                {
                    if (e.Delta != 0)
                    {
                        if (e.Delta < 0)
                        {
                            step = -50;
                        }
                        else
                        {
                            step = 50;
                        }

                        // The guard holds after every clamp, so the location stays in the range
                        // -maxDelta.Y..0.
                        if ((newPicBoxLocation.Y <= 0) && (Math.Abs(newPicBoxLocation.Y) <= maxDelta.Y))
                        {
                            newPicBoxLocation = new Point(newPicBoxLocation.X, newPicBoxLocation.Y + step);
                            if (newPicBoxLocation.Y > 0)
                            {
                                newPicBoxLocation = new Point(newPicBoxLocation.X, 0);
                            }
                            else if (Math.Abs(newPicBoxLocation.Y) > maxDelta.Y)
                            {
                                // Clamps to -maxDelta.Y: the old Y is at most 0, so temp + |temp|
                                // is 0. With maxDelta.Y = 120, Y = -100 and step -50, Y becomes
                                // -150; temp = -100, then -100 + 100 - 120 = -120.
                                int temp = newPicBoxLocation.Y - step;
                                temp = temp + Math.Abs(temp) - maxDelta.Y;

                                newPicBoxLocation = new Point(newPicBoxLocation.X, temp);
                            }
                            pictureBox1.Location = newPicBoxLocation;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scrolls 50 px per key press. Down/S and Up/W move vertically in VERTICAL and BOTH modes;
        /// Right/D and Left/A move horizontally in HORIZONTAL and BOTH modes. Each axis is clamped
        /// to -maxDelta..0 the same way as in onMouseScroll.
        /// </summary>
        private void pictureBox1_KeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            lock (this)
            {
                int step = 0;
                if (scrollable == VERTICAL_SCROLL || scrollable == BOTH_SCROLL)
                {
                    if ((e.KeyCode == Keys.S) || (e.KeyCode == Keys.W) || (e.KeyCode == Keys.Down) || (e.KeyCode == Keys.Up))
                    {
                        // Down and S give a negative step, moving the box up to show lower
                        // content.
                        if ((e.KeyCode == Keys.Down) || (e.KeyCode == Keys.S))
                        {
                            step = -50;
                        }
                        else
                        {
                            step = 50;
                        }

                        if ((newPicBoxLocation.Y <= 0) && (Math.Abs(newPicBoxLocation.Y) <= maxDelta.Y))
                        {
                            newPicBoxLocation = new Point(newPicBoxLocation.X, newPicBoxLocation.Y + step);
                            if (newPicBoxLocation.Y > 0)
                            {
                                newPicBoxLocation = new Point(newPicBoxLocation.X, 0);
                            }
                            else if (Math.Abs(newPicBoxLocation.Y) > maxDelta.Y)
                            {
                                int temp = newPicBoxLocation.Y - step;
                                temp = temp + Math.Abs(temp) - maxDelta.Y;

                                newPicBoxLocation = new Point(newPicBoxLocation.X, temp);
                            }
                            pictureBox1.Location = newPicBoxLocation;
                        }
                    }
                }
                if (scrollable == HORIZONTAL_SCROLL || scrollable == BOTH_SCROLL)
                {
                    if ((e.KeyCode == Keys.A) || (e.KeyCode == Keys.D) || (e.KeyCode == Keys.Left) || (e.KeyCode == Keys.Right))
                    {
                        // Right and D give a negative step, moving the box left to show content
                        // further right.
                        if ((e.KeyCode == Keys.Right) || (e.KeyCode == Keys.D))
                        {
                            step = -50;
                        }
                        else
                        {
                            step = 50;
                        }

                        if ((newPicBoxLocation.X <= 0) && (Math.Abs(newPicBoxLocation.X) <= maxDelta.X))
                        {
                            newPicBoxLocation = new Point(newPicBoxLocation.X + step, newPicBoxLocation.Y);
                            if (newPicBoxLocation.X > 0)
                            {
                                newPicBoxLocation = new Point(0, newPicBoxLocation.Y);
                            }
                            else if (Math.Abs(newPicBoxLocation.X) > maxDelta.X)
                            {
                                // Same clamp as the vertical case, here to -maxDelta.X.
                                int temp = newPicBoxLocation.X - step;
                                temp = temp + Math.Abs(temp) - maxDelta.X;

                                newPicBoxLocation = new Point(temp, newPicBoxLocation.Y);
                            }
                            pictureBox1.Location = newPicBoxLocation;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread through mouseTargetAnimation. It draws three blue rings of
        /// diameter 10, 20 and 30 centred on the click, 100 ms apart, so the UI thread is busy for
        /// about 300 ms.
        /// </summary>
        private void drawMouseTarget(object location)
        {
            lock (this)
            {
                int diameter = 10;
                Graphics g = pictureBox1.CreateGraphics();
                for (int i = 0; i < 3; i++)
                {
                    Point p = (Point) location;
                    int x = p.X - diameter / 2;
                    int y = p.Y - diameter / 2;
                    Pen bluePen = new Pen(Color.Blue, 2);
                    g.DrawEllipse(bluePen, new Rectangle(x, y, diameter, diameter));
                    bluePen.Dispose();
                    diameter += 10;
                    Thread.Sleep(100);
                    // Refresh repaints the picture box over the ring just drawn with
                    // CreateGraphics, so only one ring shows at a time.
                    pictureBox1.Refresh();
                }
                g.Dispose();
            }
        }

        /// <summary>
        /// Runs on its own thread so the click handler returns first. The drawing itself is still
        /// sent to the UI thread.
        /// </summary>
        private void mouseTargetAnimation(object mouseLocation)
        {
            synchronizationContext.Send(new SendOrPostCallback(drawMouseTarget), mouseLocation);
        }

        /// <summary>
        /// Logs every click to the click CSV in image pixels. If the point falls in a target
        /// rectangle, it stores that target's output as the next screen and wakes setClickscreen;
        /// clicks outside every target are only logged.
        /// </summary>
        private void pictureBox1_MouseClick(object sender, MouseEventArgs e)
        {
            Thread taskThread = new Thread(new ParameterizedThreadStart(mouseTargetAnimation));
            taskThread.IsBackground = true;
            taskThread.Start(e.Location);

            lock (this)
            {
                // scaleGaze is reused here to map the click from picture-box to image pixels with
                // the same fit-and-centre rule as the gaze rows.
                Point new_click = scaleGaze(e.Location, this.imageWidth, this.imageHeight, pictureBox1.Width, pictureBox1.Height);

                // The row has the same format as the gaze rows: elapsed ms;X;Y.
                File.AppendAllText(csvClickFilePath, (int) (DateTime.Now.Subtract(StimuliStartTimeSync)).TotalMilliseconds + ";" + new_click.X + ";" + new_click.Y + Environment.NewLine);

                if (currentClickableTargetsDictionary != null)
                {
                    // Copying the keys to an array gives the loop a fixed order; when targets
                    // overlap, the first rectangle in key order that contains the point wins.
                    Rectangle[] clickableAreas = currentClickableTargetsDictionary.Keys.ToArray();

                    foreach (Rectangle rect in clickableAreas)
                    {
                        // sleeper is pulsed while this thread holds lock(this). setClickscreen
                        // waits on sleeper outside any lock(this) block, so this nesting does not
                        // hold it up.
                        if (rect.Contains(e.Location))
                        {
                            currentTargetId = currentClickableTargetsDictionary[rect];
                            lock (sleeper)
                            {
                                Monitor.Pulse(sleeper);
                            }
                            break;
                        }
                    }
                }
            }
        }

        private void pictureBox1_MouseMove(object sender, MouseEventArgs e)
        {
        }


        /// <summary>
        /// Appends one block of summary statistics for a click task to filePath, using the sums and
        /// counts the caller passes. Each mean is sum / count, or 0 when the count is 0; a sum of
        /// 12.5 over 5 frames gives 2.5. Times are written as day.month.year followed by
        /// hours-minutes-seconds with hyphens, and the end time is taken at the moment of the call.
        /// </summary>
        public void logClickTask(string filePath, string clickTaskName, DateTime _start_time, double _image_quality_min, double _image_quality_sum,
                                 int _image_quality_count, double _head_movement_max, double _head_movement_sum, int _head_movement_count,
                                 double _head_size_ratio_max, double _head_size_ratio_sum, int _head_size_ratio_count, string _error)
        {
            double _image_quality_mean;
            if (_image_quality_count > 0)
            {
                _image_quality_mean = _image_quality_sum / _image_quality_count;
            }
            else
            {
                _image_quality_mean = 0;
            }
            double _head_movement_mean;
            if (_head_movement_count > 0)
            {
                _head_movement_mean = _head_movement_sum / _head_movement_count;
            }
            else
            {
                _head_movement_mean = 0;
            }
            double _head_size_ratio_mean;
            if (_head_size_ratio_count > 0)
            {
                _head_size_ratio_mean = _head_size_ratio_sum / _head_size_ratio_count;
            }
            else
            {
                _head_size_ratio_mean = 0;
            }
            File.AppendAllText(filePath, Environment.NewLine + "CLICKTASK: " + clickTaskName + Environment.NewLine + "Start time: " + _start_time.ToString("dd.MM.yyyy HH-mm-ss") + Environment.NewLine + "End time: " + System.DateTime.Now.ToString("dd.MM.yyyy HH-mm-ss") + Environment.NewLine + "Image quality minimum value: " + _image_quality_min + Environment.NewLine + "Image quality mean value: " + _image_quality_mean + Environment.NewLine + "Head movement maximum value: " + _head_movement_max + Environment.NewLine + "Head movement mean value: " + _head_movement_mean + Environment.NewLine + "Head size ratio maximum value: " + _head_size_ratio_max + Environment.NewLine + "Head size ratio mean value: " + _head_size_ratio_mean + Environment.NewLine + "Error: " + _error + Environment.NewLine);
        }
    }
}
