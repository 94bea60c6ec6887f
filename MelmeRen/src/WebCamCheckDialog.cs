/*
 * Runs a live webcam check. A background thread reads frames from the WebCamReader and has
 * TesterAlgo rate the face quality of each one. It then pushes the picture and four red/green
 * indicator panels onto the UI thread through the SynchronizationContext captured in the
 * constructor. The Shown handler sizes the dialog against its owner, which must be an
 * InfoMediaDialog, scales the controls and starts the thread. button1 clears the shared started
 * flag and logs each red indicator, and the thread's finally block then closes the form. The
 * designer sizes, locations and fonts recorded in the constructor are the baseline that every
 * rescale works from and falls back to.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MelmeRen.Properties;

namespace MelmeRen
{
    public partial class WebCamCheckDialog : Form
    {
        /// <summary>
        /// Win32 window-class style CS_NOCLOSE, which disables the title-bar close button and the
        /// Close item of the system menu, so the user ends the check through button1.
        /// </summary>
        private const int CP_NOCLOSE_BUTTON = 0x200;
        /// <summary>
        /// Takes the class styles the base form would register and adds the no-close style, keeping
        /// every other style bit.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams myCp = base.CreateParams;
                myCp.ClassStyle = myCp.ClassStyle | CP_NOCLOSE_BUTTON;
                return myCp;
            }
        }

        /// <summary>
        /// Captured on the thread that constructs the form, expected to be the UI thread.
        /// webCamPlay uses its Send to run every control update and the final Close there.
        /// </summary>
        private readonly SynchronizationContext synchronizationContext;
    
        /// <summary>
        /// Loop condition of the worker thread. It is set true once the test engine is initialized
        /// and set false by button1, which ends the loop after the frame in progress.
        /// </summary>
        private bool videoStarted;
        /// <summary>
        /// Both accessors lock the form instance, so the UI thread's write and the worker thread's
        /// reads go through the same monitor.
        /// </summary>
        private bool IsVideoStarted
        {
            get
            {
                lock (this) { return videoStarted; }
            }
            set
            {
                lock (this) { videoStarted = value; }
            }
        }

        /// <summary>
        /// Shared by the worker loop and the zoom buttons, and assigned only in the constructor.
        /// </summary>
        private WebCamReader webCamReader;
        /// <summary>
        /// Locked read of the reader, used from both the worker thread and the UI thread.
        /// </summary>
        private WebCamReader webCamReaderSync
    {
            get
            {
                lock (this) { return webCamReader; }
            }
        }

        /// <summary>
        /// True when the latest analysed frame had all six quality flags at zero. It stays false
        /// until the first frame has been rated, and only the worker thread writes it.
        /// </summary>
        private bool allGreen;
        public bool IsAllGreen
        {
            get
            {
                lock (this) { return allGreen; }
            }
        }


        /// <summary>
        /// Baseline geometry and fonts as InitializeComponent laid them out. Every proportional
        /// rescale divides by these values, and the fallback path restores them.
        /// </summary>
        private Size formSize, clientSizeRect;
        private Size bt1Size, bt2Size, bt3Size, gb1Size, wcpbSize;
        private Size lab1Size, lab4Size, lab5Size, lab6Size;
        private Size panFSSize, panFISize, panBSize, panCNSize;
        private Point bt1Loc, bt2Loc, bt3Loc, gb1Loc, wcpbLoc;
        private Point lab1Loc, lab4Loc, lab5Loc, lab6Loc;
        private Point panFSLoc, panFILoc, panBLoc, panCNLoc;
        private Font bt1Font, bt2Font, bt3Font;
        private Font lab1Font, lab4Font, lab5Font, lab6Font;
        private Font gb1Font;

        /// <summary>
        /// The baseline must be recorded right after InitializeComponent and before any resize,
        /// because later scaling is always computed from these first values and never from the
        /// current ones.
        /// </summary>
        public WebCamCheckDialog(WebCamReader camReader)
        {
            InitializeComponent();
            formSize = this.Size;
            clientSizeRect = this.ClientRectangle.Size;
            bt1Size = button1.Size;
            bt2Size = button2.Size;
            bt3Size = button3.Size;
            gb1Size = groupBox1.Size;
            wcpbSize = webCamPictureBox.Size;
            lab1Size = label1.Size;
            lab4Size = label4.Size;
            lab5Size = label5.Size;
            lab6Size = label6.Size;
            panFSSize = panelFACE_SIZE_AND_POSITION.Size;
            panFISize = panelFACE_ILLUMINATION.Size;
            panBSize = panelBACKLIGHT.Size;
            panCNSize = panelCAMERA_NOISE.Size;
            bt1Loc = button1.Location;
            bt2Loc = button2.Location;
            bt3Loc = button3.Location;
            gb1Loc = groupBox1.Location;
            wcpbLoc = webCamPictureBox.Location;
            lab1Loc = label1.Location;
            lab4Loc = label4.Location;
            lab5Loc = label5.Location;
            lab6Loc = label6.Location;
            panFSLoc = panelFACE_SIZE_AND_POSITION.Location;
            panFILoc = panelFACE_ILLUMINATION.Location;
            panBLoc = panelBACKLIGHT.Location;
            panCNLoc = panelCAMERA_NOISE.Location;
            bt1Font = button1.Font;
            bt2Font = button2.Font;
            bt3Font = button3.Font;
            lab1Font = label1.Font;
            lab4Font = label4.Font;
            lab5Font = label5.Font;
            lab6Font = label6.Font;
            gb1Font = groupBox1.Font;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.webCamReader = camReader;
            // Stays disabled until webCamPlay has initialized the engine and set the started flag,
            // so a click cannot be overwritten by that later true.
            this.button1.Enabled = false;
            // Black 640x480 placeholder with "Loading..." drawn at fixed offsets from the centre.
            // It is shown until the first frame replaces it.
            Bitmap bmp = new Bitmap(640, 480);
            Graphics gr = Graphics.FromImage(bmp);
            gr.FillRectangle(Brushes.Black, 0, 0, bmp.Width, bmp.Height);
            gr.DrawString("Loading...", new Font("Tahoma", 50), Brushes.GreenYellow, new PointF(bmp.Width / 2 - 140, bmp.Height / 2 - 25));
            webCamPictureBox.Image = bmp;
            allGreen = false;
            // The form is created on the UI thread, so Current is the WinForms context installed
            // once InitializeComponent has created controls.
            synchronizationContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// Worker-thread body started from the Shown handler. Whether it ends by button1 clearing
        /// the flag or by an exception, its finally block cleans up the engine and closes the
        /// dialog.
        /// </summary>
        private void webCamPlay()
        {
            try {
                // Initializes face testing with the owner's results path, a 640x480 frame size,
                // the "data//" folder and the live quality threshold setting. If this throws, the
                // loop never runs, button1 stays disabled, the error is shown and the form closes.
                TesterAlgo.InitializeTestFace(((InfoMediaDialog)Owner).LocalResultsPath, 640, 480, "data//", Settings.Default.image_min_quality_live);
                // Set before the button can be clicked, so a click's false is never overwritten.
                IsVideoStarted = true;
                // Send blocks until the UI thread has enabled the button, so a click is possible
                // only after the flag is already true.
                synchronizationContext.Send(delegate { button1.Enabled = true; }, null);
                Bitmap bmp = null;
                IntPtr curPtr;
                int error1 = 0;
                int error2 = 0;
                int error3 = 0;
                int error4 = 0;
                int error5 = 0;
                int error6 = 0;
                // Each pass advances the reader, hands the current frame pointer to the quality
                // check (which writes the six flags through ref), and only then fetches the bitmap
                // to display.
                while (IsVideoStarted) {
                    webCamReaderSync.nextImage();
                    curPtr = webCamReaderSync.CurrentImagePtr;
                    TesterAlgo.getFaceRectQuality(curPtr, ref error1, ref error2, ref error3, ref error4, ref error5, ref error6);
                    bmp = webCamReaderSync.getWebCamShot();
                    // Plain write from the worker thread, made before the UI update. IsAllGreen
                    // therefore can report a frame whose bitmap was null and never shown.
                    allGreen = (error1 == 0 && error2 == 0 && error3 == 0 && error4 == 0 && error5 == 0 && error6 == 0);
                    // A null bitmap skips the UI update for this pass. Because Send is
                    // synchronous, the closure reads this pass's bmp and flags before the next
                    // pass overwrites them.
                    if(bmp != null)
                        synchronizationContext.Send(delegate
                        {
                            webCamPictureBox.Image = bmp;
                            webCamPictureBox.Refresh();
                            // Flags four to six each drive one panel, and only the value 1 turns a
                            // panel red. The face panel below instead turns green only when flags
                            // one to three are all zero.
                            if (error4 == 1)
                            { panelFACE_ILLUMINATION.ForeColor = Color.Red; panelFACE_ILLUMINATION.BackColor = Color.Red; }
                            else
                            { panelFACE_ILLUMINATION.ForeColor = Color.Green; panelFACE_ILLUMINATION.BackColor = Color.Green; }
                            if (error5 == 1)
                            { panelBACKLIGHT.ForeColor = Color.Red; panelBACKLIGHT.BackColor = Color.Red; }
                            else
                            { panelBACKLIGHT.ForeColor = Color.Green; panelBACKLIGHT.BackColor = Color.Green; }
                            if (error6 == 1)
                            { panelCAMERA_NOISE.ForeColor = Color.Red; panelCAMERA_NOISE.BackColor = Color.Red; }
                            else
                            { panelCAMERA_NOISE.ForeColor = Color.Green; panelCAMERA_NOISE.BackColor = Color.Green; }
                            // The face size and position panel combines the first three flags, so
                            // any one of them being nonzero marks it red.
                            if (error1 == 0 && error2 == 0 && error3 == 0)
                            { panelFACE_SIZE_AND_POSITION.ForeColor = Color.Green; panelFACE_SIZE_AND_POSITION.BackColor = Color.Green; }
                            else
                            { panelFACE_SIZE_AND_POSITION.ForeColor = Color.Red; panelFACE_SIZE_AND_POSITION.BackColor = Color.Red; }
                        }, null);
                }
            } catch (ThreadAbortException) {
              
            } catch (WebCamReaderException ex) {
                // Reader failures are shown with a caption and icon chosen by their type. A
                // ThreadAbortException caught above is swallowed silently, so the finally block
                // still runs.
                if (ex.MessageType == WebCamReaderException.ErrorType.WARNING)
                    MessageBox.Show(ex.Message, Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else
                    MessageBox.Show(ex.Message, Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            } catch (Exception ex) {
                // Any other failure ends the loop with an error box shown from the worker thread
                // before the form closes.
                MessageBox.Show(ex.Message, Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
              try {
                // Engine cleanup runs however the loop ended. Its own failure is reported
                // separately, so the Close below still runs.
                TesterAlgo.CleanupLiveStream();
              }
              catch (Exception ex) {
                MessageBox.Show(ex.Message, Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
              }
              // Marshalled to the UI thread because the form must be closed there. Every exit of
              // the worker therefore ends the dialog.
              synchronizationContext.Send(delegate { this.Close(); }, null);
            }
        }

        /// <summary>
        /// Sizes the dialog from the owner's size, scales the controls to it and only then starts
        /// the frame thread.
        /// </summary>
        void WebCamCheckDialog_Shown(object sender, EventArgs e)
        { 
            int ownerWidth = ((InfoMediaDialog)Owner).Width, ownerHeight = ((InfoMediaDialog)Owner).Height;
            // Compares the owner's aspect with 832:676 using integer arithmetic. For an 800x800
            // owner, 800*832/676 = 984, and since 800 < 984 the width branch is chosen.
            if (ownerWidth < ownerHeight * 832 / 676)
            {
                // Width is 34% of the owner's width and height keeps the 348:467 designer ratio.
                // For an 800-wide owner that gives 272 x 365.
                Size = new Size(Convert.ToInt32(ownerWidth * 0.34), Convert.ToInt32(ownerWidth * 0.34 / 348.0 * 467));
                CenterToParent();
                // After centering on the owner, the dialog is raised by a quarter of its own
                // height.
                Location = new Point(Location.X, Location.Y - Convert.ToInt32(this.Height * 0.25)); 
            }
            else
            {
                // Height is 52% of the owner's height and width keeps the 348:467 ratio. For a
                // 1000x676 owner that gives 262 x 352.
                Size = new Size(Convert.ToInt32(ownerHeight * 0.52 * 348.0 / 467), Convert.ToInt32(ownerHeight * 0.52));
                CenterToParent();
                Location = new Point (Location.X, Location.Y - Convert.ToInt32(this.Height * 0.25));
            }
            // Setting Size above already raises Resize; this explicit call applies the same
            // scaling once more after the relocation.
            this.scaleControlsToForm();
            this.Refresh();

            //start webcam thread
            Thread myThread = new Thread(webCamPlay);
            // A background thread does not keep the process alive once the application's
            // foreground threads have ended.
            myThread.IsBackground = true;
            // Gives the worker thread the owner's chosen culture, so resource strings in its
            // message boxes match the interface. Any value other than "default" must be a culture
            // name that CultureInfo accepts, or this handler throws before the thread starts.
            string curLanguage = ((InfoMediaDialog)Owner).UniversalTestRdr.GetLanguage();
            if (curLanguage.CompareTo("default") != 0)
            {
                CultureInfo ci = new CultureInfo(curLanguage);
                myThread.CurrentCulture = ci;
                myThread.CurrentUICulture = ci;
            }
            myThread.Start();
        }

        /// <summary>
        /// Stops the check. The worker finishes its current pass, cleans up and closes the form,
        /// and meanwhile the button shows the closing text and cannot be pressed again.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            IsVideoStarted = false;
            button1.Enabled = false;
            button1.Text = Resources.webCamCheckDialog_closingButtonText;

            //log errors
            string logErrorFilePath = ((InfoMediaDialog)Owner).LocalResultsPath + "\\" + Settings.Default.warningsLogFileName;

            // Logs one timestamped line per indicator that is red. The panel colours are read on
            // the UI thread, where the worker's pending Send cannot run until this handler
            // returns, so they reflect the last frame already applied.
            if (panelFACE_ILLUMINATION.ForeColor == Color.Red)
                File.AppendAllText(logErrorFilePath, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " WebCam Check Dialog bad settings: FACE ILLUMINATION, webcam shot path: " + Environment.NewLine);
            if (panelBACKLIGHT.ForeColor == Color.Red)
                File.AppendAllText(logErrorFilePath, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " WebCam Check Dialog bad settings: BACKLIGHT " + Environment.NewLine);
            if (panelCAMERA_NOISE.ForeColor == Color.Red)
                File.AppendAllText(logErrorFilePath, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " WebCam Check Dialog bad settings: CAMERA NOISE " + Environment.NewLine);
            if (panelFACE_SIZE_AND_POSITION.ForeColor == Color.Red)
                File.AppendAllText(logErrorFilePath, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " WebCam Check Dialog bad settings: FACE SIZE AND POSITION " + Environment.NewLine);
        }

        /// <summary>
        /// Delegates to the shared reader. Both zoom buttons stay usable for as long as the form is
        /// open.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            webCamReaderSync.zoomOut();
        }

        private void button3_Click(object sender, EventArgs e)
        {
            webCamReaderSync.zoomIn();
        }

        /// <summary>
        /// Scales the designer font by the ratio of target height to designer height. For example,
        /// a 20-pixel label with a 10-point font gets 15 points at a target of 30. Results of zero
        /// or less become 1, because Font rejects sizes that are not positive.
        /// </summary>
        private void setMaxLabelFontSize(Label label, int labHeight, Size defaultSize, Font defaultFont)
        {
            float fontSize = labHeight * defaultFont.Size / defaultSize.Height;
            if (fontSize <= 0) fontSize = 1;
            label.Font = new Font(defaultFont.FontFamily, fontSize, defaultFont.Style);
        }

        /// <summary>
        /// Scales the designer font by the ratio of the current button height to the designer
        /// height, each reduced by 4. For example, a designer height of 24 with a 10-point font
        /// gives (34-4)*10/(24-4) = 15 points at a height of 34.
        /// </summary>
        private void setMaxButtonFontSize(Button button, Size defaultSize, Font defaultFont)
        {
            float fontSize = (button.Height - 4) * defaultFont.Size / (defaultSize.Height - 4);
            if (fontSize <= 0) fontSize = 1;
            button.Font = new Font(defaultFont.FontFamily, fontSize, defaultFont.Style);
        }

        /// <summary>
        /// Rescales every control in proportion to the new client size, always starting from the
        /// constructor's baseline rather than the current values.
        /// </summary>
        private void WebCamCheckDialog_Resize(object sender, EventArgs e)
        {
            Size newClientSize = this.ClientRectangle.Size;
            try
            {
                //resize              
                button1.Width = Convert.ToInt32(newClientSize.Width * bt1Size.Width / clientSizeRect.Width);
                // Heights follow the new widths so each control keeps its designer aspect ratio.
                // The products are integer divided before conversion, so the results truncate; for
                // example, 498*100/332 gives a width of exactly 150.
                button1.Height = Convert.ToInt32(button1.Width * bt1Size.Height / bt1Size.Width);
                button2.Width = Convert.ToInt32(newClientSize.Width * bt2Size.Width / clientSizeRect.Width);
                button2.Height = Convert.ToInt32(button2.Width * bt2Size.Height / bt2Size.Width);
                button3.Width = Convert.ToInt32(newClientSize.Width * bt3Size.Width / clientSizeRect.Width);
                button3.Height = Convert.ToInt32(button3.Width * bt3Size.Height / bt3Size.Width);
                webCamPictureBox.Width = Convert.ToInt32(newClientSize.Width * wcpbSize.Width / clientSizeRect.Width);
                webCamPictureBox.Height = Convert.ToInt32(webCamPictureBox.Width * wcpbSize.Height / wcpbSize.Width);
                groupBox1.Width = Convert.ToInt32(newClientSize.Width * gb1Size.Width / clientSizeRect.Width);
                groupBox1.Height = Convert.ToInt32(groupBox1.Width * gb1Size.Height / gb1Size.Width);
                // The four indicator panels become squares of one shared side, scaled from the
                // group box width.
                panelFACE_SIZE_AND_POSITION.Width = Convert.ToInt32(groupBox1.Width * panFSSize.Width / gb1Size.Width);
                panelFACE_SIZE_AND_POSITION.Height = panelFACE_SIZE_AND_POSITION.Width;
                panelFACE_ILLUMINATION.Width = panelFACE_SIZE_AND_POSITION.Width;
                panelFACE_ILLUMINATION.Height = panelFACE_SIZE_AND_POSITION.Width;
                panelBACKLIGHT.Width = panelFACE_SIZE_AND_POSITION.Width;
                panelBACKLIGHT.Height = panelFACE_SIZE_AND_POSITION.Width;
                panelCAMERA_NOISE.Width = panelFACE_SIZE_AND_POSITION.Width;
                panelCAMERA_NOISE.Height = panelFACE_SIZE_AND_POSITION.Width;

                setMaxButtonFontSize(button1, bt1Size, bt1Font);
                setMaxButtonFontSize(button2, bt2Size, bt2Font);
                setMaxButtonFontSize(button3, bt3Size, bt3Font);
                // Each label's target height is its designer height scaled by the client-height
                // ratio, and that target sets its font size.
                setMaxLabelFontSize(label1, Convert.ToInt32(newClientSize.Height * lab1Size.Height / clientSizeRect.Height), lab1Size, lab1Font);
                setMaxLabelFontSize(label4, Convert.ToInt32(newClientSize.Height * lab4Size.Height / clientSizeRect.Height), lab4Size, lab4Font);
                setMaxLabelFontSize(label5, Convert.ToInt32(newClientSize.Height * lab5Size.Height / clientSizeRect.Height), lab5Size, lab5Font);
                setMaxLabelFontSize(label6, Convert.ToInt32(newClientSize.Height * lab6Size.Height / clientSizeRect.Height), lab6Size, lab6Font);
                // The group box caption takes label1's new point size, keeping its own family and
                // style.
                groupBox1.Font = new Font(groupBox1.Font.FontFamily, label1.Font.Size, groupBox1.Font.Style);

                // Top-level controls are placed by the ratio of the new client size to the
                // baseline client size.
                button1.Location = new Point(Convert.ToInt32(newClientSize.Width * bt1Loc.X / clientSizeRect.Width), Convert.ToInt32(newClientSize.Height * bt1Loc.Y / clientSizeRect.Height));
                button2.Location = new Point(Convert.ToInt32(newClientSize.Width * bt2Loc.X / clientSizeRect.Width), Convert.ToInt32(newClientSize.Height * bt2Loc.Y / clientSizeRect.Height));
                button3.Location = new Point(Convert.ToInt32(newClientSize.Width * bt3Loc.X / clientSizeRect.Width), Convert.ToInt32(newClientSize.Height * bt3Loc.Y / clientSizeRect.Height));
                webCamPictureBox.Location = new Point(Convert.ToInt32(newClientSize.Width * wcpbLoc.X / clientSizeRect.Width), Convert.ToInt32(newClientSize.Height * wcpbLoc.Y / clientSizeRect.Height));
                groupBox1.Location = new Point(Convert.ToInt32(newClientSize.Width * gb1Loc.X / clientSizeRect.Width), Convert.ToInt32(newClientSize.Height * gb1Loc.Y / clientSizeRect.Height));
                // Labels and panels sit inside the group box, so they are placed by the group
                // box's new size against its baseline size.
                label1.Location = new Point(Convert.ToInt32(groupBox1.Width * lab1Loc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * lab1Loc.Y / gb1Size.Height));
                label4.Location = new Point(Convert.ToInt32(groupBox1.Width * lab4Loc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * lab4Loc.Y / gb1Size.Height));
                label5.Location = new Point(Convert.ToInt32(groupBox1.Width * lab5Loc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * lab5Loc.Y / gb1Size.Height));
                label6.Location = new Point(Convert.ToInt32(groupBox1.Width * lab6Loc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * lab6Loc.Y / gb1Size.Height));
                panelFACE_SIZE_AND_POSITION.Location = new Point(Convert.ToInt32(groupBox1.Width * panFSLoc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * panFSLoc.Y / gb1Size.Height));
                panelFACE_ILLUMINATION.Location = new Point(Convert.ToInt32(groupBox1.Width * panFILoc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * panFILoc.Y / gb1Size.Height));
                panelBACKLIGHT.Location = new Point(Convert.ToInt32(groupBox1.Width * panBLoc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * panBLoc.Y / gb1Size.Height));
                panelCAMERA_NOISE.Location = new Point(Convert.ToInt32(groupBox1.Width * panCNLoc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * panCNLoc.Y / gb1Size.Height));

                // Repaints once after all sizes, fonts and locations have been set.
                this.Refresh();
            }
            catch (Exception ex)
            {
                // On any failure during scaling, the form returns to 348x467 and every control
                // gets back its baseline size, font and location.
                this.Size = new System.Drawing.Size(348, 467);
                button1.Size = bt1Size;
                button2.Size = bt2Size;
                button3.Size = bt3Size;
                webCamPictureBox.Size = wcpbSize;
                groupBox1.Size = gb1Size;
                label1.Size = lab1Size;
                label4.Size = lab4Size;
                label5.Size = lab5Size;
                label6.Size = lab6Size;
                panelFACE_SIZE_AND_POSITION.Size = panFSSize;
                panelFACE_ILLUMINATION.Size = panFISize;
                panelBACKLIGHT.Size = panBSize;
                panelCAMERA_NOISE.Size = panCNSize;
                button1.Font = bt1Font;
                button2.Font = bt2Font;
                button3.Font = bt3Font;
                label1.Font = lab1Font;
                label4.Font = lab4Font;
                label5.Font = lab5Font;
                label6.Font = lab6Font;
                groupBox1.Font = gb1Font;
                button1.Location = bt1Loc;
                button2.Location = bt2Loc;
                button3.Location = bt3Loc;
                webCamPictureBox.Location = wcpbLoc;
                groupBox1.Location = gb1Loc;
                label1.Location = lab1Loc;
                label4.Location = lab4Loc;
                label5.Location = lab5Loc;
                label6.Location = lab6Loc;
                panelFACE_SIZE_AND_POSITION.Location = panFSLoc;
                panelFACE_ILLUMINATION.Location = panFILoc;
                panelBACKLIGHT.Location = panBLoc;
                panelCAMERA_NOISE.Location = panCNLoc;
                this.Refresh();
            }
        }

        /// <summary>
        /// Runs the same computations as the Resize handler step for step, for the Shown handler's
        /// explicit call. A change to one layout rule has to be made in both places to keep them
        /// alike.
        /// </summary>
        private void scaleControlsToForm()
        {
            Size newClientSize = this.ClientRectangle.Size;
            try
            {
                //resize              
                button1.Width = Convert.ToInt32(newClientSize.Width * bt1Size.Width / clientSizeRect.Width);
                button1.Height = Convert.ToInt32(button1.Width * bt1Size.Height / bt1Size.Width);
                button2.Width = Convert.ToInt32(newClientSize.Width * bt2Size.Width / clientSizeRect.Width);
                button2.Height = Convert.ToInt32(button2.Width * bt2Size.Height / bt2Size.Width);
                button3.Width = Convert.ToInt32(newClientSize.Width * bt3Size.Width / clientSizeRect.Width);
                button3.Height = Convert.ToInt32(button3.Width * bt3Size.Height / bt3Size.Width);
                webCamPictureBox.Width = Convert.ToInt32(newClientSize.Width * wcpbSize.Width / clientSizeRect.Width);
                webCamPictureBox.Height = Convert.ToInt32(webCamPictureBox.Width * wcpbSize.Height / wcpbSize.Width);
                groupBox1.Width = Convert.ToInt32(newClientSize.Width * gb1Size.Width / clientSizeRect.Width);
                groupBox1.Height = Convert.ToInt32(groupBox1.Width * gb1Size.Height / gb1Size.Width);
                // As in the Resize handler, the panel side follows the group box width and all
                // four panels share it.
                panelFACE_SIZE_AND_POSITION.Width = Convert.ToInt32(groupBox1.Width * panFSSize.Width / gb1Size.Width);
                panelFACE_SIZE_AND_POSITION.Height = panelFACE_SIZE_AND_POSITION.Width;
                panelFACE_ILLUMINATION.Width = panelFACE_SIZE_AND_POSITION.Width;
                panelFACE_ILLUMINATION.Height = panelFACE_SIZE_AND_POSITION.Width;
                panelBACKLIGHT.Width = panelFACE_SIZE_AND_POSITION.Width;
                panelBACKLIGHT.Height = panelFACE_SIZE_AND_POSITION.Width;
                panelCAMERA_NOISE.Width = panelFACE_SIZE_AND_POSITION.Width;
                panelCAMERA_NOISE.Height = panelFACE_SIZE_AND_POSITION.Width;

                setMaxButtonFontSize(button1, bt1Size, bt1Font);
                setMaxButtonFontSize(button2, bt2Size, bt2Font);
                setMaxButtonFontSize(button3, bt3Size, bt3Font);
                setMaxLabelFontSize(label1, Convert.ToInt32(newClientSize.Height * lab1Size.Height / clientSizeRect.Height), lab1Size, lab1Font);
                setMaxLabelFontSize(label4, Convert.ToInt32(newClientSize.Height * lab4Size.Height / clientSizeRect.Height), lab4Size, lab4Font);
                setMaxLabelFontSize(label5, Convert.ToInt32(newClientSize.Height * lab5Size.Height / clientSizeRect.Height), lab5Size, lab5Font);
                setMaxLabelFontSize(label6, Convert.ToInt32(newClientSize.Height * lab6Size.Height / clientSizeRect.Height), lab6Size, lab6Font);
                groupBox1.Font = new Font(groupBox1.Font.FontFamily, label1.Font.Size, groupBox1.Font.Style);

                button1.Location = new Point(Convert.ToInt32(newClientSize.Width * bt1Loc.X / clientSizeRect.Width), Convert.ToInt32(newClientSize.Height * bt1Loc.Y / clientSizeRect.Height));
                button2.Location = new Point(Convert.ToInt32(newClientSize.Width * bt2Loc.X / clientSizeRect.Width), Convert.ToInt32(newClientSize.Height * bt2Loc.Y / clientSizeRect.Height));
                button3.Location = new Point(Convert.ToInt32(newClientSize.Width * bt3Loc.X / clientSizeRect.Width), Convert.ToInt32(newClientSize.Height * bt3Loc.Y / clientSizeRect.Height));
                webCamPictureBox.Location = new Point(Convert.ToInt32(newClientSize.Width * wcpbLoc.X / clientSizeRect.Width), Convert.ToInt32(newClientSize.Height * wcpbLoc.Y / clientSizeRect.Height));
                groupBox1.Location = new Point(Convert.ToInt32(newClientSize.Width * gb1Loc.X / clientSizeRect.Width), Convert.ToInt32(newClientSize.Height * gb1Loc.Y / clientSizeRect.Height));
                // Children of the group box are again placed relative to the group box's new size.
                label1.Location = new Point(Convert.ToInt32(groupBox1.Width * lab1Loc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * lab1Loc.Y / gb1Size.Height));
                label4.Location = new Point(Convert.ToInt32(groupBox1.Width * lab4Loc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * lab4Loc.Y / gb1Size.Height));
                label5.Location = new Point(Convert.ToInt32(groupBox1.Width * lab5Loc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * lab5Loc.Y / gb1Size.Height));
                label6.Location = new Point(Convert.ToInt32(groupBox1.Width * lab6Loc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * lab6Loc.Y / gb1Size.Height));
                panelFACE_SIZE_AND_POSITION.Location = new Point(Convert.ToInt32(groupBox1.Width * panFSLoc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * panFSLoc.Y / gb1Size.Height));
                panelFACE_ILLUMINATION.Location = new Point(Convert.ToInt32(groupBox1.Width * panFILoc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * panFILoc.Y / gb1Size.Height));
                panelBACKLIGHT.Location = new Point(Convert.ToInt32(groupBox1.Width * panBLoc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * panBLoc.Y / gb1Size.Height));
                panelCAMERA_NOISE.Location = new Point(Convert.ToInt32(groupBox1.Width * panCNLoc.X / gb1Size.Width), Convert.ToInt32(groupBox1.Height * panCNLoc.Y / gb1Size.Height));

                this.Refresh();
            }
            catch (Exception ex)
            {
                // Falls back to the 348x467 form and the full baseline layout, exactly as the
                // Resize handler does.
                this.Size = new System.Drawing.Size(348, 467);
                button1.Size = bt1Size;
                button2.Size = bt2Size;
                button3.Size = bt3Size;
                webCamPictureBox.Size = wcpbSize;
                groupBox1.Size = gb1Size;
                label1.Size = lab1Size;
                label4.Size = lab4Size;
                label5.Size = lab5Size;
                label6.Size = lab6Size;
                panelFACE_SIZE_AND_POSITION.Size = panFSSize;
                panelFACE_ILLUMINATION.Size = panFISize;
                panelBACKLIGHT.Size = panBSize;
                panelCAMERA_NOISE.Size = panCNSize;
                button1.Font = bt1Font;
                button2.Font = bt2Font;
                button3.Font = bt3Font;
                label1.Font = lab1Font;
                label4.Font = lab4Font;
                label5.Font = lab5Font;
                label6.Font = lab6Font;
                groupBox1.Font = gb1Font;
                button1.Location = bt1Loc;
                button2.Location = bt2Loc;
                button3.Location = bt3Loc;
                webCamPictureBox.Location = wcpbLoc;
                groupBox1.Location = gb1Loc;
                label1.Location = lab1Loc;
                label4.Location = lab4Loc;
                label5.Location = lab5Loc;
                label6.Location = lab6Loc;
                panelFACE_SIZE_AND_POSITION.Location = panFSLoc;
                panelFACE_ILLUMINATION.Location = panFILoc;
                panelBACKLIGHT.Location = panBLoc;
                panelCAMERA_NOISE.Location = panCNLoc;
                this.Refresh();
            }
        }
        
    }
}
