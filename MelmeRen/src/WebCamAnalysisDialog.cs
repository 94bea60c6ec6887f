using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MelmeRen
{
    /// <summary>
    /// What VideoMediaDialog and WebTaskRecorderMediaDialog share: a window without a Close button
    /// whose analyzeOnline thread reads webcam frames while its stimuli show, records webcam video
    /// and sound, and writes gaze and emotion rows and the session statistics, as ImageMediaDialog
    /// does for images. Fields shared with that thread are guarded by lock(this).
    /// </summary>
    public class WebCamAnalysisDialog : Form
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
        protected SynchronizationContext synchronizationContext;

        protected int screenWidth;
        protected int screenHeight;

        protected WebCamReader webCamReader;

        protected Thread algoThread;

        protected string csvFilePrefix;
        protected string csvFilePath;
        protected string csvCorrectedFilePath;
        protected string csvEmotionFilePath;
        protected string recVideoFilePath;
        protected string recAudioFilePath;

        // tells analyzeOnline to start new recording files on the paths above
        protected bool isNewStimuli;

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
        protected int _recordVideo;
        protected int _recordAudio;
        protected int _eyeGaze;
        protected int _emotionDetection;

        protected List<InfoMediaDialog.StimuliInfo> stimuliInfo;

        // The analysis thread's own: the last frame's results, which analyzeImageEmo takes by ref
        // from frame to frame, and the recordings running.
        private int gaze1x = -1;
        private int gaze1y = -1;
        private int gaze2x = -1;
        private int gaze2y = -1;
        private double image_quality = 0;
        private double head_movement = 0;
        private double head_size_ratio = 0;
        private double emotion_happy = 0.0;
        private double emotion_angry = 0.0;
        private double emotion_sad = 0.0;
        private double emotion_surprise = 0.0;
        private double emotion_scared = 0.0;
        private double emotion_disgust = 0.0;
        private double emotion_neutral = 0.0;
        private AudioRecorder audioRec;
        private bool videoRecording;
        private bool audioRecording;

        #region Sync properties
        private bool analysisStarted;
        protected bool analysisStartedSync
        {
            get { lock (this) { return analysisStarted; } }
            set { lock (this) { analysisStarted = value; } }
        }

        private bool writeEyegazeToCsv;
        protected bool writeEyegazeToCsvSync
        {
            get { lock (this) { return writeEyegazeToCsv; } }
            set { lock (this) { writeEyegazeToCsv = value; } }
        }

        protected DateTime stimuliStartTime;
        protected DateTime StimuliStartTimeSync
        {
            get { lock (this) { return stimuliStartTime; } }
            set { lock (this) { stimuliStartTime = value; } }
        }

        protected WebCamReader webCamReaderSync
        {
            get { lock (this) { return webCamReader; } }
        }

        private string errMessage;
        public string errorMessage
        {
            get { lock (this) { return errMessage; } }
            protected set { lock (this) { errMessage = value; } }
        }

        private string warnMessage;
        public string warningMessage
        {
            get { lock (this) { return warnMessage; } }
            protected set { lock (this) { warnMessage = value; } }
        }

        protected int activeImageIndex;
        /// <summary>
        /// Index of the stimulus shown now, or of the first one not completed with analysis
        /// running; the caller resumes there.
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

        protected WebCamAnalysisDialog(string resultsPath, int startIndex, WebCamReader camReader, bool recordVideo, bool recordAudio,
            bool eyeGaze, bool emotionDetection, int _screenWidth, int _screenHeight)
        {
            synchronizationContext = SynchronizationContext.Current;

            screenWidth = _screenWidth;
            screenHeight = _screenHeight;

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

        protected void CloseForm(object state)
        {
            Close();
        }

        /// <summary>
        /// A background thread with the test language's culture, unless it is "default".
        /// </summary>
        protected Thread createThread(ThreadStart start)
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

        /// <summary>
        /// For a new stimulus: the webcam video and the sound, where the task records them, go on
        /// in new files.
        /// </summary>
        protected void switchRecordings(string recVideo, string recAudio)
        {
            if (_recordVideo == 1)
            {
                if (videoRecording)
                {
                    webCamReaderSync.stopRec();
                }
                webCamReaderSync.startRec(recVideo);
                videoRecording = true;
            }
            if (_recordAudio == 1)
            {
                if (audioRecording)
                {
                    audioRec.stopAudioRecording();
                }
                else
                {
                    // made on the analysis thread, which records
                    audioRec = new AudioRecorder();
                }
                audioRec.startAudioRecording(recAudio);
                audioRecording = true;
            }
        }

        protected void recordFrame()
        {
            if (videoRecording)
            {
                webCamReaderSync.writeToAvi();
            }
        }

        protected void stopRecordings()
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

        /// <summary>
        /// Analyses the webcam's current frame: counts it in the session statistics and, while a
        /// stimulus shows, writes its gaze and emotion rows. Throws, with the result files
        /// deleted, when there is no frame (Exception) or the analysis fails (TesterAlgoException,
        /// which the caller reports as a warning).
        /// </summary>
        protected void analyzeFrame()
        {
            IntPtr currentImagePtr = webCamReaderSync.CurrentImagePtr;
            if (currentImagePtr == IntPtr.Zero)
            {
                deleteResultFiles();
                throw new Exception(Properties.Resources.webCamException);
            }

            int result = TesterAlgo.analyzeImageEmo(currentImagePtr, _eyeGaze, _emotionDetection, 0,
                ref gaze1x, ref gaze1y, ref gaze2x, ref gaze2y, log_errors,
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

            if (result != 0)
            {
                deleteResultFiles();
                // Reported as a warning by the caller.
                throw new TesterAlgoException(result);
            }

            if (writeEyegazeToCsvSync)
            {
                lock (this)
                {
                    int ms = (int)DateTime.Now.Subtract(stimuliStartTime).TotalMilliseconds;
                    if (_eyeGaze == 1)
                    {
                        // "ms;X;Y": the first point (the left pupil) to the plain CSV, the second
                        // (the right pupil) to the corrected CSV.
                        Point first = gazeOnStimulus(new Point(gaze1x, gaze1y));
                        Point second = gazeOnStimulus(new Point(gaze2x, gaze2y));
                        File.AppendAllText(csvFilePath, ms + ";" + first.X + ";" + first.Y + Environment.NewLine);
                        File.AppendAllText(csvCorrectedFilePath, ms + ";" + second.X + ";" + second.Y + Environment.NewLine);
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

        /// <summary>
        /// A gaze point, in screen pixels, as the stimulus's CSV holds it; called under lock(this).
        /// </summary>
        protected virtual Point gazeOnStimulus(Point gaze)
        {
            return gaze;
        }

        protected void deleteResultFiles()
        {
            try
            {
                lock (this)
                {
                    if (csvFilePath != null) File.Delete(csvFilePath);
                    if (csvCorrectedFilePath != null) File.Delete(csvCorrectedFilePath);
                    if (csvEmotionFilePath != null) File.Delete(csvEmotionFilePath);
                }
            }
            catch
            {
            }
        }

        // write data to log, under the task's heading ("VIDEOTASK: ", ...)
        protected void logTask(string heading, string filePath, string taskName, DateTime _start_time, double _image_quality_min,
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
                heading + taskName + Environment.NewLine +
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
