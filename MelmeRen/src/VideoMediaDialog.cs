using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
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
    public partial class VideoMediaDialog : WebCamAnalysisDialog
    {
        /// <summary>
        /// Pulsed by analyzeOnline when it ends, so playVideos stops waiting for the next frame.
        /// </summary>
        private object sleeper;

        // size of the video playing now
        private int videoWidth;
        private int videoHeight;

        // folder holding the stimuli
        private string localPath;

        private List<XmlElement> videoElementList;

        private Thread videosThread;

        public VideoMediaDialog(List<XmlElement> videoElements, string path, string resultsPath, int startIndex, string outputName,
            WebCamReader camReader, bool recordVideo, bool recordAudio, bool eyeGaze, bool emotionDetection,
            int _screenWidth, int _screenHeight, bool showCursor)
            : base(resultsPath, startIndex, camReader, recordVideo, recordAudio, eyeGaze, emotionDetection, _screenWidth, _screenHeight)
        {
            InitializeComponent();

            sleeper = new object();
            pictureBox1.Size = new Size(screenWidth, screenHeight);

            localPath = path;
            videoElementList = videoElements;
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

        protected override Point gazeOnStimulus(Point gaze)
        {
            return scaleGaze(gaze, videoWidth, videoHeight, screenWidth, screenHeight);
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
                    writeEyegazeToCsvSync = true;
                    try
                    {
                        playVideo(w, h, fps);
                    }
                    finally
                    {
                        writeEyegazeToCsvSync = false;
                        OpenCVCamera.disposeCaptureVideo();
                    }

                    InfoMediaDialog owner = (InfoMediaDialog)Owner;
                    owner.addStimuliId(stimuli_id);
                    // With the attempt limit reached for tester type 0, a positive id is marked
                    // dummy and its result files are removed.
                    if (stimuli_id > 0 && owner.TesterType == UniversalTestReader.BASIC_USER && owner.BasicUserAttemptCount >= Properties.Settings.Default.basic_user_max_attempt_count)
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
            try
            {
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
                    if (newStimuli)
                    {
                        switchRecordings(recVideo, recAudio);
                    }

                    // Frames are analysed only while attempts remain and videos are playing.
                    if ((((InfoMediaDialog)Owner).BasicUserAttemptCount < Properties.Settings.Default.basic_user_max_attempt_count) && videosThread.IsAlive
                        && ((_eyeGaze == 1) || (_emotionDetection == 1)))
                    {
                        analyzeFrame();
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }

                    recordFrame();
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
                    stopRecordings();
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
            logTask("VIDEOTASK: ", filePath, taskName, _start_time, _image_quality_min, _image_quality_sum, _image_quality_count,
                _head_movement_max, _head_movement_sum, _head_movement_count, _head_size_ratio_max, _head_size_ratio_sum,
                _head_size_ratio_count, _error);
        }
    }
}
