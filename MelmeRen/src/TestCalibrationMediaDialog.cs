/*
 * Shows a borderless, maximized series of calibration target images. On a background thread it
 * measures where webcam-based gaze analysis says the subject is looking while each target is on
 * screen. The Shown handler picks one of three workers: display-only playback, or one of two
 * analysis loops that read WebCamReader frames, call TesterAlgo for each frame, write per-image
 * CSV rows and build one heat map per target. After the last target, the analysis loops compare
 * measured points with targets before and after a homography correction and record the result in
 * public flags, statistics, messages and the panel color. The worker and the UI thread share the
 * canvas bitmap, the CSV path and the message strings; UI work goes through the captured
 * SynchronizationContext, and every worker ends by closing the form.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using System.IO;


using System.Drawing;
using System.Drawing.Imaging;

using Newtonsoft.Json.Linq;


namespace MelmeRen {
    /// <summary>
    /// Construction only stores settings and resets state, and no work starts until the form is
    /// shown. The public statistic fields and error flags hold their final values only after the
    /// worker has sent Close.
    /// </summary>
    public class TestCalibrationMediaDialog : Form {
        /// <summary>
        /// Win32 class style CS_NOCLOSE. It is OR-ed into the window class style in CreateParams,
        /// so the window's Close command is disabled and the dialog is closed from code by the
        /// worker.
        /// </summary>
        private const int CP_NOCLOSE_BUTTON = 0x200;

        /// <summary>
        /// Captured in the constructor and used by the worker to run picture box updates and Close
        /// on the UI thread. Send blocks the worker until the UI thread has run the callback, so
        /// each frame is on screen before the next one is analysed.
        /// </summary>
        private SynchronizationContext synchronizationContext;
        /// <summary>
        /// Canvas size in pixels. It also sizes pictureBox1, so grid cells and gaze coordinates
        /// share this space, and screenHeight scales the pass thresholds.
        /// </summary>
        private int screenWidth, screenHeight;
        /// <summary>
        /// Directory that each element's src attribute is resolved against.
        /// </summary>
        private string localPath;
        /// <summary>
        /// Video file written when recording is on, built as resultsPath\outputName.avi.
        /// </summary>
        private string recPath;
        private string taskName;
        private WebCamReader webCamReader;
        /// <summary>
        /// Reads the reader under the instance lock; every worker access to the camera goes through
        /// this property.
        /// </summary>
        private WebCamReader webCamReaderSync { get { lock (this) { return webCamReader; } } }
        /// <summary>
        /// Passed as the thread start argument. Each element describes one target image, shown in
        /// list order.
        /// </summary>
        private List<XmlElement> imageElementList;
        private bool analysisStarted;
       
        /// <summary>
        /// Number of grid columns (X) and rows (Y) the canvas is divided into by
        /// calculateCalibrationPoint.
        /// </summary>
        private Point calibGridDimension;
        /// <summary>
        /// Both start at -1 and keep their last value when an element has no calibPointX/Y
        /// attributes.
        /// </summary>
        private int calibPointX, calibPointY;        // calibration point in screen coordinates
        /// <summary>
        /// Appended once for each element that carries coordinates. The final pass pairs index i of
        /// these lists with heat mask i.
        /// </summary>
        private List<int> v_calibPointX, v_calibPointY;     //  calibration point history in screen coordinates

        /// <summary>
        /// Set by the analysis workers and not reset during a run. Regular means a raw heat-map
        /// point was too far from its target; Corrected means a homography-corrected point was too
        /// far or came back as (0, 0).
        /// </summary>
        public bool errorRegularPoint, errorCorrectedPoint;

        /// <summary>
        /// Runs one of the three workers. It is created and started from the Shown handler, with
        /// imageElementList as its argument.
        /// </summary>
        private Thread imagesAlgoThread;
        /// <summary>
        /// True when eye gaze or emotion detection is on; otherwise it equals recordVideo. The
        /// workers' finally block uses it to choose between clearing analysisStarted and calling
        /// stopRec.
        /// </summary>
        private bool isOnlineAnalysis;
        private bool analysisStartedSync { get { lock (this) { return analysisStarted; } } set { lock (this) { analysisStarted = value; } } }
        private string errMessage;
        /// <summary>
        /// Get and set each take the instance lock. The worker appends with +=, which is a separate
        /// locked read and a separate locked write, and every appended message starts with
        /// Environment.NewLine.
        /// </summary>
        public string errorMessage { get { lock (this) { return errMessage; } } set { lock (this) { errMessage = value; } } }
        private string warnMessage;
        public string warningMessage { get { lock (this) { return warnMessage; } } set { lock (this) { warnMessage = value; } } }

        /// <summary>
        /// One heat-map bitmap per completed target, in display order. The getter hands out the
        /// list itself.
        /// </summary>
        private List<Bitmap> heatMasks;
        public List<Bitmap> HeatMasks { get { return heatMasks; } }
        /// <summary>
        /// Copy of the canvas for each completed target. Gaze dots are cleared right after they are
        /// shown, so the copies hold the target drawing.
        /// </summary>
        private List<Image> images;
        public List<Image> Images { get { return images; } }
      

        private object sleeper;

        /// <summary>
        /// 1 in debug mode, otherwise 0; passed on to every TesterAlgo analysis call.
        /// </summary>
        private int log_errors;
        /// <summary>
        /// Compared with UniversalTestReader.LIVE_USER to decide whether bad-calibration warnings
        /// are reported.
        /// </summary>
        private int testerType;
        /// <summary>
        /// Green until an error path of an analysis worker sets it to Red; playImages does not
        /// change it.
        /// </summary>
        private System.Drawing.Color calibTestPanelColor;
        public System.Drawing.Color CalibTestPanelColor { get { return calibTestPanelColor; } }

        // log test calibration
        public DateTime start_time;
        public double image_quality_start;
        /// <summary>
        /// Running statistics over every analysed frame. They are updated before the frame's status
        /// check, so a frame that then aborts the run still counts. The minimum starts at 1000 so
        /// the first lower reading replaces it, and logTestCalibration turns each sum and count
        /// into a mean.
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
        /// <summary>
        /// Largest target-to-measured distance in pixels over all targets, before and after
        /// homography correction.
        /// </summary>
        public double calib_max_dist_non_corrected;
        public double calib_max_dist_corrected;
        /// <summary>
        /// Set only in the final pass, each from its own check. Both stay false if the run ends
        /// with an exception before that pass.
        /// </summary>
        public bool calib_success_non_corrected;
        public bool calib_success_corrected;

        //subject's settings
        public int _recordVideo, _recordAudio, _eyeGaze, _emotionDetection;



        //variabla for CSV output
        private DateTime stimuliStartTime;
        /// <summary>
        /// Start time of the current target; CSV timestamps are measured from it.
        /// </summary>
        public DateTime StimuliStartTimeSync { get { lock (this) { return stimuliStartTime; } } set { lock (this) { stimuliStartTime = value; } } }
        /// <summary>
        /// resultsPath plus a backslash. Each target's CSV is this prefix plus img_N.csv, where N
        /// is the zero-based image index.
        /// </summary>
        private string csvFilePrefix;
        /// <summary>
        /// Path of the current target's CSV. It is reassigned for each image and written under the
        /// instance lock.
        /// </summary>
        private string csvFilePath;

        /// <summary>
        /// Triangulated points stored for the current target only; used by the triangulation
        /// worker.
        /// </summary>
        private List<Point> gazePoints;

        /// <summary>
        /// Adds the no-close class style to the parameters WinForms uses when it creates the window
        /// handle.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                CreateParams baseParams = base.CreateParams;
                baseParams.ClassStyle |= CP_NOCLOSE_BUTTON;
                return baseParams;
            }
        }

        /// <summary>
        /// Must run on the UI thread, because the SynchronizationContext captured here is the one
        /// later used for every Send.
        /// </summary>
        public TestCalibrationMediaDialog(List<XmlElement> imageElements, string path, string resultsPath, string outputName, Point gridDimension, WebCamReader camReader, int userType, bool recordVideo, bool recordAudio, bool eyeGaze, bool emotionDetection,  int _screenWidth, int _screenHeight) {
            InitializeComponent();

            TesterAlgo.CleanupEndTest();

            sleeper = new Object();

            // On a thread without a synchronization context this is null, which is why
            // construction has to happen on the UI thread.
            synchronizationContext = SynchronizationContext.Current;

            screenWidth = _screenWidth;
            screenHeight = _screenHeight;
            // Replaces the designer size so the canvas matches the given screen size and
            // calibration coordinates map one-to-one onto it.
            pictureBox1.Width = screenWidth;
            pictureBox1.Height = screenHeight;
            pictureBox1.Location = new Point(0, 0);


            localPath = path;
            imageElementList = imageElements;
            webCamReader = camReader;
            taskName = outputName;

            // Each target's CSV is written directly into resultsPath.
            csvFilePrefix = resultsPath + "\\";



            calibGridDimension = gridDimension;

            // -1 marks "no target yet". An element without calibPointX/Y draws around the last
            // target, or around (-1, -1) if it comes first.
            calibPointX = -1;
            calibPointY = -1;

            
            // Either analysis option turns online analysis on; with both off it follows
            // recordVideo. For example, eyeGaze false, emotionDetection false and recordVideo true
            // gives true.
            if (eyeGaze || emotionDetection)
            {
                isOnlineAnalysis = true;
            }
            else
            {
                isOnlineAnalysis = recordVideo;
            }

            recPath = resultsPath + "\\" + outputName + ".avi";

            // Options are kept as 0/1 ints, and the workers test _recordVideo == 1 to start, write
            // and stop the recording.
            _recordVideo = 0;
            _recordAudio = 0;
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

            if (eyeGaze)
            {
                _eyeGaze = 1;
            }

            if (emotionDetection)
            {
                _emotionDetection = 1;
            }

            errMessage = "";
            warnMessage = "";
            heatMasks = new List<Bitmap>();
            images = new List<Image>();
            v_calibPointX = new List<int>();
            v_calibPointY = new List<int>();
            errorRegularPoint = false;
            errorCorrectedPoint = false;
            log_errors = (Properties.Settings.Default.debug_mode ? 1 : 0);
            testerType = userType;
            calibTestPanelColor = System.Drawing.Color.Green;
            // log test calibration
            start_time = DateTime.Now;
            image_quality_start = 0;
            image_quality_min = 1000;
            image_quality_sum = 0;
            image_quality_count = 0;
            head_movement_max = 0;
            head_movement_sum = 0;
            head_movement_count = 0;
            head_size_ratio_max = 0;
            head_size_ratio_sum = 0;
            head_size_ratio_count = 0;
            calib_max_dist_non_corrected = 0;
            calib_max_dist_corrected = 0;
            calib_success_non_corrected = false;
            calib_success_corrected = false;
            
            gazePoints = new List<Point>();
        }

        #region THREAD_CALLBACKS
        /// <summary>
        /// Callback for synchronizationContext.Send from playImages. It runs on the UI thread and
        /// takes the instance lock while closing.
        /// </summary>
        private void CloseForm(object state) {
            lock (this) {
                Close();
            }
        }

        /// <summary>
        /// Shows the canvas bitmap, which is the same object every time the worker calls. Refresh
        /// forces an immediate repaint of what the worker has just drawn.
        /// </summary>
        private void SetImage(object calibImg) {
            lock (this) {
                pictureBox1.Image = (Bitmap)calibImg;
                pictureBox1.Refresh();
            }
        }
        #endregion
        /// <summary>
        /// Display-only worker, used once the basic-user attempt limit is reached. It draws each
        /// target centered on its calibration point, shows it and sleeps for the element's timeout,
        /// without reading or analysing webcam frames. Any exception is appended to errorMessage.
        /// </summary>
        private void playImages(object xmlList) {

            // A single canvas is reused for all images, and each pass clears it to white first.
            Bitmap calibImg = new Bitmap(screenWidth, screenHeight);
            Graphics g = Graphics.FromImage(calibImg);

            List<XmlElement> xmlElemList = (List<XmlElement>)xmlList;

            Image calibTestImg = null;
            int timeout = 0;
            
            try {
                // CamOk is checked before each image, so a lost camera ends playback once the
                // current sleep is over.
                for (int imgCounter = 0; webCamReaderSync.CamOk && imgCounter < xmlElemList.Count; imgCounter++) {

                    g.FillRectangle(Brushes.White, new Rectangle(0, 0, screenWidth, screenHeight));
                    calibTestImg = processWatchscreenElement(xmlElemList[imgCounter], out timeout);

                    // The top-left corner is offset by half the image size so the image center
                    // lands on the calibration point. For example, a 64x64 image at (960, 540) is
                    // drawn at (928, 508).
                    g.DrawImage(calibTestImg, calibPointX - calibTestImg.Width / 2, calibPointY - calibTestImg.Height / 2);

                    
                    // Send blocks until the UI thread has shown the image, so the sleep starts
                    // only once the image is on screen.
                    synchronizationContext.Send(new SendOrPostCallback(SetImage), calibImg);

                    // timeout is in milliseconds, converted from seconds by
                    // processWatchscreenElement.
                    Thread.Sleep(timeout);
                }
            }
            catch (Exception ex) {
                errorMessage += Environment.NewLine + ex.Message;
            }
            finally {
                g.Dispose();
                // Runs after g.Dispose whether the loop completed or threw, so the dialog closes
                // in every case.
                synchronizationContext.Send(new SendOrPostCallback(CloseForm), null);
            }
        }
        /// <summary>
        /// Analysis worker for the standard mode. For each target it reads webcam frames for the
        /// element's timeout, gets a gaze point from TesterAlgo.analyzeImageEmo, writes it to the
        /// target's CSV and can draw it. When the target's time is up, the heat map result becomes
        /// a measured point paired with the target. After the last target, findHomography runs and
        /// each corrected point is checked. Failures are thrown and caught below to set the color
        /// and messages; recording stops and the form closes in finally.
        /// </summary>
        private void playAndAnalyzeImages(object xmlList) 
        {


            Bitmap calibImg = new Bitmap(screenWidth, screenHeight);
            Graphics g = Graphics.FromImage(calibImg);
            
            List<XmlElement> xmlElemList = (List<XmlElement>)xmlList;

            Image calibTestImg = null;
            int timeout = 0;

            int frameCount = 0;
            int status = 0;

            // Filled by returnCorrectedHomographyPoints; (0, 0) is read as "no corrected point".
            int correctedX = -1, correctedY = -1;
            int w = -1, z = -1;
            // recX/recY hold the gaze point from analyzeImageEmo in screen coordinates. eX/eY hold
            // the trilaterated debug estimate.
            int recX = -1, recY = -1;
            int eX = 0, eY = 0;

            double image_quality = 0.0, head_movement = 0.0, head_size_ratio = 0.0;
            // Emotion outputs required by analyzeImageEmo's parameter list; this method does not
            // read them afterwards.
            double happinessness = 0.0, surpriseness = 0.0, angryness = 0.0, neutralness = 0.0;
            double sadness = 0.0, fearness = 0.0, disgustness = 0.0;

            IntPtr imagePtr = IntPtr.Zero;

            // Heat-map point of the previous target, passed by ref to getHeatMap as the incoming
            // value of heatX/heatY.
            Point prevPoint = new Point(0, 0);

            // Read once so that a settings change during the run does not affect it.
            bool debugTCwithTriangulation = Properties.Settings.Default.debugTCwithTriangulation;
            bool drawGaze = Properties.Settings.Default.draw_gaze;
            try
            {
                if (_recordVideo == 1)
                {
                    // Recording starts before the first frame. Frames are appended with writeToAvi
                    // after each analysed frame, and recording is stopped in finally.
                    webCamReaderSync.startRec(recPath);
                }

                // Blank 24-bit bitmap whose bytes become the buffer for every getHeatMap call.
                // Nothing draws on it, so each target starts from the same bytes.
                Bitmap bitmap = new Bitmap(screenWidth, screenHeight, PixelFormat.Format24bppRgb);
                byte[] buffer = new byte[0];
                // Debug logging appends to TestCalibration_Success.log in the owner's results
                // path. Owner must be an InfoMediaDialog, or the cast throws and the run ends as
                // an error.
                if (Properties.Settings.Default.debug_mode)
                {
                    using (StreamWriter sw = new StreamWriter(((InfoMediaDialog) Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                    {
                        sw.WriteLine("********************************************");
                        sw.WriteLine("New test calibration:");
                        sw.WriteLine("-----------------------------");
                    }
                }
                for (int imgCounter = 0; imgCounter < xmlElemList.Count; imgCounter++)
                {
                    g.FillRectangle(Brushes.White, new Rectangle(0, 0, screenWidth, screenHeight));
                    
                    calibTestImg = processWatchscreenElement(xmlElemList[imgCounter], out timeout);

                    g.DrawImage(calibTestImg, calibPointX - calibTestImg.Width / 2, calibPointY - calibTestImg.Height / 2);
             
                    double timeoutNew = timeout;
                    lock (this)
                    {
                        // Taken under the lock because csvFilePath is a shared field. The file is
                        // created empty, or truncated if it already exists.
                        csvFilePath = csvFilePrefix + "img_" + imgCounter.ToString() + ".csv";

                        File.WriteAllText(csvFilePath, "");
                    }
                    // Two clocks read back to back: the first bounds the frame loop, the second is
                    // the base for the CSV timestamps.
                    DateTime testCalibrationStartTime = DateTime.Now;
                    StimuliStartTimeSync = DateTime.Now;

                    // Time is checked only between frames, so the last frame of a target can run
                    // past the timeout by the duration of one frame.
                    while (webCamReaderSync.CamOk && DateTime.Now.Subtract(testCalibrationStartTime).TotalMilliseconds < timeoutNew)
                    {
                        webCamReaderSync.nextImage();

                        frameCount++;
                        // A zero pointer means no frame. That branch decrements frameCount and
                        // throws, which ends the whole run.
                        imagePtr = webCamReaderSync.CurrentImagePtr;
                        // analyzeImageEmo fills recX/recY and the quality values by ref, and its
                        // status decides below whether the frame is logged or the run aborts.
                        if (imagePtr != IntPtr.Zero)
                        {
                            //- - - -obtaining feedback from the algorithm- - - -
                        
                                 status = TesterAlgo.analyzeImageEmo(imagePtr, 1, 0, 1, ref recX, ref recY, ref w, ref z, log_errors, ref image_quality, ref head_movement, ref head_size_ratio, ref happinessness, ref surpriseness, ref angryness, ref neutralness, ref sadness, ref fearness, ref disgustness);

                            // Debug option that also estimates gaze by trilateration from three
                            // distances. The probe points form an equilateral triangle of side d =
                            // triangulationBaseDist centered on the target: (cx−d/2, cy−d/3.464),
                            // (cx+d/2, cy−d/3.464) and (cx, cy+d/1.732), where 3.464 ≈ 2·√3 and
                            // 1.732 ≈ √3. These calls overwrite status and the quality values from
                            // analyzeImageEmo.
                            if (debugTCwithTriangulation == true)
                            {
                                // Read for every frame that takes this branch; it is the side
                                // length d in pixels.
                                int calibDistance = Properties.Settings.Default.triangulationBaseDist;
                                double dist1 = 0, dist2 = 0, dist3 = 0;
                                status = TesterAlgo.testCalibration(imagePtr, Convert.ToInt32(calibPointX - calibDistance / 2.0), Convert.ToInt32(calibPointY - calibDistance / 3.464), log_errors, ref image_quality, ref head_movement, ref head_size_ratio, ref dist1);
                                status = TesterAlgo.testCalibration(imagePtr, Convert.ToInt32(calibPointX + calibDistance / 2.0), Convert.ToInt32(calibPointY - calibDistance / 3.464), log_errors, ref image_quality, ref head_movement, ref head_size_ratio, ref dist2);
                                status = TesterAlgo.testCalibration(imagePtr, Convert.ToInt32(calibPointX), Convert.ToInt32(calibPointY + calibDistance / 1.732), log_errors, ref image_quality, ref head_movement, ref head_size_ratio, ref dist3);
                                eX = 0; eY = 0;

                                try
                                {
                                    // Works in a local frame with vertex 1 at the origin and
                                    // vertex 2 at (d, 0): x = (d1² − d2² + d²) / (2d). Example
                                    // with d = 200 and gaze on the centroid: d1 = d2 = d3 ≈
                                    // 115.47, so x = 40000 / 400 = 100 and y = √(13333 − 10000) ≈
                                    // 58.
                                    eX = Convert.ToInt32((dist1 * dist1 - dist2 * dist2 + calibDistance * calibDistance) / (2 * calibDistance));
                                    // If d1 < |x| the root is NaN and Convert.ToInt32 throws. The
                                    // empty catch below drops that error and the frame carries on.
                                    int y_sol_1 = Convert.ToInt32(Math.Sqrt(dist1 * dist1 - eX * eX));
                                    int y_sol_2 = -y_sol_1;
                                    // Of the two mirror solutions, the one whose squared distance to
                                    // the third vertex (d/2, d·1.732/2) in this frame lies closer to
                                    // dist3 squared is kept.
                                    if (Math.Abs((calibDistance / 2 - eX) * (calibDistance / 2 - eX) + (calibDistance * 1.732 / 2 - y_sol_1) * (calibDistance * 1.732 / 2 - y_sol_1) - dist3 * dist3) < Math.Abs((calibDistance / 2 - eX) * (calibDistance / 2 - eX) + (calibDistance * 1.732 / 2 - y_sol_2) * (calibDistance * 1.732 / 2 - y_sol_2) - dist3 * dist3))
                                    {
                                        // In the example, +58 gives |(173.2 − 58)² − 13333| ≈ 62,
                                        // against about 40120 for −58, so +58 is kept.
                                        eY = y_sol_1;
                                    }
                                    else
                                    {
                                        eY = y_sol_2;
                                    }

                                    // Shifts back to screen space by adding vertex 1's position.
                                    // In the example eX = cx and eY = 58 + (cy − 58) = cy.
                                    eX = eX + Convert.ToInt32(calibPointX - calibDistance / 2.0);
                                    eY = eY + Convert.ToInt32(calibPointY - calibDistance / 3.464);

                                }
                                catch { }
                                
                            }
                         
                            //---------
                            // Collect data for logging
                            image_quality_sum += image_quality;
                            image_quality_count++;
                            if (image_quality_min > image_quality)
                            {
                                image_quality_min = image_quality;
                            }
                            head_movement_sum += head_movement;
                            head_movement_count++;
                            if (head_movement_max < head_movement)
                            {
                                head_movement_max = head_movement;
                            }

                            // Deviation of head_size_ratio from 1.0; for example, 0.8 gives 0.2. The
                            // maximum skips head_size_ratio 0, but the sum does not, so each zero
                            // reading adds 1.0 to the mean.
                            head_size_ratio_sum += Math.Abs(1.0 - head_size_ratio);
                            head_size_ratio_count++;
                            if (head_size_ratio_max < Math.Abs(1.0 - head_size_ratio) && head_size_ratio != 0)
                            {
                                head_size_ratio_max = Math.Abs(1.0 - head_size_ratio);
                            }

                            // Only frames with status 0 are written. Any other status aborts all
                            // remaining targets through TesterAlgoException(status).
                            if (status == 0)
                            {
                                lock (this) { 
                                    // Row format is whole milliseconds since the target
                                    // appeared;x;y, for example 1520;960;540.
                                    System.IO.File.AppendAllText(csvFilePath, ((int)DateTime.Now.Subtract(StimuliStartTimeSync).TotalMilliseconds).ToString() + ";" + recX.ToString() + ";" + recY.ToString() + Environment.NewLine);
                                    if (debugTCwithTriangulation == true)
                                    {
                                        // Written next to the target's CSV as
                                        // img_N_triangulation.csv, with the same row format.
                                        String csvFilePath_triangulation = System.IO.Path.GetDirectoryName(csvFilePath) + "\\" + System.IO.Path.GetFileNameWithoutExtension(csvFilePath) + "_triangulation.csv";
                                        System.IO.File.AppendAllText(csvFilePath_triangulation, ((int)DateTime.Now.Subtract(StimuliStartTimeSync).TotalMilliseconds).ToString() + ";" + eX.ToString() + ";" + eY.ToString() + Environment.NewLine);
                                    }
                                }

                                // Each dot is a 30-pixel circle with alpha 50, centered on the
                                // gaze point. The trilaterated estimate is drawn in red.
                                if (drawGaze == true)
                                {
                                    System.Drawing.Color semiTransBlue = System.Drawing.Color.FromArgb(50, System.Drawing.Color.Blue);
                                    System.Drawing.Brush semiTransBlueBrush = new System.Drawing.SolidBrush(semiTransBlue);
                                    g.FillEllipse(semiTransBlueBrush, recX - 15, recY - 15, 30, 30);
                                    semiTransBlueBrush.Dispose();

                                    if (debugTCwithTriangulation == true)
                                    {
                                        System.Drawing.Color semiTransRed = System.Drawing.Color.FromArgb(50, System.Drawing.Color.Red);
                                        System.Drawing.Brush semiTransRedBrush = new System.Drawing.SolidBrush(semiTransRed);
                                        g.FillEllipse(semiTransRedBrush, eX - 15, eY - 15, 30, 30);
                                        semiTransRedBrush.Dispose();
                                    }
                                }

                                // Shows the canvas and blocks the worker until the repaint is
                                // done.
                                synchronizationContext.Send(new SendOrPostCallback((state) =>
                                {
                                    pictureBox1.Image = calibImg;
                                    pictureBox1.Refresh();
                                }), null);

                                // The canvas is reset to the bare target after the dot is shown,
                                // so each frame displays only its own dot.
                                if (drawGaze == true)
                                {
                                    g.Clear(Color.White);
                                    g.DrawImage(calibTestImg, calibPointX - calibTestImg.Width / 2, calibPointY - calibTestImg.Height / 2);
                                }
                                

                            }
                            else
                            {
                                throw new TesterAlgoException(status);
                            }
                        }
                        else
                        {
                            frameCount--;
                            throw new Exception(Properties.Resources.webCamException);
                        }
                        // One video frame per analysed frame, written only after the frame has
                        // passed the checks above.
                        if (_recordVideo == 1) {
                            webCamReaderSync.writeToAvi();
                        }


                    }
                    // A lost camera leaves both loops without a heat map for the current target.
                    // The CamOk check after the loops turns this into the camera-disconnected
                    // error.
                    if (!webCamReaderSync.CamOk)
                        break;

                    images.Add(new Bitmap(calibImg));
                    // Fresh byte copy of the blank bitmap. getHeatMap gets a ref to buffer[54],
                    // and it writes the heat-map point into heatX/heatY.
                    buffer = WebCamReader.BitmapToBytes(bitmap);
                    int heatX = prevPoint.X, heatY = prevPoint.Y;
                    TesterAlgo.getHeatMap(ref buffer[54], ref heatX, ref heatY);
                    prevPoint = new Point(heatX, heatY);

                    // Pairs the measured point with the target. The homography is fitted from all
                    // pairs in the order they were added, and pair i matches heatMasks[i].
                    TesterAlgo.addHomographyPoints(prevPoint.X, prevPoint.Y, calibPointX, calibPointY);

                    // Euclidean distance in pixels. For example, measured (1000, 570) against
                    // target (960, 540) gives √(1600 + 900) = 50.
                    double dist = Math.Sqrt((prevPoint.X - calibPointX) * (prevPoint.X - calibPointX) + (prevPoint.Y - calibPointY) * (prevPoint.Y - calibPointY));
                    if (calib_max_dist_non_corrected < dist)
                    {
                        calib_max_dist_non_corrected = dist;
                    }
                    // The threshold scales with screen height: a setting of 0.1 on a 1080-pixel
                    // screen fails points more than 108 pixels away. Both branches keep the heat
                    // mask and reset the heat map before the next target.
                    if (dist > screenHeight * Properties.Settings.Default.testCalibrationScreenHeightPercentTh)
                    {
                        errorRegularPoint = true;
                        heatMasks.Add(new Bitmap(new MemoryStream(buffer)));
                        TesterAlgo.resetHeatMap();
                        if (Properties.Settings.Default.debug_mode)
                        {
                            using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                            {
                                sw.WriteLine("-----------------------------");
                                sw.WriteLine(DateTime.Now.ToString());
                                sw.WriteLine("dist: " + dist.ToString());
                                sw.WriteLine("CALIBRATION POINT WASN'T SUCCESSFUL");
                                sw.WriteLine("-----------------------------");
                            }
                        }
                    }
                    else
                    {
                        heatMasks.Add(new Bitmap(new MemoryStream(buffer)));
                        TesterAlgo.resetHeatMap();
                        if (Properties.Settings.Default.debug_mode)
                        {
                            using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                            {
                                sw.WriteLine("-----------------------------");
                                sw.WriteLine(DateTime.Now.ToString());
                                sw.WriteLine("dist: " + dist.ToString());
                                sw.WriteLine("Calibration point was successful");
                                sw.WriteLine("-----------------------------");
                            }
                        }
                    }
                    
                   
                }

                // CamOk still true means every target completed; otherwise the run ends with the
                // camera-disconnected error.
                if (webCamReaderSync.CamOk)
                {
                     // Fits the correction from the pairs collected above and logs the matrix to
                     // the owner's HLog. The loop then fetches one corrected point per heat mask.
                     TesterAlgo.findHomography();

                        TesterAlgo.logHomographyMatrix(((InfoMediaDialog)Owner).HLog, "TestCalibrationMediaDialog " + taskName);

                        for (int i = 0; i < heatMasks.Count; i++)
                        {
                            TesterAlgo.returnCorrectedHomographyPoints(i, ref correctedX, ref correctedY);


                            // A corrected point of (0, 0) is treated as a failed correction and
                            // sets errorCorrectedPoint.
                            if (correctedX != 0 || correctedY != 0)
                            {
                                // Compared with the target stored at the same index in the history
                                // lists. The indexes line up while every element sets
                                // calibPointX/Y.
                                double dist = Math.Sqrt((correctedX - v_calibPointX[i]) * (correctedX - v_calibPointX[i]) + (correctedY - v_calibPointY[i]) * (correctedY - v_calibPointY[i]));
                                if (calib_max_dist_corrected < dist)
                                {
                                    calib_max_dist_corrected = dist;
                                }
                                // Uses its own setting, so corrected and raw points can have
                                // different tolerances.
                                if (dist > screenHeight * Properties.Settings.Default.testCalibrationCorrectedPointsScreenHeightPercentTh)
                                {
                                    errorCorrectedPoint = true;
                                    if (Properties.Settings.Default.debug_mode)
                                    {
                                        using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                                        {
                                            sw.WriteLine("-----------------------------");
                                            sw.WriteLine(DateTime.Now.ToString());
                                            sw.WriteLine("dist: " + dist.ToString());
                                            sw.WriteLine("CALIBRATION CORRECTED POINT WASN'T SUCCESSFUL");
                                            sw.WriteLine("-----------------------------");
                                        }
                                    }
                            }
                                else
                                {
                                    if (Properties.Settings.Default.debug_mode)
                                    {
                                        using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                                        {
                                            sw.WriteLine("-----------------------------");
                                            sw.WriteLine(DateTime.Now.ToString());
                                            sw.WriteLine("dist: " + dist.ToString());
                                            sw.WriteLine("Calibration corrected point was successful");
                                            sw.WriteLine("-----------------------------");
                                        }
                                    }
                               }
                        }
                            else
                            {
                                errorCorrectedPoint = true;
                                if (Properties.Settings.Default.debug_mode)
                                {
                                    using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                                    {
                                        sw.WriteLine("-----------------------------");
                                        sw.WriteLine(DateTime.Now.ToString());
                                        sw.WriteLine("CALIBRATION CORRECTED POINT WASN'T SUCCESSFUL, PROBLEM WITH HOMOGRAPHY");
                                        sw.WriteLine("-----------------------------");
                                    }
                                }
                            }
                        }


                        // The run counts as failed only when both the raw and the corrected checks
                        // failed; then code 17 is thrown and ends up in warningMessage. Otherwise
                        // each success flag records its own check.
                        if (errorCorrectedPoint == true && errorRegularPoint == true)
                        {

                        if (Properties.Settings.Default.debug_mode)
                        {
                            using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                            {
                                sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                sw.WriteLine(DateTime.Now.ToString());
                                sw.WriteLine("CALIBRATION WASN'T SUCCESSFUL");
                                sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                            }
                        }
                        throw new TesterAlgoException(17);
                        }
                        else
                        {
                            if (!errorCorrectedPoint)
                            {
                                calib_success_corrected = true;
                             }
                            if (!errorRegularPoint)
                            {
                                calib_success_non_corrected = true;
                            }

                            if (Properties.Settings.Default.debug_mode)
                            {
                                using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                                {
                                    sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                    sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                    sw.WriteLine(DateTime.Now.ToString());
                                    sw.WriteLine("calibration was successful");
                                    sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                    sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                }
                            }
                        }

                }
                else
                {
                    // Reached when the loops ended because CamOk turned false; no homography is
                    // computed.
                    calibTestPanelColor = System.Drawing.Color.Red;
                    errorMessage += Environment.NewLine + Properties.Resources.cameraDisconnectedError;
                }
            }
            catch (TesterAlgoException ex)
            {
                // Algorithm failures, including code 17, are added to warningMessage. The
                // exception is bad-calibration warnings for live users, which are dropped. The
                // panel turns red either way.
                calibTestPanelColor = System.Drawing.Color.Red;
                if (testerType != UniversalTestReader.LIVE_USER || !ex.isBadCalibrationWarning())
                {
                    warningMessage += Environment.NewLine + ex.Message;
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a missing frame, a file error or a bad XML element,
                // goes to errorMessage.
                calibTestPanelColor = System.Drawing.Color.Red;
                errorMessage += Environment.NewLine + ex.Message;
            }
            finally
            {
                g.Dispose();
                // With online analysis this only clears the started flag. Otherwise stopRec is
                // called here, and it is called again below when recording was on.
                if (isOnlineAnalysis)
                {
                    analysisStartedSync = false;
                }
                else
                {
                    webCamReaderSync.stopRec();
                }

                // A stopRec failure is added to errorMessage so the Close below still runs.
                try
                {
                    if (_recordVideo == 1)
                    {
                        webCamReaderSync.stopRec();
                    }

                }
                catch (Exception ex)
                {
                    errorMessage += Environment.NewLine + ex.Message;
                }
                
                // Closes on the UI thread once the steps above are done, whatever the outcome of
                // the run.
                synchronizationContext.Send(new SendOrPostCallback((state) =>
                {
                    Close();
                }), null);
            }

        }

        /// <summary>
        /// Analysis worker used when useTCwithTriangulation is set. For each frame, three
        /// testCalibration distances around the target give a trilaterated gaze point, used in
        /// place of analyzeImageEmo. Points are stored only after each target's ignore period and
        /// are fed to the heat map when the target's time is up. The heat map, homography,
        /// thresholds and cleanup follow playAndAnalyzeImages, with their own threshold settings
        /// and a stricter final verdict.
        /// </summary>
        private void playAndAnalyzeImagesTriangulation(object xmlList)
        {

            Bitmap calibImg = new Bitmap(screenWidth, screenHeight);
            Graphics g = Graphics.FromImage(calibImg);

            List<XmlElement> xmlElemList = (List<XmlElement>)xmlList;

            Image calibTestImg = null;
            int timeout = 0;

            int frameCount = 0;
            int status = 0;

            int correctedX = -1, correctedY = -1;
            int recX = 0, recY = 0;
            double dist1 = 0, dist2 = 0, dist3 = 0;
            double image_quality = 0.0, head_movement = 0.0, head_size_ratio = 0.0;
            IntPtr imagePtr = IntPtr.Zero;
            Point prevPoint = new Point(0, 0);

            // Side d, in pixels, of the triangle of probe points around the target.
            int calibDistance = 0;
            // Settle time per target, in milliseconds.
            double ignoreCalibTime = 0;
            bool storeTriangulationData = false;

            calibDistance = Properties.Settings.Default.triangulationBaseDist;

            try
            {
                if (_recordVideo == 1)
                {
                    webCamReaderSync.startRec(recPath);
                }

                Bitmap bitmap = new Bitmap(screenWidth, screenHeight, PixelFormat.Format24bppRgb);
                byte[] buffer = new byte[0];
                if (Properties.Settings.Default.debug_mode)
                {
                    using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                    {
                        sw.WriteLine("********************************************");
                        sw.WriteLine("New test calibration:");
                        sw.WriteLine("-----------------------------");
                    }
                }

                // The setting is in seconds. For example, 0.5 gives 500 ms, so frames in the first
                // half second of each target are analysed but not stored.
                ignoreCalibTime = Properties.Settings.Default.testCalibrationIgnorePeriod * 1000;

                for (int imgCounter = 0; imgCounter < xmlElemList.Count; imgCounter++)
                {
                    g.FillRectangle(Brushes.White, new Rectangle(0, 0, screenWidth, screenHeight));

                    calibTestImg = processWatchscreenElement(xmlElemList[imgCounter], out timeout);

                    g.DrawImage(calibTestImg, calibPointX - calibTestImg.Width / 2, calibPointY - calibTestImg.Height / 2);

                    double timeoutNew = timeout;
                    lock (this)
                    {
                        csvFilePath = csvFilePrefix + "img_" + imgCounter.ToString() + ".csv";

                        File.WriteAllText(csvFilePath, "");
                    }
                    // gazePoints holds only the current target's stored points. They are fed to
                    // the heat map once its time is up.
                    if (gazePoints.Count > 0)
                    {
                        gazePoints.Clear();
                    }
                    DateTime testCalibrationStartTime = DateTime.Now;
                    // set new start timer
                    StimuliStartTimeSync = DateTime.Now;

                    while (webCamReaderSync.CamOk && DateTime.Now.Subtract(testCalibrationStartTime).TotalMilliseconds < timeoutNew)
                    {
                        webCamReaderSync.nextImage();

                        frameCount++;
                        imagePtr = webCamReaderSync.CurrentImagePtr;
                        if (imagePtr != IntPtr.Zero)
                        {
                            //- - - -obtaining feedback from the algorithm- - - -
                                //------------- Triangulation TEST ------
                                
                            
                                status = TesterAlgo.testCalibration(imagePtr, Convert.ToInt32(calibPointX - calibDistance / 2.0), Convert.ToInt32(calibPointY - calibDistance / 3.464), log_errors, ref image_quality, ref head_movement, ref head_size_ratio, ref dist1);
                                // Each call overwrites status, image_quality, head_movement and
                                // head_size_ratio. The status check and the logged statistics therefore
                                // use the third call's values.
                                status = TesterAlgo.testCalibration(imagePtr, Convert.ToInt32(calibPointX + calibDistance / 2.0), Convert.ToInt32(calibPointY - calibDistance / 3.464), log_errors, ref image_quality, ref head_movement, ref head_size_ratio, ref dist2);
                                status = TesterAlgo.testCalibration(imagePtr, Convert.ToInt32(calibPointX), Convert.ToInt32(calibPointY + calibDistance / 1.732), log_errors, ref image_quality, ref head_movement, ref head_size_ratio, ref dist3);
                                // Reset for every frame. When the solve fails,
                                // storeTriangulationData stays false and these values are not
                                // stored.
                                recX = 0; recY = 0;

                                storeTriangulationData = false;
                                try
                                {
                                    // Same trilateration as the debug branch of
                                    // playAndAnalyzeImages: x = (d1² − d2² + d²) / (2d) with
                                    // vertex 1 at the origin and vertex 2 at (d, 0), then y =
                                    // ±√(d1² − x²).
                                    recX = Convert.ToInt32((dist1 * dist1 - dist2 * dist2 + calibDistance * calibDistance) / (2 * calibDistance));
                                    int y_sol_1 = Convert.ToInt32(Math.Sqrt(dist1 * dist1 - recX * recX));
                                    int y_sol_2 = -y_sol_1;
                                    // Keeps the mirror solution whose squared distance to vertex 3
                                    // at (d/2, d·1.732/2) is closer to d3². Here calibDistance / 2
                                    // is integer division, so 201 / 2 gives 100.
                                    if (Math.Abs((calibDistance / 2 - recX) * (calibDistance / 2 - recX) + (calibDistance * 1.732 / 2 - y_sol_1) * (calibDistance * 1.732 / 2 - y_sol_1) - dist3 * dist3) < Math.Abs((calibDistance / 2 - recX) * (calibDistance / 2 - recX) + (calibDistance * 1.732 / 2 - y_sol_2) * (calibDistance * 1.732 / 2 - y_sol_2) - dist3 * dist3))
                                    {
                                        recY = y_sol_1;
                                    }
                                    else
                                    {
                                        recY = y_sol_2;
                                    }

                                    // Back to screen coordinates by adding vertex 1's position.
                                    recX = recX + Convert.ToInt32(calibPointX - calibDistance / 2.0);
                                    recY = recY + Convert.ToInt32(calibPointY - calibDistance / 3.464);

                                    // Measured from the target's start, so nothing from the first
                                    // ignoreCalibTime milliseconds of a target is stored.
                                    if (DateTime.Now.Subtract(testCalibrationStartTime).TotalMilliseconds > ignoreCalibTime)
                                    {
                                        storeTriangulationData = true;
                                    }

                                }
                                catch
                                {
                                    // A negative root or a zero base distance produces NaN or
                                    // infinity, and Convert.ToInt32 throws. Such frames are still
                                    // checked and counted below but are not stored.
                                    storeTriangulationData = false;
                                }
                         
                            //---------
                            // Collect data for logging
                            image_quality_sum += image_quality;
                            image_quality_count++;
                            if (image_quality_min > image_quality)
                            {
                                image_quality_min = image_quality;
                            }
                            head_movement_sum += head_movement;
                            head_movement_count++;
                            if (head_movement_max < head_movement)
                            {
                                head_movement_max = head_movement;
                            }
                            head_size_ratio_sum += Math.Abs(1.0 - head_size_ratio);
                            head_size_ratio_count++;
                            if (head_size_ratio_max < Math.Abs(1.0 - head_size_ratio) && head_size_ratio != 0)
                            {
                                head_size_ratio_max = Math.Abs(1.0 - head_size_ratio);
                            }

                            // A non-zero status from the third call aborts the run, even for a
                            // frame that would not have been stored.
                            if (status == 0)
                            {
                                if(storeTriangulationData == true){
                                    lock (this) {
                                        // Unlike the other worker, the time column is TotalSeconds
                                        // as a fractional number, formatted with the thread
                                        // culture set in the Shown handler, for example
                                        // 1.52;960;540.
                                        File.AppendAllText(csvFilePath, DateTime.Now.Subtract(StimuliStartTimeSync).TotalSeconds + ";" + recX.ToString() + ";" + recY.ToString() + Environment.NewLine);
                                    }

                                    // Kept for this target's heat map. Drawing and the UI update
                                    // below also happen only for stored points.
                                    gazePoints.Add(new Point(recX, recY));

                                    //------------------------
                                    if (Properties.Settings.Default.draw_gaze == true)
                                    {
                                        System.Drawing.Color semiTransBlue = System.Drawing.Color.FromArgb(50, System.Drawing.Color.Blue);
                                        System.Drawing.Brush semiTransBlueBrush = new System.Drawing.SolidBrush(semiTransBlue);
                                       
                                      
                                        g.FillEllipse(semiTransBlueBrush, recX - 15, recY - 15, 30, 30);
                                        semiTransBlueBrush.Dispose();

                                    }

                                   //------------------------
                                synchronizationContext.Send(new SendOrPostCallback((state) =>
                                    {
                                        pictureBox1.Image = calibImg;
                                        pictureBox1.Refresh();
                                    }), null);
                                 //------------------------
                       
                                if (Properties.Settings.Default.draw_gaze == true)
                                    {
                                        g.Clear(Color.White);
                                        g.DrawImage(calibTestImg, calibPointX - calibTestImg.Width / 2, calibPointY - calibTestImg.Height / 2);
                                    }

                                }
                                
                            }
                            else
                            {
                                throw new TesterAlgoException(status);
                            }
                        }
                        else
                        {
                            frameCount--;
                            throw new Exception(Properties.Resources.webCamException);
                        }
                        if (_recordVideo == 1)
                        {
                            webCamReaderSync.writeToAvi();
                        }
                    }
                    if (!webCamReaderSync.CamOk)
                        break;


                    // All stored points of this target go into the heat map at once, after its
                    // display time. With none stored, nothing is added for this target.
                    for (int s = 0; s < gazePoints.Count; s++)
                    {
                        TesterAlgo.addPointToHeatMap(gazePoints[s].X, gazePoints[s].Y);

                    }


                    images.Add(new Bitmap(calibImg));
                    // Same buffer handling as in playAndAnalyzeImages: a fresh copy of the blank
                    // bitmap each time.
                    buffer = WebCamReader.BitmapToBytes(bitmap);
                    int heatX = prevPoint.X, heatY = prevPoint.Y;
                    TesterAlgo.getHeatMap(ref buffer[54], ref heatX, ref heatY);
                    prevPoint = new Point(heatX, heatY);

                    // The measured point and the target are paired at the same index as the heat
                    // mask added below.
                    TesterAlgo.addHomographyPoints(prevPoint.X, prevPoint.Y, calibPointX, calibPointY);

                    double dist = Math.Sqrt((prevPoint.X - calibPointX) * (prevPoint.X - calibPointX) + (prevPoint.Y - calibPointY) * (prevPoint.Y - calibPointY));
                    if (calib_max_dist_non_corrected < dist)
                    {
                        calib_max_dist_non_corrected = dist;
                    }
                    // Uses the triangulation-specific threshold setting, scaled by screen height.
                    if (dist > screenHeight * Properties.Settings.Default.testCalibrationScreenHeightPercentThTriangulation)
                    {
                        errorRegularPoint = true;
                        heatMasks.Add(new Bitmap(new MemoryStream(buffer)));
                        TesterAlgo.resetHeatMap();
                        if (Properties.Settings.Default.debug_mode)
                        {
                            using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                            {
                                sw.WriteLine("-----------------------------");
                                sw.WriteLine(DateTime.Now.ToString());
                                sw.WriteLine("dist: " + dist.ToString());
                                sw.WriteLine("CALIBRATION POINT WASN'T SUCCESSFUL");
                                sw.WriteLine("-----------------------------");
                            }
                        }
                    }
                    else
                    {
                        heatMasks.Add(new Bitmap(new MemoryStream(buffer)));
                        TesterAlgo.resetHeatMap();
                        if (Properties.Settings.Default.debug_mode)
                        {
                            using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                            {
                                sw.WriteLine("-----------------------------");
                                sw.WriteLine(DateTime.Now.ToString());
                                sw.WriteLine("dist: " + dist.ToString());
                                sw.WriteLine("Calibration point was successful");
                                sw.WriteLine("-----------------------------");
                            }
                        }
                    }


                }

                if (webCamReaderSync.CamOk)
                {
                    TesterAlgo.findHomography();

                    TesterAlgo.logHomographyMatrix(((InfoMediaDialog)Owner).HLog, "TestCalibrationMediaDialog " + taskName);

                    for (int i = 0; i < heatMasks.Count; i++)
                    {
                        TesterAlgo.returnCorrectedHomographyPoints(i, ref correctedX, ref correctedY);


                       // A corrected point of (0, 0) again counts as a failed correction.
                       if (correctedX != 0 || correctedY != 0)
                       {
                           double dist = Math.Sqrt((correctedX - v_calibPointX[i]) * (correctedX - v_calibPointX[i]) + (correctedY - v_calibPointY[i]) * (correctedY - v_calibPointY[i]));

                            if (calib_max_dist_corrected < dist)
                            {
                                calib_max_dist_corrected = dist;
                            }

                            // Corrected points use the triangulation-specific corrected threshold.
                            if (dist > screenHeight * Properties.Settings.Default.testCalibrationCorrectedPointsScreenHeightPercentThTriangulation)
                            {
                                errorCorrectedPoint = true;
                                if (Properties.Settings.Default.debug_mode)
                                {
                                    using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                                    {
                                        sw.WriteLine("-----------------------------");
                                        sw.WriteLine(DateTime.Now.ToString());
                                        sw.WriteLine("dist: " + dist.ToString());
                                        sw.WriteLine("CALIBRATION CORRECTED POINT WASN'T SUCCESSFUL");
                                        sw.WriteLine("-----------------------------");
                                    }
                                }
                            }
                            else
                            {
                                if (Properties.Settings.Default.debug_mode)
                                {
                                    using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                                    {
                                        sw.WriteLine("-----------------------------");
                                        sw.WriteLine(DateTime.Now.ToString());
                                        sw.WriteLine("dist: " + dist.ToString());
                                        sw.WriteLine("Calibration corrected point was successful");
                                        sw.WriteLine("-----------------------------");
                                    }
                                }
                            }
                       }
                       else
                       {
                           errorCorrectedPoint = true;
                           if (Properties.Settings.Default.debug_mode)
                            {
                                using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                                {
                                    sw.WriteLine("-----------------------------");
                                    sw.WriteLine(DateTime.Now.ToString());
                                    sw.WriteLine("CALIBRATION CORRECTED POINT WASN'T SUCCESSFUL, PROBLEM WITH HOMOGRAPHY");
                                    sw.WriteLine("-----------------------------");
                                }
                            }
                        }
                    }

                    // The success flags are set before the verdict, so they keep their values even
                    // when the exception below is thrown.
                    if (!errorCorrectedPoint)
                    {
                        calib_success_corrected = true;
                    }
                    if (!errorRegularPoint)
                    {
                        calib_success_non_corrected = true;
                    }
                    // Stricter than the other worker: a failure in either check throws code 17.
                    if (errorCorrectedPoint == true || errorRegularPoint == true)
                     {
                        
                        if (Properties.Settings.Default.debug_mode)
                        {
                            using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                            {
                                sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                sw.WriteLine(DateTime.Now.ToString());
                                sw.WriteLine("CALIBRATION WASN'T SUCCESSFUL");
                                sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                            }
                        }
                        throw new TesterAlgoException(17);
                     }
                        else
                        {
                            if (Properties.Settings.Default.debug_mode)
                            {
                                using (StreamWriter sw = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                                {
                                    sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                    sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                    sw.WriteLine(DateTime.Now.ToString());
                                    sw.WriteLine("calibration was successful");
                                    sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                    sw.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                }
                            }
                        }
                } else
                {
                    calibTestPanelColor = System.Drawing.Color.Red;
                    errorMessage += Environment.NewLine + Properties.Resources.cameraDisconnectedError;
                }
            }
            catch (TesterAlgoException ex)
            {
                calibTestPanelColor = System.Drawing.Color.Red;
                if (testerType != UniversalTestReader.LIVE_USER || !ex.isBadCalibrationWarning())
                {
                    warningMessage += Environment.NewLine + ex.Message;
                }
            }
            catch (Exception ex)
            {
                calibTestPanelColor = System.Drawing.Color.Red;
                errorMessage += Environment.NewLine + ex.Message;
            }
            finally
            {
                // Same cleanup as in playAndAnalyzeImages: stop or flag analysis, stop recording
                // if on, then close on the UI thread.
                g.Dispose();
                if (isOnlineAnalysis)
                {
                    analysisStartedSync = false;
                }
                else
                {
                    webCamReaderSync.stopRec();
                }

                try
                {
                    if (_recordVideo == 1)
                    {
                        webCamReaderSync.stopRec();
                    }

                }
                catch (Exception ex)
                {
                    errorMessage += Environment.NewLine + ex.Message;
                }
                synchronizationContext.Send(new SendOrPostCallback((state) =>
                {
                    Close();
                }), null);
            }

        }


        /// <summary>
        /// Returns the center of grid cell (x, y) in picture-box pixels, using integer cell sizes.
        /// For example, width 1920 and 3 columns give deltaX = 640, so column 1 maps to 640 + 320 =
        /// 960. A zero grid dimension throws DivideByZeroException, and cells beyond the grid give
        /// points off the canvas.
        /// </summary>
        private Point calculateCalibrationPoint(int x, int y)
        {
            int deltaX = pictureBox1.Width / calibGridDimension.X;
            int deltaY = pictureBox1.Height / calibGridDimension.Y;

            return new Point(deltaX * x + deltaX / 2, deltaY * y + deltaY / 2);
        }
      
        /// <summary>
        /// Loads one target element: its image, its display time (seconds in the XML, returned as
        /// milliseconds) and, when present, its grid cell. The grid cell moves calibPointX/Y and
        /// extends the target history. Any failure inside, such as a missing file, a bad number or
        /// a bad image, becomes an XmlException with the attribute message, and a wrong element
        /// name gives the element message.
        /// </summary>
        private Image processWatchscreenElement(XmlElement watchtaskImageElement, out int timeout) {
            string path;
            Image resImg;
            int cellX, cellY;
            // The name must be testcalibrationImage apart from surrounding whitespace, and the
            // comparison is case-sensitive.
            if (watchtaskImageElement.Name.Trim().CompareTo("testcalibrationImage") == 0) {
                try {
                    path = watchtaskImageElement.GetAttribute("src");

                    // src is relative to localPath. The bytes are read fully into memory, so the
                    // Image does not keep the file open.
                    resImg = Image.FromStream(new MemoryStream(System.IO.File.ReadAllBytes(localPath + "\\" + path)));

                    // For example, timeout="3" gives 3000 ms. A missing attribute makes
                    // Int32.Parse throw, which is reported as the attribute error.
                    timeout = Int32.Parse(watchtaskImageElement.GetAttribute("timeout")) * 1000;

                    // Both attributes must be present. With only one, the target does not move and
                    // nothing is added to the history.
                    if (watchtaskImageElement.HasAttribute("calibPointX") && watchtaskImageElement.HasAttribute("calibPointY")) {
                        cellX = Int32.Parse(watchtaskImageElement.GetAttribute("calibPointX"));
                        cellY = Int32.Parse(watchtaskImageElement.GetAttribute("calibPointY"));
                        Point calibrationPoint = calculateCalibrationPoint(cellX, cellY);

                        calibPointX = calibrationPoint.X;
                        calibPointY = calibrationPoint.Y;

                        v_calibPointX.Add(calibPointX);
                        v_calibPointY.Add(calibPointY);
                    }

                }
                catch (Exception) {
                    throw new XmlException(Properties.Resources.xmlException_watch_attr);
                }

            }
            else {
                throw new XmlException(Properties.Resources.xmlException_watch_elem);
            }

            return resImg;
        }

        /// <summary>
        /// Starts the worker once the form is visible. Below the basic-user attempt limit an
        /// analysis worker runs, chosen by useTCwithTriangulation; at or above the limit only
        /// playImages runs.
        /// </summary>
        private void TestCalibrationMediaDialog_Shown(object sender, EventArgs e) {
            string locCulture = ((InfoMediaDialog)Owner).UniversalTestRdr.GetLanguage();


            if (((InfoMediaDialog)Owner).BasicUserAttemptCount < Properties.Settings.Default.basic_user_max_attempt_count)
            {
                if (Properties.Settings.Default.useTCwithTriangulation == true)
                {
                    imagesAlgoThread = new Thread(this.playAndAnalyzeImagesTriangulation);
                }
                else
                {
                    imagesAlgoThread = new Thread(this.playAndAnalyzeImages);
                }
            }
            else 
            {
                imagesAlgoThread = new Thread(this.playImages);
            }

            
            // Background thread, so it does not keep the process alive if the application exits
            // during a run.
            imagesAlgoThread.IsBackground = true;

            // Language "default" keeps the thread's inherited culture. Any other value must be a
            // valid culture name, or the CultureInfo constructor throws here on the UI thread.
            if (locCulture.CompareTo("default") != 0)
            {
                CultureInfo culture = new CultureInfo(locCulture);

                imagesAlgoThread.CurrentCulture = culture;
                imagesAlgoThread.CurrentUICulture = culture;
            }
            // imageElementList becomes the worker's xmlList argument.
            imagesAlgoThread.Start(imageElementList);

        }

        //log test calibration
        public void logTestCalibration(string filePath, string testCalibName, DateTime _start_time, double _image_quality_min, double _image_quality_sum, int _image_quality_count, double _head_movement_max, double _head_movement_sum, int _head_movement_count, double _head_size_ratio_max, double _head_size_ratio_sum, int _head_size_ratio_count, double _calib_max_dist_non_corrected, double _calib_max_dist_corrected, bool _calib_success_non_corrected, bool _calib_success_corrected, string _error)
        {

            // Appends one text block for a finished test, taking every value as a parameter
            // instead of reading fields. Each mean is sum divided by count, with 0 when the count
            // is 0.
            double image_quality;
            if (_image_quality_count > 0)
            {
                image_quality = _image_quality_sum / _image_quality_count;
            }
            else
            {
                image_quality = 0;
            }

            double head_movement;
            if (_head_movement_count > 0)
            {
                head_movement = _head_movement_sum / _head_movement_count;
            }
            else
            {
                head_movement = 0;
            }
                double head_size_ratio;
            if (_head_size_ratio_count > 0)
            {
                // Mean deviation from 1.0. For example, readings 0.9 and 1.2 give (0.1 + 0.2) / 2
                // = 0.15.
                head_size_ratio = _head_size_ratio_sum / _head_size_ratio_count;
            }
            else
            {
                head_size_ratio = 0;
            }


            // Times use the pattern dd.MM.yyyy HH-mm-ss, and the end time is the moment of this
            // call. Numbers and booleans are formatted with the calling thread's culture.
            File.AppendAllText(filePath, Environment.NewLine + "TEST CALIBRATION: " + testCalibName + Environment.NewLine + "Start time: " + _start_time.ToString("dd.MM.yyyy HH-mm-ss") + Environment.NewLine + "End time: " + DateTime.Now.ToString("dd.MM.yyyy HH-mm-ss") + Environment.NewLine + "Image quality minimum value: " + _image_quality_min + Environment.NewLine + "Image quality mean value: " + image_quality + Environment.NewLine + "Head movement maximum value: " + _head_movement_max + Environment.NewLine + "Head movement mean value: " + head_movement + Environment.NewLine + "Head size ratio maximum value: " + _head_size_ratio_max + Environment.NewLine + "Head size ratio mean value: " + head_size_ratio + Environment.NewLine + "Calibration maximum distance: " + _calib_max_dist_non_corrected + Environment.NewLine + "Calibration corrected maximum distance: " + _calib_max_dist_corrected + Environment.NewLine + "Calibration without correction was successful: " + _calib_success_non_corrected.ToString() + Environment.NewLine + "Calibration with correction was successful: " + _calib_success_corrected.ToString() + Environment.NewLine + "Error: " + _error + Environment.NewLine);
        }


        /// <summary>
        /// Standard designer disposal of the component container before the base form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a borderless, maximized form holding only pictureBox1, with sizes taken
        /// from the resource file; the constructor then resizes the picture box. It also wires up
        /// the Shown handler that starts the worker.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TestCalibrationMediaDialog));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // TestCalibrationMediaDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "TestCalibrationMediaDialog";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Shown += new System.EventHandler(this.TestCalibrationMediaDialog_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.PictureBox pictureBox1;
    }
}
