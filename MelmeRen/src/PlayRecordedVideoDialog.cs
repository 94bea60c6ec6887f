/*
 * Plays a recorded video file frame by frame in a picture box, using a background thread, and lets
 * a click pause or resume it. The constructor opens the file through OpenCVCamera and gets its
 * width, height and frame rate. Shown starts the thread, which pulls frames until asked to stop or
 * until no frame comes back, and hands each one to the UI thread. The flags videoStopped and
 * clickAndStop are shared by the UI and playback threads under lock(this). The capture is released
 * either by the thread's finally block or, while paused, by FormClosing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace MelmeRen
{
    public partial class PlayRecordedVideoDialog : Form
    {
        /// <summary>
        /// Lets setImage call itself again on the UI thread.
        /// </summary>
        private delegate void SetImageDelegate(PictureBox picBox, Image image);

        private Thread recVideoThread;

        private string videoPath;

        /// <summary>
        /// Set to true to ask the playback loop to end; the loop reads it through videoStoppedSync.
        /// </summary>
        private bool videoStopped;

        private bool videoStoppedSync
        {
            get
            {
                lock (this)
                {
                    return videoStopped;
                }
            }
        }

        /// <summary>
        /// True when the stop came from a click, so the ending thread keeps the capture open and a
        /// resumed thread goes on reading from it.
        /// </summary>
        private bool clickAndStop;

        private bool clickAndStopSync
        {
            get
            {
                lock (this)
                {
                    return clickAndStop;
                }
            }
        }

        private int videoWidth;

        private int videoHeight;

        private double fps;

        public PlayRecordedVideoDialog(string path)
        {
            InitializeComponent();
            videoStopped = false;
            clickAndStop = false;
            videoPath = path;
            videoWidth = 0;
            videoHeight = 0;
            fps = 0.0;
  
            // The capture is opened before any thread exists and fills width, height and fps by
            // ref; playback only begins in Shown.
            OpenCVCamera.createCaptureFileVideo(videoPath, ref videoWidth, ref videoHeight, ref fps);
            recVideoThread = new Thread(playVideo);
            recVideoThread.IsBackground = true;
        }

        private void playVideo() 
        {
            try
            {
                if (videoPath != null)
                {
                    int rc = 0;
                    // An rc of 0 means a frame was returned; any other value ends the loop, as a
                    // stop request also does.
                    IntPtr imageData = OpenCVCamera.queryFrameVideo(ref rc);
                    Bitmap frame = null;
                    while ((!videoStoppedSync) && (rc == 0))
                    {
                        // 24 bits per pixel gives 3 bytes per pixel with no row padding, so a
                        // frame 640 pixels wide is read as rows of 1920 bytes.
                        frame = new Bitmap(videoWidth, videoHeight, videoWidth * 3, PixelFormat.Format24bppRgb, imageData);
                        setImage(recVideoPictureBox, frame);
                        // The wait is slightly shorter than one frame period: at 25 fps it is 1000
                        // / 27 = 37 ms rather than 40, and at 0 fps it is 500 ms.
                        int delay = (int)(1000.0 / (fps + 2.0));
                        Thread.Sleep(delay);
                        imageData = OpenCVCamera.queryFrameVideo(ref rc);
                    }
                }
                else
                {
                    MessageBox.Show(this, Properties.Resources.playRecordedVideo_warning, Properties.Resources.warning_caption, MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // The error is shown over a new topmost form and is also appended, with a
                // timestamp and stack trace, to the configured errors log file.
                MessageBox.Show(new Form { TopMost = true }, ex.Message, Properties.Resources.error_caption, MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                System.IO.File.AppendAllText(Properties.Settings.Default.errorsLogFileName, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " +
                                                                                            ex.Message + " " + ex.StackTrace + System.Environment.NewLine);
            }
            finally
            {
                // A click pause skips this step. A natural end, an error or a close request
                // releases the capture and closes the dialog, because FormClosing clears
                // clickAndStop.
                if (!clickAndStop)
                {
                   OpenCVCamera.disposeCaptureVideo();
                   disposeDialog();
                }
            }
        }

        private void setImage(PictureBox picBox, Image image)
        {
            if (picBox.InvokeRequired)
            {
                SetImageDelegate d = new SetImageDelegate(setImage);
                this.Invoke(d, new object[] { picBox, image });
            }
            else
            {
                // Each frame is a new bitmap; the one it replaces is released.
                Image previous = picBox.Image;
                picBox.Image = image;
                picBox.Refresh();
                if (previous != null)
                    previous.Dispose();
            }
        }

        private delegate void DisposeDialogDelegate();

        /// <summary>
        /// Marks playback stopped before closing, so the Close it triggers passes FormClosing
        /// instead of being cancelled again.
        /// </summary>
        private void disposeDialog()
        {
            if (this.InvokeRequired)
            {
                DisposeDialogDelegate d = new DisposeDialogDelegate(disposeDialog);
                this.Invoke(d);
            }
            else
            {
                // Closes rather than disposing itself, as WebCamTestDialog does; its caller
                // disposes it.
                lock (this)
                    videoStopped = true;
                Close();
            }
        }

        /// <summary>
        /// Closing during playback is deferred to the thread. When paused, the capture is released
        /// here. When playback has already finished, closing goes ahead with nothing else to do.
        /// </summary>
        private void PlayRecordedVideoDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!videoStoppedSync)
            {
                // Closing waits for the playback thread, whose finally releases the capture and
                // closes the dialog.
                e.Cancel = true;
                lock (this)
                {
                    videoStopped = true;
                    clickAndStop = false;
                }
            }
            else if (clickAndStopSync)
            {
                // Paused: the playback thread has ended and kept the capture, so it is released
                // here.
                OpenCVCamera.disposeCaptureVideo();
            }
        }

        /// <summary>
        /// A click while playing pauses playback. A click while paused starts a new thread only
        /// once the old one has ended; otherwise it is ignored.
        /// </summary>
        private void recVideoPictureBox_Click(object sender, EventArgs e)    
        {
            if (!videoStoppedSync)
            {
                lock (this)
                {
                    videoStopped = true;
                    clickAndStop = true;
                }
                Thread.Sleep(10);
            }
            else if (!recVideoThread.IsAlive)
            {
                // Resuming waits until the paused thread has ended, so only one thread plays.
                lock (this)
                {
                    videoStopped = false;
                    clickAndStop = false;
                }
                recVideoThread = new Thread(playVideo);
                recVideoThread.IsBackground = true;
                // The owner must be a Form1, or this cast throws. The new thread takes the owner's
                // chosen language unless it is "default", so resource messages shown from the
                // thread follow that language.
                string lang =((Form1)this.Owner).UniversalTestReader.GetLanguage();
                if (lang.CompareTo("default") != 0)
                {
                    CultureInfo ci = new CultureInfo(lang);
                    recVideoThread.CurrentCulture = ci;
                    recVideoThread.CurrentUICulture = ci;
                }
                recVideoThread.Start();
            }
        }

        /// <summary>
        /// The first thread starts only once the window is shown, so its frames always have a
        /// visible picture box to go to.
        /// </summary>
        private void PlayRecordedVideoDialog_Shown(object sender, EventArgs e)
        {
            recVideoThread.Start();
        }
    }
}
