using System;
using System.Collections.Generic;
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
    public partial class WebTaskRecorderMediaDialog : WebCamAnalysisDialog
    {
        private List<XmlElement> pageElementList;

        // one browser for every page
        private UniversalBrowser browser;

        private string stimuli_output;
        private string csvBrowsingLinksFilePath;
        private string screenVideoFilePath;

        // last address written to the page's _urls.csv
        private string lastUrlValue;

        private DateTime lastRecScreenTime;

        /// <param name="recUser">The recorder user from the test's survey arguments, shown to the
        /// tester with <paramref name="recPass"/> for logging in to the recorded pages.</param>
        public WebTaskRecorderMediaDialog(List<XmlElement> imageElements, string path, string resultsPath, int startIndex,
            string outputName, WebCamReader camReader, bool recordVideo, bool recordAudio, bool eyeGaze,
            bool emotionDetection, int _screenWidth, int _screenHeight, string recUser, string recPass)
            : base(resultsPath, startIndex, camReader, recordVideo, recordAudio, eyeGaze, emotionDetection, _screenWidth, _screenHeight)
        {
            InitializeComponent();

            pageElementList = imageElements;

            if (recUser.Length > 0 || recPass.Length > 0)
            {
                credentialsLabel.Text = "User: " + recUser + "    Password: " + recPass;
            }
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
            writeEyegazeToCsvSync = true;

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
            writeEyegazeToCsvSync = false;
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
            bool screenRecording = false;

            try
            {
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
                        switchRecordings(recVideo, recAudio);
                    }

                    // Frames are analysed only while attempts remain.
                    if ((((InfoMediaDialog)Owner).BasicUserAttemptCount < Properties.Settings.Default.basic_user_max_attempt_count)
                        && ((_eyeGaze == 1) || (_emotionDetection == 1)))
                    {
                        analyzeFrame();
                    }

                    recordFrame();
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
                    stopRecordings();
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
        #endregion

        #region Form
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

            algoThread = createThread(analyzeOnline);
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
                browser.DetachOnFrameLoadEnd(browser_FrameLoadEnd, null, null);
                browser.Dispose();
            }
        }

        // write data to log
        public void logWebRecorderTask(string filePath, string taskName, DateTime _start_time, double _image_quality_min,
            double _image_quality_sum, int _image_quality_count, double _head_movement_max, double _head_movement_sum,
            int _head_movement_count, double _head_size_ratio_max, double _head_size_ratio_sum, int _head_size_ratio_count,
            string _error)
        {
            logTask("WEBRECORDERTASK: ", filePath, taskName, _start_time, _image_quality_min, _image_quality_sum, _image_quality_count,
                _head_movement_max, _head_movement_sum, _head_movement_count, _head_size_ratio_max, _head_size_ratio_sum,
                _head_size_ratio_count, _error);
        }
        #endregion
    }
}
