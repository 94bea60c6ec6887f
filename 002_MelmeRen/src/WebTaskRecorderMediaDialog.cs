using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CefSharp;

namespace MelmeRen
{
    /// <summary>
    /// Records the tester's free browsing for a "webrecordertask". Each "webscreen" child's page
    /// opens in a browser; the tester browses it and moves on with the Next (last page: Finish)
    /// button, or the page's timeout moves on. While a page is up, analyzeOnline records the
    /// screen, the webcam and the microphone, and writes gaze and emotion rows, as
    /// WebTaskMediaDialog does; the addresses the browser loads go to the page's "_urls.csv".
    /// The UI thread drives the pages; fields shared with analyzeOnline are guarded by lock(this).
    /// </summary>
    public partial class WebTaskRecorderMediaDialog : Form
    {
        private const int CP_NOCLOSE_BUTTON = 0x200;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams myCp = base.CreateParams;
                // Removes the close command, so the tester ends pages only through the button.
                myCp.ClassStyle = myCp.ClassStyle | CP_NOCLOSE_BUTTON;
                return myCp;
            }
        }

        // ui thread
        private SynchronizationContext synchronizationContext;

        private int screenWidth;
        private int screenHeight;

        private List<XmlElement> pageElementList;

        private WebCamReader webCamReader;

        private Thread algoThread;

        // one browser for every page
        private UniversalBrowser browser;

        private string csvFilePrefix;
        private string stimuli_output;
        private string csvFilePath;
        private string csvCorrectedFilePath;
        private string csvEmotionFilePath;
        private string csvBrowsingLinksFilePath;
        private string screenVideoFilePath;
        private string recVideoFilePath;
        private string recAudioFilePath;

        // last address written to the page's _urls.csv
        private string lastUrlValue;

        // tells analyzeOnline to start new screen, video and audio files on the paths above
        private bool isNewStimuli;

        private DateTime lastRecScreenTime;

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
        /// Index of the page shown now, or of the first page not completed with analysis running;
        /// the caller resumes there.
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

        /// <param name="recUser">The recorder user from the test's survey arguments, shown to the
        /// tester with <paramref name="recPass"/> for logging in to the recorded pages.</param>
        public WebTaskRecorderMediaDialog(List<XmlElement> imageElements, string path, string resultsPath, int startIndex,
            string outputName, WebCamReader camReader, bool recordVideo, bool recordAudio, bool eyeGaze,
            bool emotionDetection, int _screenWidth, int _screenHeight, string recUser, string recPass)
        {
            InitializeComponent();

            synchronizationContext = SynchronizationContext.Current;

            screenWidth = _screenWidth;
            screenHeight = _screenHeight;

            pageElementList = imageElements;
            webCamReader = camReader;
            csvFilePrefix = resultsPath + "\\";

            _recordVideo = recordVideo ? 1 : 0;
            _recordAudio = recordAudio ? 1 : 0;
            _eyeGaze = eyeGaze ? 1 : 0;
            _emotionDetection = emotionDetection ? 1 : 0;

            log_errors = Properties.Settings.Default.debug_mode ? 1 : 0;

            if (recUser.Length > 0 || recPass.Length > 0)
            {
                credentialsLabel.Text = "User: " + recUser + "    Password: " + recPass;
            }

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

        #region Pages
        // reads out xml webscreen element: src (page address), output, id, timeout (seconds, 0 = none)
        private string processWebscreenElement(XmlElement webscreenElement, out string output, out int stimuli_id, out int timeout)
        {
            if (webscreenElement.Name.Trim().CompareTo("webscreen") == 0)
            {
                try
                {
                    string url = new Uri(webscreenElement.GetAttribute("src")).ToString();
                    output = webscreenElement.GetAttribute("output");
                    stimuli_id = int.Parse(webscreenElement.GetAttribute("id"));
                    timeout = int.Parse(webscreenElement.GetAttribute("timeout")) * 1000;
                    return url;
                }
                catch (Exception e)
                {
                    throw new XmlException(e.Message + " " + Properties.Resources.xmlException_watch_attr);
                }
            }
            else
            {
                throw new XmlException(Properties.Resources.xmlException_watch_elem);
            }
        }

        /// <summary>
        /// Opens the page at ActiveImageIndex and starts its result files; analyzeOnline switches
        /// its recordings to the page's files.
        /// </summary>
        private void startPage()
        {
            int stimuli_id;
            int timeout;
            string url = processWebscreenElement(pageElementList[ActiveImageIndex], out stimuli_output, out stimuli_id, out timeout);

            lock (this)
            {
                csvFilePath = csvFilePrefix + stimuli_output + ".csv";
                csvCorrectedFilePath = csvFilePrefix + stimuli_output + "_corrected.csv";
                csvEmotionFilePath = csvFilePrefix + stimuli_output + "_emotions.csv";
                csvBrowsingLinksFilePath = csvFilePrefix + stimuli_output + "_urls.csv";
                screenVideoFilePath = csvFilePrefix + stimuli_output + ".avi";
                recVideoFilePath = csvFilePrefix + stimuli_output + "_out.avi";
                recAudioFilePath = csvFilePrefix + stimuli_output + "_audio.wav";
                File.WriteAllText(csvBrowsingLinksFilePath, "");
                if (_eyeGaze == 1)
                {
                    File.WriteAllText(csvFilePath, "");
                    File.WriteAllText(csvCorrectedFilePath, "");
                    // Gaze is in screen pixels, as the screen video shows the page.
                    InfoMediaDialog.StimuliInfo info = new InfoMediaDialog.StimuliInfo();
                    info.csvOutput = csvFilePath;
                    info.width = screenWidth;
                    info.height = screenHeight;
                    stimuliInfo.Add(info);
                    info.csvOutput = csvCorrectedFilePath;
                    stimuliInfo.Add(info);
                }
                if (_emotionDetection == 1)
                {
                    File.WriteAllText(csvEmotionFilePath, "");
                }
                lastUrlValue = "";
                isNewStimuli = true;
            }

            InfoMediaDialog owner = (InfoMediaDialog)Owner;
            owner.addStimuliId(stimuli_id);
            // With the attempt limit reached for tester type 0, a positive id is marked dummy and
            // its gaze and emotion files are removed.
            if (stimuli_id > 0 && owner.TesterType == 0 && owner.BasicUserAttemptCount >= Properties.Settings.Default.basic_user_max_attempt_count)
            {
                owner.UniversalTestRdr.SetDummyStimuli(stimuli_id);
                deleteResultFiles();
            }
            if (!webCamReaderSync.CamOk)
            {
                errorMessage += Environment.NewLine + Properties.Resources.cameraDisconnectedError;
            }

            nextButton.Text = (ActiveImageIndex == pageElementList.Count - 1) ? "Finish" : "Next";

            // Origin of the millisecond column in every CSV row.
            StimuliStartTimeSync = DateTime.Now;
            writeEyegazeToXmlSync = true;

            if (browser == null)
            {
                browser = new UniversalBrowser(url, true);
                browser.AttachOnFrameLoadEnd(browser_FrameLoadEnd, null, null);
                browser.addBrowserToPanel(browserPanel);
            }
            else
            {
                browser.Load(url);
            }

            if (timeout > 0)
            {
                timeoutTimer.Interval = timeout;
                timeoutTimer.Start();
            }
        }

        /// <summary>
        /// Ends the page shown now with an end marker in its _urls.csv ("finished" from the
        /// button, "canceled" from the timeout, as WebTaskMediaDialog writes them), then opens the
        /// next page, or ends the task after the last one.
        /// </summary>
        private void endPage(string endMarker)
        {
            timeoutTimer.Stop();
            writeEyegazeToXmlSync = false;
            try
            {
                lock (this)
                {
                    File.AppendAllText(csvBrowsingLinksFilePath, (int)DateTime.Now.Subtract(stimuliStartTime).TotalMilliseconds + ";" + endMarker);
                }
                // With analysis stopped the form is closing already.
                if (!analysisStartedSync)
                {
                    return;
                }
                lock (this)
                {
                    ++activeImageIndex;
                    File.AppendAllText(((InfoMediaDialog)Owner).SequenceFilePath, "/" + stimuli_output + Environment.NewLine);
                }
                if (ActiveImageIndex < pageElementList.Count)
                {
                    startPage();
                }
                else
                {
                    // analyzeOnline stops recording and closes the form.
                    nextButton.Enabled = false;
                    analysisStartedSync = false;
                }
            }
            catch (Exception e)
            {
                errorMessage += Environment.NewLine + e.Message;
                analysisStartedSync = false;
            }
        }

        private void nextButton_Click(object sender, EventArgs e)
        {
            endPage("finished");
        }

        private void timeoutTimer_Tick(object sender, EventArgs e)
        {
            endPage("canceled");
        }

        /// <summary>
        /// Writes "ms;address" to the page's _urls.csv for each address the browser finishes
        /// loading, once per change of address.
        /// </summary>
        private void browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            try
            {
                lock (this)
                {
                    if (e.Url.CompareTo(lastUrlValue) != 0)
                    {
                        lastUrlValue = e.Url;
                        File.AppendAllText(csvBrowsingLinksFilePath, (int)DateTime.Now.Subtract(stimuliStartTime).TotalMilliseconds + ";" + lastUrlValue + Environment.NewLine);
                    }
                }
            }
            catch (Exception r)
            {
                errorMessage += Environment.NewLine + r.Message;
            }
        }
        #endregion

        #region Analysis
        // Paces screen frames to WebTaskMediaDialog.INTERVAL (15 fps).
        private void recScreen()
        {
            double timeDif = (DateTime.Now - lastRecScreenTime).TotalMilliseconds;
            if (timeDif < WebTaskMediaDialog.INTERVAL)
            {
                Thread.Sleep((int)Math.Round(WebTaskMediaDialog.INTERVAL - timeDif));
            }
            lastRecScreenTime = DateTime.Now;
            OpenCVCamera.writeDesktopFrame();
        }

        private void analyzeOnline()
        {
            AudioRecorder audioRec = new AudioRecorder();
            bool screenRecording = false;
            bool videoRecording = false;
            bool audioRecording = false;

            try
            {
                int gaze1x = -1;
                int gaze1y = -1;
                int gaze2x = -1;
                int gaze2y = -1;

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

                    // A new page: recording goes on in new files.
                    bool newStimuli;
                    string screenVideo;
                    string recVideo;
                    string recAudio;
                    lock (this)
                    {
                        newStimuli = isNewStimuli;
                        isNewStimuli = false;
                        screenVideo = screenVideoFilePath;
                        recVideo = recVideoFilePath;
                        recAudio = recAudioFilePath;
                    }
                    if (newStimuli)
                    {
                        if (screenRecording)
                        {
                            OpenCVCamera.disposeVideoWriterVideo();
                        }
                        OpenCVCamera.createVideoWriterVideo(screenVideo, WebTaskMediaDialog.XVID_CODEC, WebTaskMediaDialog.FRAMERATE,
                            screenWidth, screenHeight, WebTaskMediaDialog.VIDEO_WIDTH);
                        screenRecording = true;
                        // Backdated by one interval, so the first frame is written at once.
                        lastRecScreenTime = DateTime.Now.AddMilliseconds(-WebTaskMediaDialog.INTERVAL);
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
                            audioRec.startAudioRecording(recAudio);
                            audioRecording = true;
                        }
                    }

                    // Frames are analysed only while attempts remain.
                    if ((((InfoMediaDialog)Owner).BasicUserAttemptCount < Properties.Settings.Default.basic_user_max_attempt_count)
                        && ((_eyeGaze == 1) || (_emotionDetection == 1)))
                    {
                        IntPtr currentImagePtr = webCamReaderSync.CurrentImagePtr;
                        if (currentImagePtr == IntPtr.Zero)
                        {
                            deleteResultFiles();
                            throw new Exception(Properties.Resources.webCamException);
                        }

                        int a = TesterAlgo.analyzeImageEmo(currentImagePtr, _eyeGaze, _emotionDetection, 0,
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
                                    // "ms;X;Y": the first point to the plain CSV, the second to the
                                    // corrected CSV.
                                    File.AppendAllText(csvFilePath, ms + ";" + gaze1x + ";" + gaze1y + Environment.NewLine);
                                    File.AppendAllText(csvCorrectedFilePath, ms + ";" + gaze2x + ";" + gaze2y + Environment.NewLine);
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

                    if (videoRecording)
                    {
                        webCamReaderSync.writeToAvi();
                    }
                    if (screenRecording)
                    {
                        recScreen();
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
                    if (screenRecording)
                    {
                        OpenCVCamera.disposeVideoWriterVideo();
                    }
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
        #endregion

        #region Form
        private void CloseForm(object state)
        {
            Close();
        }

        private void WebTaskRecorderMediaDialog_Shown(object sender, EventArgs e)
        {
            // Set before analyzeOnline starts; a page that can't be opened ends the task at once.
            analysisStartedSync = true;
            try
            {
                startPage();
            }
            catch (Exception ex)
            {
                errorMessage += Environment.NewLine + ex.Message;
                analysisStartedSync = false;
            }

            algoThread = new Thread(analyzeOnline);
            algoThread.IsBackground = true;
            string lang = ((InfoMediaDialog)Owner).UniversalTestRdr.GetLanguage();
            if (lang.CompareTo("default") != 0)
            {
                CultureInfo culture = new CultureInfo(lang);
                algoThread.CurrentCulture = culture;
                algoThread.CurrentUICulture = culture;
            }
            algoThread.Start();
        }

        /// <summary>
        /// While analysis runs, a close only clears the flag; analyzeOnline then stops recording
        /// and closes the form again.
        /// </summary>
        private void WebTaskRecorderMediaDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            timeoutTimer.Stop();
            if (analysisStartedSync)
            {
                e.Cancel = true;
                analysisStartedSync = false;
            }
        }

        private void WebTaskRecorderMediaDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (browser != null)
            {
                browser.DettachOnFrameLoadEnd(browser_FrameLoadEnd, null, null);
                browser.Dispose();
            }
        }

        // write data to log
        public void logWebRecorderTask(string filePath, string taskName, DateTime _start_time, double _image_quality_min,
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
                "WEBRECORDERTASK: " + taskName + Environment.NewLine +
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
        #endregion
    }
}
