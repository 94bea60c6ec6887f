using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace MelmeRen
{
    /// <summary>
    /// Full-screen, topmost video stimulus window for a "videotask". Shown starts two background
    /// threads: playVideos plays the "videoscreen" elements one after another through
    /// OpenCVCamera's video reader, and analyzeOnline reads webcam frames, records, and writes
    /// gaze and emotion rows while a video plays, as ImageMediaDialog does for images. Fields
    /// shared between them are guarded by lock(this).
    /// </summary>
    public partial class VideoMediaDialog : Form
    {
        private const int CP_NOCLOSE_BUTTON = 0x200;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams myCp = base.CreateParams;
                // Disables the window's Close button; the form closes through CloseForm when
                // analysis ends.
                myCp.ClassStyle = myCp.ClassStyle | CP_NOCLOSE_BUTTON;
                return myCp;
            }
        }

        // ui thread
        private SynchronizationContext synchronizationContext;

        /// <summary>
        /// Pulsed by analyzeOnline when it ends, so playVideos stops waiting for the next frame.
        /// </summary>
        private object sleeper;

        private int screenWidth;
        private int screenHeight;

        // size of the video playing now
        private int videoWidth;
        private int videoHeight;

        // folder holding the stimuli
        private string localPath;

        private List<XmlElement> videoElementList;

        private WebCamReader webCamReader;

        private Thread videosThread;
        private Thread algoThread;

        private string csvFilePrefix;
        private string csvFilePath;
        private string csvCorrectedFilePath;
        private string csvEmotionFilePath;
        private string recVideoFilePath;
        private string recAudioFilePath;

        // tells analyzeOnline to start new video and audio files on the paths above
        private bool isNewStimuli;

        private int log_errors;

        public DateTime start_time;
        public double image_quality_min;
        public double image_quality_sum;
        public int image_quality_count;
        public double head_movement_max;
        public double head_movement_sum;
        public int head_movement_count;
        public double head_size_ratio_max;
        public double head_size_ratio_sum;
        public int head_size_ratio_count;

        // 0/1, as TesterAlgo.analyzeImageEmo takes them
        private int _recordVideo;
        private int _recordAudio;
        private int _eyeGaze;
        private int _emotionDetection;

        private List<InfoMediaDialog.StimuliInfo> stimuliInfo;

        #region Sync properties
        private bool analysisStarted;
        private bool analysisStartedSync
        {
            get { lock (this) { return analysisStarted; } }
            set { lock (this) { analysisStarted = value; } }
        }

        private bool writeEyegazeToXml;
        private bool writeEyegazeToXmlSync
        {
            get { lock (this) { return writeEyegazeToXml; } }
            set { lock (this) { writeEyegazeToXml = value; } }
        }

        private DateTime stimuliStartTime;
        private DateTime StimuliStartTimeSync
        {
            get { lock (this) { return stimuliStartTime; } }
            set { lock (this) { stimuliStartTime = value; } }
        }

        private WebCamReader webCamReaderSync
        {
            get { lock (this) { return webCamReader; } }
        }

        private string errMessage;
        public string errorMessage
        {
            get { lock (this) { return errMessage; } }
            private set { lock (this) { errMessage = value; } }
        }

        private string warnMessage;
        public string warningMessage
        {
            get { lock (this) { return warnMessage; } }
            private set { lock (this) { warnMessage = value; } }
        }

        private int activeImageIndex;
        /// <summary>
        /// Index of the first video not completed with analysis running; the caller resumes there.
        /// </summary>
        public int ActiveImageIndex
        {
            get { lock (this) { return activeImageIndex; } }
        }

        public List<InfoMediaDialog.StimuliInfo> StimuliInfo
        {
            get { lock (this) { return stimuliInfo; } }
        }
        #endregion

        /// <param name="showCursor">The caller hides the cursor for the dialog's lifetime when this
        /// is false; the dialog itself shows no cursor of its own.</param>
        public VideoMediaDialog(List<XmlElement> imageElements, string path, string resultsPath, int startIndex, string outputName,
            WebCamReader camReader, bool recordVideo, bool recordAudio, bool eyeGaze, bool emotionDetection,
            int _screenWidth, int _screenHeight, bool showCursor)
        {
            InitializeComponent();

            sleeper = new object();
            synchronizationContext = SynchronizationContext.Current;

            screenWidth = _screenWidth;
            screenHeight = _screenHeight;
            pictureBox1.Size = new Size(screenWidth, screenHeight);

            localPath = path;
            videoElementList = imageElements;
            webCamReader = camReader;
            csvFilePrefix = resultsPath + "\\";

            _recordVideo = recordVideo ? 1 : 0;
            _recordAudio = recordAudio ? 1 : 0;
            _eyeGaze = eyeGaze ? 1 : 0;
            _emotionDetection = emotionDetection ? 1 : 0;

            log_errors = Properties.Settings.Default.debug_mode ? 1 : 0;

            errMessage = "";
            warnMessage = "";
            activeImageIndex = startIndex;
            stimuliInfo = new List<InfoMediaDialog.StimuliInfo>();

            start_time = DateTime.Now;
            // Starts above any expected quality, so the first analysed frame sets the minimum.
            image_quality_min = 1000;
            image_quality_sum = 0;
            image_quality_count = 0;
            head_movement_max = 0;
            head_movement_sum = 0;
            head_movement_count = 0;
            head_size_ratio_max = 0;
            head_size_ratio_sum = 0;
            head_size_ratio_count = 0;
        }

        /// <summary>
        /// Maps a screen point to video pixels, the video being scaled to fit the screen with
        /// equal bands on two sides (the picture box zooms), as ImageMediaDialog.scaleGaze does.
        /// </summary>
        private Point scaleGaze(Point inPoint, int imageW, int imageH, int picBoxW, int picBoxH)
        {
            double k = ((double)picBoxH) / imageH;
            double k1 = ((double)picBoxW) / imageW;
            if (k1 < k)
            {
                int band = (int)((picBoxH - (imageH * k1)) / 2);
                return new Point((int)(inPoint.X / k1), (int)((inPoint.Y - band) / k1));
            }
            else
            {
                int band = (int)((picBoxW - (imageW * k)) / 2);
                return new Point((int)((inPoint.X - band) / k), (int)(inPoint.Y / k));
            }
        }

        private void CloseForm(object state)
        {
            Close();
        }

        private void SetImage(object frame)
        {
            Image old = pictureBox1.Image;
            pictureBox1.Image = (Image)frame;
            pictureBox1.Refresh();
            if (old != null)
            {
                old.Dispose();
            }
        }

        // reads out xml videoscreen element: src (file in the stimuli folder), output, id
        private string processVideoscreenElement(XmlElement videoscreenElement, out string output, out int stimuli_id)
        {
            if (videoscreenElement.Name.Trim().CompareTo("videoscreen") == 0)
            {
                try
                {
                    string videoPath = localPath + "\\" + videoscreenElement.GetAttribute("src");
                    if (!File.Exists(videoPath))
                    {
                        throw new FileNotFoundException(videoPath);
                    }
                    output = videoscreenElement.GetAttribute("output");
                    stimuli_id = int.Parse(videoscreenElement.GetAttribute("id"));
                    return videoPath;
                }
                catch (Exception e)
                {
                    throw new XmlException(e.Message + " " + Properties.Resources.xmlException_video);
                }
            }
            else
            {
                throw new XmlException(Properties.Resources.xmlException_video);
            }
        }

        private void playVideos()
        {
            try
            {
                int i = ActiveImageIndex;
                while (webCamReaderSync.CamOk && (i < videoElementList.Count) && analysisStartedSync)
                {
                    string output;
                    int stimuli_id;
                    string videoPath = processVideoscreenElement(videoElementList[i], out output, out stimuli_id);

                    int w = 0;
                    int h = 0;
                    double fps = 0;
                    OpenCVCamera.createCaptureFileVideo(videoPath, ref w, ref h, ref fps);

                    lock (this)
                    {
                        videoWidth = w;
                        videoHeight = h;
                        csvFilePath = csvFilePrefix + output + ".csv";
                        csvCorrectedFilePath = csvFilePrefix + output + "_corrected.csv";
                        csvEmotionFilePath = csvFilePrefix + output + "_emotions.csv";
                        recVideoFilePath = csvFilePrefix + output + "_out.avi";
                        recAudioFilePath = csvFilePrefix + output + "_audio.wav";
                        if (_eyeGaze == 1)
                        {
                            File.WriteAllText(csvFilePath, "");
                            File.WriteAllText(csvCorrectedFilePath, "");
                            InfoMediaDialog.StimuliInfo info = new InfoMediaDialog.StimuliInfo();
                            info.csvOutput = csvFilePath;
                            info.width = w;
                            info.height = h;
                            stimuliInfo.Add(info);
                            info.csvOutput = csvCorrectedFilePath;
                            stimuliInfo.Add(info);
                        }
                        if (_emotionDetection == 1)
                        {
                            File.WriteAllText(csvEmotionFilePath, "");
                        }
                        // Raised only once the new paths are set.
                        isNewStimuli = true;
                    }

                    // Origin of the millisecond column in every CSV row.
                    StimuliStartTimeSync = DateTime.Now;
                    writeEyegazeToXmlSync = true;
                    try
                    {
                        playVideo(w, h, fps);
                    }
                    finally
                    {
                        writeEyegazeToXmlSync = false;
                        OpenCVCamera.disposeCaptureVideo();
                    }

                    InfoMediaDialog owner = (InfoMediaDialog)Owner;
                    owner.addStimuliId(stimuli_id);
                    // With the attempt limit reached for tester type 0, a positive id is marked
                    // dummy and its result files are removed.
                    if (stimuli_id > 0 && owner.TesterType == 0 && owner.BasicUserAttemptCount >= Properties.Settings.Default.basic_user_max_attempt_count)
                    {
                        owner.UniversalTestRdr.SetDummyStimuli(stimuli_id);
                        deleteResultFiles();
                    }

                    // A video counts as done only if analysis ran to its end.
                    if (analysisStartedSync)
                    {
                        lock (this)
                        {
                            ++activeImageIndex;
                            File.AppendAllText(owner.SequenceFilePath, "/" + output + Environment.NewLine);
                        }
                    }
                    ++i;
                }

                if (!webCamReaderSync.CamOk)
                {
                    errorMessage += Environment.NewLine + Properties.Resources.cameraDisconnectedError;
                }
            }
            catch (Exception e)
            {
                errorMessage += Environment.NewLine + e.Message;
            }
            finally
            {
                // Ends analyzeOnline's loop, which stops recording and closes the form.
                analysisStartedSync = false;
            }
        }

        /// <summary>
        /// Shows the opened video's 24-bit BGR frames (stride w*3) at its frame rate until it ends
        /// or analysis stops.
        /// </summary>
        private void playVideo(int w, int h, double fps)
        {
            int rc = 0;
            int frameNo = 0;
            DateTime videoStart = DateTime.Now;
            IntPtr frameData = OpenCVCamera.queryFrameVideo(ref rc);
            while ((rc == 0) && analysisStartedSync)
            {
                // The frame is copied, so the picture never refers to the reader's buffer.
                using (Bitmap raw = new Bitmap(w, h, w * 3, PixelFormat.Format24bppRgb, frameData))
                {
                    synchronizationContext.Send(new SendOrPostCallback(SetImage), new Bitmap(raw));
                }
                ++frameNo;
                // Frame n is due n/fps seconds after the first one.
                int delay = (int)(frameNo * 1000.0 / fps - DateTime.Now.Subtract(videoStart).TotalMilliseconds);
                if (delay > 0)
                {
                    lock (sleeper)
                    {
                        Monitor.Wait(sleeper, delay);
                    }
                }
                frameData = OpenCVCamera.queryFrameVideo(ref rc);
            }
        }

        private void analyzeOnline()
        {
            AudioRecorder audioRec = new AudioRecorder();
            bool videoRecording = false;
            bool audioRecording = false;

            try
            {
                int left_pupil_x = -1;
                int left_pupil_y = -1;
                int right_pupil_x = -1;
                int right_pupil_y = -1;

                double image_quality = 0;
                double head_movement = 0;
                double head_size_ratio = 0;

                double emotion_happy = 0.0;
                double emotion_angry = 0.0;
                double emotion_sad = 0.0;
                double emotion_surprise = 0.0;
                double emotion_scared = 0.0;
                double emotion_disgust = 0.0;
                double emotion_neutral = 0.0;

                while (analysisStartedSync)
                {
                    webCamReaderSync.nextImage();

                    // A new video: recording goes on in new files.
                    bool newStimuli;
                    string recVideo;
                    string recAudio;
                    lock (this)
                    {
                        newStimuli = isNewStimuli;
                        isNewStimuli = false;
                        recVideo = recVideoFilePath;
                        recAudio = recAudioFilePath;
                    }
                    if (newStimuli && (_recordVideo == 1))
                    {
                        if (videoRecording)
                        {
                            webCamReaderSync.stopRec();
                        }
                        webCamReaderSync.startRec(recVideo);
                        videoRecording = true;
                    }
                    if (newStimuli && (_recordAudio == 1))
                    {
                        if (audioRecording)
                        {
                            audioRec.stopAudioRecording();
                        }
                        audioRec.startAudioRecording(recAudio);
                        audioRecording = true;
                    }

                    // Frames are analysed only while attempts remain and videos are playing.
                    if ((((InfoMediaDialog)Owner).BasicUserAttemptCount < Properties.Settings.Default.basic_user_max_attempt_count) && videosThread.IsAlive
                        && ((_eyeGaze == 1) || (_emotionDetection == 1)))
                    {
                        IntPtr currentImagePtr = webCamReaderSync.CurrentImagePtr;
                        if (currentImagePtr == IntPtr.Zero)
                        {
                            deleteResultFiles();
                            throw new Exception(Properties.Resources.webCamException);
                        }

                        int a = TesterAlgo.analyzeImageEmo(currentImagePtr, _eyeGaze, _emotionDetection, 0,
                            ref left_pupil_x, ref left_pupil_y, ref right_pupil_x, ref right_pupil_y, log_errors,
                            ref image_quality, ref head_movement, ref head_size_ratio,
                            ref emotion_happy, ref emotion_angry, ref emotion_sad, ref emotion_surprise,
                            ref emotion_scared, ref emotion_disgust, ref emotion_neutral);

                        // The session statistics count every analysed frame.
                        image_quality_sum += image_quality;
                        ++image_quality_count;
                        if (image_quality_min > image_quality)
                        {
                            image_quality_min = image_quality;
                        }
                        head_movement_sum += head_movement;
                        ++head_movement_count;
                        if (head_movement_max < head_movement)
                        {
                            head_movement_max = head_movement;
                        }
                        // Stored as |1 - ratio|; a ratio of 0 never sets the maximum.
                        head_size_ratio_sum += Math.Abs(1.0 - head_size_ratio);
                        ++head_size_ratio_count;
                        if ((head_size_ratio_max < Math.Abs(1.0 - head_size_ratio)) && (head_size_ratio != 0))
                        {
                            head_size_ratio_max = Math.Abs(1.0 - head_size_ratio);
                        }

                        if (a != 0)
                        {
                            deleteResultFiles();
                            // Reported as a warning by the caller.
                            throw new TesterAlgoException(a);
                        }

                        if (writeEyegazeToXmlSync)
                        {
                            lock (this)
                            {
                                int ms = (int)DateTime.Now.Subtract(stimuliStartTime).TotalMilliseconds;
                                if (_eyeGaze == 1)
                                {
                                    // "ms;X;Y": the left pupil to the plain CSV, the right pupil
                                    // to the corrected CSV.
                                    Point left = scaleGaze(new Point(left_pupil_x, left_pupil_y), videoWidth, videoHeight, screenWidth, screenHeight);
                                    Point right = scaleGaze(new Point(right_pupil_x, right_pupil_y), videoWidth, videoHeight, screenWidth, screenHeight);
                                    File.AppendAllText(csvFilePath, ms + ";" + left.X + ";" + left.Y + Environment.NewLine);
                                    File.AppendAllText(csvCorrectedFilePath, ms + ";" + right.X + ";" + right.Y + Environment.NewLine);
                                }
                                if (_emotionDetection == 1)
                                {
                                    File.AppendAllText(csvEmotionFilePath, ms + ";" +
                                        emotion_happy.ToString("0.000") + ";" +
                                        emotion_angry.ToString("0.000") + ";" +
                                        emotion_sad.ToString("0.000") + ";" +
                                        emotion_surprise.ToString("0.000") + ";" +
                                        emotion_scared.ToString("0.000") + ";" +
                                        emotion_disgust.ToString("0.000") + ";" +
                                        emotion_neutral.ToString("0.000") + ";" +
                                        Environment.NewLine);
                                }
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }

                    if (videoRecording)
                    {
                        webCamReaderSync.writeToAvi();
                    }
                }
            }
            catch (TesterAlgoException e)
            {
                warningMessage += Environment.NewLine + e.Message;
            }
            catch (Exception e)
            {
                errorMessage += Environment.NewLine + e.Message;
            }
            finally
            {
                try
                {
                    if (videoRecording)
                    {
                        webCamReaderSync.stopRec();
                    }
                    if (audioRecording)
                    {
                        audioRec.stopAudioRecording();
                    }
                }
                catch (Exception e)
                {
                    errorMessage += Environment.NewLine + e.Message;
                }

                analysisStartedSync = false;
                lock (sleeper)
                {
                    // Wakes playVideos from its frame wait.
                    Monitor.Pulse(sleeper);
                }
                Thread.Sleep(10);
                synchronizationContext.Send(new SendOrPostCallback(CloseForm), null);
            }
        }

        private void deleteResultFiles()
        {
            try
            {
                lock (this)
                {
                    File.Delete(csvFilePath);
                    File.Delete(csvCorrectedFilePath);
                    File.Delete(csvEmotionFilePath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A background thread with the test language's culture, unless it is "default".
        /// </summary>
        private Thread createThread(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            string lang = ((InfoMediaDialog)Owner).UniversalTestRdr.GetLanguage();
            if (lang.CompareTo("default") != 0)
            {
                CultureInfo culture = new CultureInfo(lang);
                thread.CurrentCulture = culture;
                thread.CurrentUICulture = culture;
            }
            return thread;
        }

        private void VideoMediaDialog_Shown(object sender, EventArgs e)
        {
            // Set before either thread starts, so neither sees it false before analysis has run.
            analysisStartedSync = true;
            videosThread = createThread(playVideos);
            algoThread = createThread(analyzeOnline);
            videosThread.Start();
            // Gives playVideos a head start to open the first video and set its recording paths.
            Thread.Sleep(20);
            algoThread.Start();
        }

        // write data to log
        public void logVideoTask(string filePath, string taskName, DateTime _start_time, double _image_quality_min,
            double _image_quality_sum, int _image_quality_count, double _head_movement_max, double _head_movement_sum,
            int _head_movement_count, double _head_size_ratio_max, double _head_size_ratio_sum, int _head_size_ratio_count,
            string _error)
        {
            // Each mean falls back to 0 when nothing was counted.
            double image_quality_mean = (_image_quality_count > 0) ? _image_quality_sum / _image_quality_count : 0;
            double head_movement_mean = (_head_movement_count > 0) ? _head_movement_sum / _head_movement_count : 0;
            double head_size_ratio_mean = (_head_size_ratio_count > 0) ? _head_size_ratio_sum / _head_size_ratio_count : 0;

            File.AppendAllText(filePath,
                Environment.NewLine +
                "VIDEOTASK: " + taskName + Environment.NewLine +
                "Start time: " + _start_time.ToString("dd.MM.yyyy HH-mm-ss") + Environment.NewLine +
                "End time: " + DateTime.Now.ToString("dd.MM.yyyy HH-mm-ss") + Environment.NewLine +
                "Image quality minimum value: " + _image_quality_min + Environment.NewLine +
                "Image quality mean value: " + image_quality_mean + Environment.NewLine +
                "Head movement maximum value: " + _head_movement_max + Environment.NewLine +
                "Head movement mean value: " + head_movement_mean + Environment.NewLine +
                "Head size ratio maximum value: " + _head_size_ratio_max + Environment.NewLine +
                "Head size ratio mean value: " + head_size_ratio_mean + Environment.NewLine +
                "Error: " + _error + Environment.NewLine);
        }
    }
}
