using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace MelmeRen
{
    /// <summary>
    /// Full-screen calibration. Shown starts one background thread that shows the calibration
    /// points one at a time, each at the centre of its grid cell, and hands every webcam frame
    /// taken while a point is up to TesterAlgo.addCalibrationFrame. ProgressBarDialog's
    /// doCalibrate, which the caller runs next, calibrates from these samples. A point stays for
    /// its timeout or, in clickable mode, until it is clicked.
    /// </summary>
    public partial class CalibrationMediaDialog : Form
    {
        private const int CP_NOCLOSE_BUTTON = 0x200;

        // Radius of the dot drawn for a point without an image, and how far around the drawn
        // point a click still counts in clickable mode.
        private const int DOT_RADIUS = 10;
        private const int CLICK_MARGIN = 20;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams baseParams = base.CreateParams;
                // CS_NOCLOSE (0x200) disables the window's close command, so the user cannot close
                // the dialog while the worker thread runs.
                baseParams.ClassStyle |= CP_NOCLOSE_BUTTON;
                return baseParams;
            }
        }

        private SynchronizationContext synchronizationContext;
        private int screenWidth, screenHeight;
        private string localPath;
        private string recVideoFilePath;
        private string recAudioFilePath;
        // Kept as the caller gives it; nothing here authenticates.
        private string insightCode;
        private WebCamReader webCamReader;
        private WebCamReader webCamReaderSync { get { lock (this) { return webCamReader; } } }
        private List<XmlElement> calibElementList;
        private Point calibGridDimension;
        private int calibPointX, calibPointY;        // calibration point in screen coordinates
        private bool clickable, recordVideo, recordAudio;
        private bool dummyMode;
        private int log_errors;
        private Thread calibThread;

        // Area of the point on screen; in clickable mode a click inside it ends the point.
        private Rectangle pointArea;
        private bool pointClicked;
        private bool pointClickedSync { get { lock (this) { return pointClicked; } } }

        private string errMessage;
        public string errorMessage { get { lock (this) { return errMessage; } } set { lock (this) { errMessage = value; } } }
        private string warnMessage;
        public string warningMessage { get { lock (this) { return warnMessage; } } set { lock (this) { warnMessage = value; } } }

        // Number of frames the eye tracker took as calibration samples.
        private int creditCount;
        public int CreditCount { get { return creditCount; } }

        // log calibration
        public DateTime start_time;
        public double image_quality_start;
        public double image_quality_min;
        public double image_quality_sum;
        public int image_quality_count;
        public double head_movement_max;
        public double head_movement_sum;
        public int head_movement_count;
        public double head_size_ratio_max;
        public double head_size_ratio_sum;
        public int head_size_ratio_count;

        public CalibrationMediaDialog(List<XmlElement> calibElements, string localPath, string localResultsPath, string output,
            Point gridDimension, WebCamReader webCamReader, string insightCode, bool clickable, bool recordVideo,
            bool recordAudio, bool eyeGaze, bool emotionDetection, int screenWidth, int screenHeight)
        {
            InitializeComponent();

            // Captured after InitializeComponent, on the UI thread; the worker sends the points
            // and Close through it.
            synchronizationContext = SynchronizationContext.Current;

            this.screenWidth = screenWidth;
            this.screenHeight = screenHeight;
            pictureBox1.Width = screenWidth;
            pictureBox1.Height = screenHeight;
            pictureBox1.Location = new Point(0, 0);

            this.localPath = localPath;
            calibElementList = calibElements;
            calibGridDimension = gridDimension;
            this.webCamReader = webCamReader;
            this.insightCode = insightCode;
            this.clickable = clickable;
            this.recordVideo = recordVideo;
            this.recordAudio = recordAudio;

            recVideoFilePath = localResultsPath + "\\" + output + ".avi";
            recAudioFilePath = localResultsPath + "\\" + output + "_audio.wav";

            // Passed as an int flag to every TesterAlgo call.
            log_errors = (Properties.Settings.Default.debug_mode ? 1 : 0);

            errMessage = "";
            warnMessage = "";
            creditCount = 0;

            start_time = DateTime.Now;
            image_quality_start = 0;
            // Starts high so the first sample replaces it. With no samples it stays 1000 and is
            // logged as such.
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

        #region THREAD_CALLBACKS
        private void CloseForm(object state)
        {
            lock (this)
            {
                Close();
            }
        }

        private void SetImage(object calibImg)
        {
            lock (this)
            {
                pictureBox1.Image = (Bitmap)calibImg;
                pictureBox1.Refresh();
            }
        }
        #endregion

        /// <summary>
        /// Shows each point and samples the webcam while it is up. Any non-zero code from the eye
        /// tracker ends the run as a warning; a missing frame or a lost camera as an error. Below
        /// the attempt limit every frame goes to the eye tracker; in dummy mode the points are only
        /// shown. Recording, when asked for, covers the whole calibration.
        /// </summary>
        private void calibrate(object xmlList)
        {
            List<XmlElement> list = (List<XmlElement>)xmlList;
            AudioRecorder audioRec = new AudioRecorder();

            double image_quality = 0.0, head_movement = 0.0, head_size_ratio = 0.0;

            try
            {
                if (recordVideo)
                {
                    webCamReaderSync.startRec(recVideoFilePath);
                }
                if (recordAudio)
                {
                    audioRec.startAudioRecording(recAudioFilePath);
                }

                for (int i = 0; webCamReaderSync.CamOk && i < list.Count; i++)
                {
                    int timeout;
                    Image pointImg = processCalibrationElement(list[i], out timeout);

                    // A new bitmap per point, so the one on screen is never drawn on.
                    Bitmap calibImg = new Bitmap(screenWidth, screenHeight);
                    Rectangle drawn;
                    using (Graphics g = Graphics.FromImage(calibImg))
                    {
                        g.Clear(Color.White);
                        if (pointImg != null)
                        {
                            drawn = new Rectangle(calibPointX - pointImg.Width / 2, calibPointY - pointImg.Height / 2, pointImg.Width, pointImg.Height);
                            g.DrawImage(pointImg, drawn);
                        }
                        else
                        {
                            drawn = new Rectangle(calibPointX - DOT_RADIUS, calibPointY - DOT_RADIUS, 2 * DOT_RADIUS, 2 * DOT_RADIUS);
                            g.FillEllipse(Brushes.Red, drawn);
                        }
                    }
                    drawn.Inflate(CLICK_MARGIN, CLICK_MARGIN);
                    lock (this)
                    {
                        pointArea = drawn;
                        pointClicked = false;
                    }
                    synchronizationContext.Send(new SendOrPostCallback(SetImage), calibImg);

                    DateTime pointStartTime = DateTime.Now;
                    while (webCamReaderSync.CamOk && (clickable ? !pointClickedSync : DateTime.Now.Subtract(pointStartTime).TotalMilliseconds < timeout))
                    {
                        webCamReaderSync.nextImage();

                        if (dummyMode)
                        {
                            Thread.Sleep(10);
                        }
                        else
                        {
                            IntPtr imagePtr = webCamReaderSync.CurrentImagePtr;
                            if (imagePtr == IntPtr.Zero)
                            {
                                throw new Exception(Properties.Resources.webCamException);
                            }

                            int status = TesterAlgo.addCalibrationFrame(imagePtr, calibPointX, calibPointY, log_errors,
                                ref image_quality, ref head_movement, ref head_size_ratio);

                            // Collect data for logging; every analysed frame counts, whatever the
                            // code.
                            if (image_quality_count == 0)
                            {
                                image_quality_start = image_quality;
                            }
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
                            // Deviation of the ratio from 1.0, as the other dialogs keep it.
                            head_size_ratio_sum += Math.Abs(1.0 - head_size_ratio);
                            head_size_ratio_count++;
                            if (head_size_ratio_max < Math.Abs(1.0 - head_size_ratio) && head_size_ratio != 0)
                            {
                                head_size_ratio_max = Math.Abs(1.0 - head_size_ratio);
                            }

                            if (status != 0)
                            {
                                throw new TesterAlgoException(status);
                            }
                            creditCount++;
                        }

                        if (recordVideo)
                        {
                            webCamReaderSync.writeToAvi();
                        }
                    }
                }

                if (!webCamReaderSync.CamOk)
                {
                    errorMessage += Environment.NewLine + Properties.Resources.cameraDisconnectedError;
                }
            }
            catch (TesterAlgoException ex)
            {
                warningMessage += Environment.NewLine + ex.Message;
            }
            catch (Exception ex)
            {
                errorMessage += Environment.NewLine + ex.Message;
            }
            finally
            {
                try
                {
                    if (recordVideo)
                    {
                        webCamReaderSync.stopRec();
                    }
                    if (recordAudio)
                    {
                        audioRec.stopAudioRecording();
                    }
                }
                catch (Exception ex)
                {
                    errorMessage += Environment.NewLine + ex.Message;
                }
                synchronizationContext.Send(new SendOrPostCallback(CloseForm), null);
            }
        }

        private Point calculateCalibrationPoint(int x, int y)
        {
            // Points sit at the cell centres of a calibGridDimension grid, as in
            // TestCalibrationMediaDialog.
            int deltaX = pictureBox1.Width / calibGridDimension.X;
            int deltaY = pictureBox1.Height / calibGridDimension.Y;

            return new Point(deltaX * x + deltaX / 2, deltaY * y + deltaY / 2);
        }

        /// <summary>
        /// Reads one point: its image (src; none draws a dot), its timeout in seconds (not needed
        /// in clickable mode) and its grid cell (calibPointX, calibPointY), which becomes the current
        /// point. Any failure is replaced by an XmlException carrying the resource message.
        /// </summary>
        private Image processCalibrationElement(XmlElement calibElement, out int timeout)
        {
            try
            {
                Image image = null;
                string src = calibElement.GetAttribute("src");
                if (src.Length > 0)
                {
                    // Reading the bytes first leaves the file unlocked.
                    image = Image.FromStream(new MemoryStream(File.ReadAllBytes(localPath + "\\" + src)));
                }

                timeout = clickable ? 0 : Int32.Parse(calibElement.GetAttribute("timeout")) * 1000;

                Point calibrationPoint = calculateCalibrationPoint(Int32.Parse(calibElement.GetAttribute("calibPointX")),
                    Int32.Parse(calibElement.GetAttribute("calibPointY")));
                calibPointX = calibrationPoint.X;
                calibPointY = calibrationPoint.Y;

                return image;
            }
            catch (Exception)
            {
                throw new XmlException(Properties.Resources.xmlException_watch_attr);
            }
        }

        private void pictureBox1_MouseClick(object sender, MouseEventArgs e)
        {
            lock (this)
            {
                if (clickable && pointArea.Contains(e.Location))
                {
                    pointClicked = true;
                }
            }
        }

        /// <summary>
        /// Owner must be an InfoMediaDialog; the cast throws otherwise.
        /// </summary>
        private void CalibrationMediaDialog_Shown(object sender, EventArgs e)
        {
            string locCulture = ((InfoMediaDialog)Owner).UniversalTestRdr.GetLanguage();

            // At or above the attempt limit the points are only shown: no sample is taken.
            dummyMode = ((InfoMediaDialog)Owner).BasicUserAttemptCount >= Properties.Settings.Default.basic_user_max_attempt_count;

            calibThread = new Thread(calibrate);
            calibThread.IsBackground = true;

            // The worker takes the test language as its culture, so the resource messages it adds
            // follow it. "default" leaves the inherited culture.
            if (locCulture.CompareTo("default") != 0)
            {
                CultureInfo culture = new CultureInfo(locCulture);
                calibThread.CurrentCulture = culture;
                calibThread.CurrentUICulture = culture;
            }
            calibThread.Start(calibElementList);
        }

        private static double mean(double sum, int count)
        {
            // Falls back to 0 when nothing was counted, avoiding a division by zero.
            return count > 0 ? sum / count : 0;
        }

        //log calibration
        public void logCalibration(string filePath, string calibName, DateTime _start_time, double _image_quality_start,
            double _image_quality_min, double _image_quality_sum, int _image_quality_count, double _head_movement_max,
            double _head_movement_sum, int _head_movement_count, double _head_size_ratio_max, double _head_size_ratio_sum,
            int _head_size_ratio_count, double _calib_RE_mean, int _calib_RE_outliers_count, string _error)
        {
            // Same block as the other dialogs' logs: times use "dd.MM.yyyy HH-mm-ss"; the numbers
            // are formatted with the calling thread's culture.
            File.AppendAllText(filePath,
                Environment.NewLine +
                "CALIBRATION: " + calibName + Environment.NewLine +
                "Start time: " + _start_time.ToString("dd.MM.yyyy HH-mm-ss") + Environment.NewLine +
                "End time: " + DateTime.Now.ToString("dd.MM.yyyy HH-mm-ss") + Environment.NewLine +
                "Image quality start value: " + _image_quality_start + Environment.NewLine +
                "Image quality minimum value: " + _image_quality_min + Environment.NewLine +
                "Image quality mean value: " + mean(_image_quality_sum, _image_quality_count) + Environment.NewLine +
                "Head movement maximum value: " + _head_movement_max + Environment.NewLine +
                "Head movement mean value: " + mean(_head_movement_sum, _head_movement_count) + Environment.NewLine +
                "Head size ratio maximum value: " + _head_size_ratio_max + Environment.NewLine +
                "Head size ratio mean value: " + mean(_head_size_ratio_sum, _head_size_ratio_count) + Environment.NewLine +
                "Calibration RE mean value: " + _calib_RE_mean + Environment.NewLine +
                "Calibration RE outliers count: " + _calib_RE_outliers_count + Environment.NewLine +
                "Error: " + _error + Environment.NewLine);
        }
    }
}
