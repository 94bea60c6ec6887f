/*
 * Provides a camera test dialog that previews frames and can record them. Play starts a background
 * thread running playWebCam, which opens a WebCamReader, shows each frame in the picture box and
 * writes frames while recording. That thread and the UI share isWebCameraStreaming and stopClicked
 * under lock(this): clearing isWebCameraStreaming ends the frame loop, and stopClicked decides
 * whether the thread's exit also closes the dialog. Calls from the frame thread or timer threads
 * into controls go through Invoke helpers. Record switches the reader's video writer on or off and
 * runs a 500 ms timer that flips the button image.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using MelmeRen;
using System.Runtime.ExceptionServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security;
using System.Security.Permissions;
using System.Globalization;
using System.Runtime.InteropServices.ComTypes;


namespace MelmeRen
{
    public class WebCamTestDialog : Form
    {
        /// <summary>
        /// These delegates let setImage, recButtonBlink and disposeDialog re-invoke themselves on
        /// the UI thread.
        /// </summary>
        delegate void SetImageDelegate(PictureBox picBox, Image image);
        delegate void recButtonBlinkDelegate(object o);
        delegate void DisposeDialogDelegate();


        /// <summary>
        /// True while the frame loop should run; the frame thread sets it from WebCamStarted, and
        /// Stop or closing clears it.
        /// </summary>
        bool isWebCameraStreaming;
        /// <summary>
        /// Toggled on each timer tick to choose the next record-button image.
        /// </summary>
        bool blink;
        /// <summary>
        /// Created for each recording and disposed when recording stops.
        /// </summary>
        System.Threading.Timer recBlinkTimer;
        Thread webCamVideoThread;
        WebCamReader webCamReader;


        bool isWebCameraStreamingSync
        {
            get
            {
                lock (this)
                    return isWebCameraStreaming;
            }
        }

        /// <summary>
        /// True after Stop, so the frame thread's exit releases the camera but leaves the dialog
        /// open.
        /// </summary>
        bool stopClicked;

        bool stopClickedSync
        {
            get
            {
                lock (this)
                    return stopClicked;
            }
        }


        public WebCamTestDialog()
        {
            InitializeComponent();

            isWebCameraStreaming = false;

            stopButton.Enabled = false;
            recButton.Enabled = false;
            stopClicked = false;


        }


        /// <summary>
        /// Invoke blocks the frame thread until the picture box is updated, so frames are shown one
        /// at a time; Refresh paints at once instead of waiting for the message loop.
        /// </summary>
        void setImage(PictureBox picBox, Image image)
        {
            if (picBox.InvokeRequired)
            {
                SetImageDelegate a = new SetImageDelegate(setImage);
                this.Invoke(a, new object[] {picBox, image});
            }
            else
            {
                picBox.Image = image;
                picBox.Refresh();
            }
            
        }

        /// <summary>
        /// Runs on a thread-pool timer thread, hence the Invoke; with blink starting false, the
        /// first tick shows rec_1 and later ticks alternate with rec.
        /// </summary>
        void recButtonBlink(object o) {
            if (recButton.InvokeRequired)
            {
                recButtonBlinkDelegate a = new recButtonBlinkDelegate(recButtonBlink);
                this.Invoke(a, new object[] {o});
            }
            else 
            {
                if (blink)
                {
                    recButton.Image = Properties.Resources.rec;
                    blink = false;
                }
                else 
                {
                    recButton.Image = Properties.Resources.rec_1;
                    blink = true;
                }
                recButton.Refresh();
            }  
        }

        /// <summary>
        /// Closing must run on the UI thread, so calls from the frame thread are marshalled there.
        /// The dialog closes rather than disposing itself, since a modal dialog disposed without
        /// closing leaves its owner disabled under Mono; its caller disposes it.
        /// </summary>
        void disposeDialog() {
            if (this.InvokeRequired)
            {
                DisposeDialogDelegate d = new DisposeDialogDelegate(disposeDialog);
                this.Invoke(d);
            }
            else
               Close();

        }

        /// <summary>
        /// Body of the frame thread. The streaming flag is copied into a local under the lock each
        /// pass, so the loop ends on the pass after Stop or closing clears it. Errors from opening
        /// the reader, such as no camera or a rejected resolution, reach the handlers below.
        /// </summary>
        void playWebCam() {

            try
            {

                webCamReader = new WebCamReader(Properties.Settings.Default.webCamId);

                Bitmap bmp = null;
                bool isWebCameraStreamingTmp = webCamReader.WebCamStarted;
                lock (this)
                    isWebCameraStreaming = webCamReader.WebCamStarted;

                while (isWebCameraStreamingTmp)
                {
                    webCamReader.nextImage();
                    bmp = webCamReader.getWebCamShot();
                    if (bmp != null)
                        setImage(webCamPictureBox, bmp);
                    // Writes only while recording; writeToAvi checks again under the reader's
                    // lock.
                    if (webCamReader.RecStarted)
                        webCamReader.writeToAvi();

                    lock (this)
                        isWebCameraStreamingTmp = isWebCameraStreaming;
                }


            }
            catch (ThreadAbortException)
            {


            }
            catch (WebCamReaderException e)
            {
                // Warning-type exceptions get the warning caption and icon; every other type is
                // shown as an error.
                if (e.MessageType == WebCamReaderException.ErrorType.WARNING)
                    MessageBox.Show(e.Message, Properties.Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else
                    MessageBox.Show(e.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The capture is released on every exit; Play opens it again. After Stop the
                // dialog stays open for another Play. Closing the form or an error closes the
                // dialog.
                if (webCamReader != null)
                    webCamReader.closeWebCamStream();
                if (!stopClickedSync)
                {
                    disposeDialog();
                }

            }

        }

        private void playButton_Click(object sender, EventArgs e)
        {
            // Play waits until the stopped frame thread has ended, so it can't close the new
            // reader or the dialog.
            if (webCamVideoThread != null && webCamVideoThread.IsAlive)
                return;
            // A background thread does not keep the process alive if the app exits while frames
            // stream.
            webCamVideoThread = new Thread(new ThreadStart(playWebCam));
            webCamVideoThread.IsBackground = true;

            // Owner must be a Form1, or the cast throws. The frame thread takes the owner's
            // language so messages it shows use that culture; "default" leaves the thread's
            // culture unchanged.
            string currLang = ((Form1)Owner).UniversalTestReader.GetLanguage();
            if (currLang.CompareTo("default") != 0)
            {
                
                CultureInfo culture = new CultureInfo(currLang);
                webCamVideoThread.CurrentCulture = culture;
                webCamVideoThread.CurrentUICulture = culture;
            }
            webCamVideoThread.Start();

            // Reset so that the end of this run closes the dialog unless Stop is pressed again.
            lock (this)
                stopClicked = false;
            playButton.Enabled = false;
            stopButton.Enabled = true;
            recButton.Enabled = true;
        }

        /// <summary>
        /// Stops recording first so the writer is disposed before streaming ends. stopClicked makes
        /// the frame thread's finally release the camera without closing the dialog; Play stays
        /// refused until that thread has ended.
        /// </summary>
        private void stopButton_Click(object sender, EventArgs e)
        {
            if (webCamReader != null)
            {
                if (webCamReader.RecStarted)
                {
                    webCamReader.stopRec();
                    if (recBlinkTimer != null)
                        recBlinkTimer.Dispose();
                    recButton.Image = Properties.Resources.rec_0;
                    recButton.Refresh();
                }
                if (isWebCameraStreamingSync)
                {
                    lock (this)
                    {
                        isWebCameraStreaming = false;
                        stopClicked = true;
                    }

                    Thread.Sleep(10);

                    playButton.Enabled = true;
                    recButton.Enabled = false;
                    stopButton.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Acts only while streaming: a running recording is stopped and the button image reset,
        /// otherwise a save dialog with an overwrite prompt picks the file and recording starts.
        /// </summary>
        private void recButton_Click(object sender, EventArgs e)
        {
            if (webCamReader != null && isWebCameraStreamingSync)
            {
                if (webCamReader.RecStarted)
                {
                    webCamReader.stopRec();
                    recBlinkTimer.Dispose();
                    recButton.Image = Properties.Resources.rec_0;
                    recButton.Refresh();
                    
                }
                else
                {
                    SaveFileDialog dlg = new SaveFileDialog();
                    dlg.FileName = "testVideo.avi";
                    dlg.OverwritePrompt = true;
                    dlg.Filter = "AVI files (*.avi)|*.avi|All files (*.*)|*.*";
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        webCamReader.startRec(dlg.FileName);
                        recButton.Image = Properties.Resources.rec;
                        // A due time of 0 fires the first blink at once, then every 500 ms.
                        recBlinkTimer = new System.Threading.Timer(new TimerCallback(recButtonBlink), null, 0, 500);
                    }
                }
            }
        }

        /// <summary>
        /// While frames stream, closing is cancelled and only the flag is cleared. With stopClicked
        /// false, the frame thread's finally then closes the dialog. Without a streaming thread,
        /// or with no reader yet, the form closes normally.
        /// </summary>
        private void WebCamTestDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            
            if (webCamReader != null)
            {
                if (webCamReader.RecStarted)
                {
                    webCamReader.stopRec();

                    if (recBlinkTimer != null)
                        recBlinkTimer.Dispose();
                }

                if (isWebCameraStreamingSync)
                {
                    e.Cancel = true;
                    lock (this)
                    {
                        isWebCameraStreaming = false;
                        stopClicked = false;
                    }

                }
            }

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Button recButton;
        private System.Windows.Forms.Button stopButton;
        private System.Windows.Forms.Button playButton;
        private System.Windows.Forms.PictureBox webCamPictureBox;

        /// <summary>
        /// Lays out the three buttons and the picture box from resources, sets the button images,
        /// and wires the Click handlers and FormClosing.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebCamTestDialog));
            this.recButton = new System.Windows.Forms.Button();
            this.stopButton = new System.Windows.Forms.Button();
            this.playButton = new System.Windows.Forms.Button();
            this.webCamPictureBox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.webCamPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // recButton
            // 
            this.recButton.AccessibleDescription = null;
            this.recButton.AccessibleName = null;
            resources.ApplyResources(this.recButton, "recButton");
            this.recButton.BackgroundImage = null;
            this.recButton.Font = null;
            this.recButton.Image = Properties.Resources.rec_0;
            this.recButton.Name = "recButton";
            this.recButton.UseVisualStyleBackColor = true;
            this.recButton.Click += new System.EventHandler(this.recButton_Click);
            // 
            // stopButton
            // 
            this.stopButton.AccessibleDescription = null;
            this.stopButton.AccessibleName = null;
            resources.ApplyResources(this.stopButton, "stopButton");
            this.stopButton.BackgroundImage = null;
            this.stopButton.Font = null;
            this.stopButton.Image = Properties.Resources.stop;
            this.stopButton.Name = "stopButton";
            this.stopButton.UseVisualStyleBackColor = true;
            this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
            // 
            // playButton
            // 
            this.playButton.AccessibleDescription = null;
            this.playButton.AccessibleName = null;
            resources.ApplyResources(this.playButton, "playButton");
            this.playButton.BackgroundImage = null;
            this.playButton.Font = null;
            this.playButton.Image = Properties.Resources.play;
            this.playButton.Name = "playButton";
            this.playButton.UseVisualStyleBackColor = true;
            this.playButton.Click += new System.EventHandler(this.playButton_Click);
            // 
            // webCamPictureBox
            // 
            this.webCamPictureBox.AccessibleDescription = null;
            this.webCamPictureBox.AccessibleName = null;
            resources.ApplyResources(this.webCamPictureBox, "webCamPictureBox");
            this.webCamPictureBox.BackgroundImage = null;
            this.webCamPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.webCamPictureBox.Font = null;
            this.webCamPictureBox.ImageLocation = null;
            this.webCamPictureBox.Name = "webCamPictureBox";
            this.webCamPictureBox.TabStop = false;
            // 
            // WebCamTestDialog
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = null;
            this.Controls.Add(this.recButton);
            this.Controls.Add(this.stopButton);
            this.Controls.Add(this.playButton);
            this.Controls.Add(this.webCamPictureBox);
            this.Font = null;
            this.Icon = null;
            this.Name = "WebCamTestDialog";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WebCamTestDialog_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.webCamPictureBox)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
