/*
 * Wraps a native capture device behind a small state object whose flags and current image pointer
 * are read and written under lock(this), so a frame thread and the UI thread can share one reader.
 * The camera constructor picks a device by id, by search or through a selection dialog, then opens
 * it at the configured resolution. After that, nextImage pulls frames into a native pointer that
 * getWebCamShot wraps as a Bitmap. Recording is driven by startRec, repeated writeToAvi calls and
 * stopRec, either from the caller's loop or from record, which runs the whole grab-and-write loop
 * until RecStarted goes false and reports failures in a message box and a log file. The
 * parameterless constructor gives a dummy reader whose capture and recording calls return without
 * touching the device and whose shots are blank bitmaps.
 */
using System;
using System.Text;
using MelmeRen;
using System.Diagnostics;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Drawing;
using System.Security;
using System.IO;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace MelmeRen
{
    public class WebCamReader
    {

        /// <summary>
        /// Encodes the bitmap in BMP format through a memory stream and returns the full encoded
        /// bytes; a null bitmap gives an empty array, never null.
        /// </summary>
        static public byte[] BitmapToBytes(Bitmap bmp)
        {
            if (bmp != null)
            {
                var ms = new MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                return ms.ToArray();
            }
            else
                return new byte[0];
        }

        /// <summary>
        /// Set only by the constructors; when true, every method that would call the native capture
        /// or writer skips it.
        /// </summary>
        bool isDummyWebCam;
        private int webCamId;
        /// <summary>
        /// Frame buffer returned by the native queryFrame, or Zero when the last query reported no
        /// new image; getWebCamShot builds its Bitmap straight on this pointer.
        /// </summary>
        private System.IntPtr currentImagePtr = System.IntPtr.Zero;
        private bool webCamStarted = false;
        private bool recStarted = false;
        /// <summary>
        /// Flag that camCheckForever polls on until stopCamCheck clears it.
        /// </summary>
        private bool camCheckStarted = false;
        /// <summary>
        /// Cleared by a failed speed test or an error in record; once false, nextImage throws
        /// instead of querying.
        /// </summary>
        private bool camOk = false;
        /// <summary>
        /// Frame rate handed to the video writer; set to the configured minimum when the device
        /// opens, not to the rate testRecordSpeed measures.
        /// </summary>
        int testedRecFps;

        /// <summary>
        /// Zoom step passed to queryFrame, held in the range 0 to 4 by zoomIn and zoomOut.
        /// </summary>
        private int zoom = 0;

        /// <summary>
        /// Dummy reader: CamOk reads true so callers see a healthy camera, while WebCamStarted
        /// stays false.
        /// </summary>
        public WebCamReader()
        {
            isDummyWebCam = true;
            camOk = true;
        }

        public System.IntPtr CurrentImagePtr
        {
            get
            {
                // Each getter locks the same instance the writers lock, so a value set on another
                // thread is seen consistently.
                lock (this)
                    return currentImagePtr;
            }
        }

        public bool WebCamStarted { get 
                                  { 
                                        lock(this) 
                                            return webCamStarted; 
                                  } 
                                }
        public bool RecStarted    { get 
                                  { 
                                        lock(this) 
                                            return recStarted; 
                                  } 
                                }
        public bool CamCheckStarted { get 
                                    { 
                                            lock(this) 
                                                return camCheckStarted; 
                                    } 
                                    }
        public bool CamOk         { get 
                                  { 
                                        lock(this) 
                                            return camOk; 
                                  } 
                                }



        /// <summary>
        /// A non-negative camId is used as given; a negative one asks the native search for a
        /// device, which also fills sb with '|'-separated device names.
        /// </summary>
        public WebCamReader(int camId)
        {
            isDummyWebCam = false;
            currentImagePtr = IntPtr.Zero;
            recStarted = false;
            zoom = 0;

            StringBuilder sb = new StringBuilder(1000);
            if (camId >= 0)
                webCamId = camId;
            else
                webCamId = OpenCVCamera.FindVideoInputandList(sb);

            // A negative id after the search means no device was picked; the user chooses from the
            // listed names, and an empty list or a cancelled dialog throws with type 1.
            if (webCamId < 0)
            {
                string[] webCamName = (sb.ToString()).Split(new char[]{'|'}, StringSplitOptions.RemoveEmptyEntries);

                if (webCamName.Length > 0)
                {
                    WebCamSelectDialog selectDialog = new WebCamSelectDialog(webCamName);
                    if (selectDialog.ShowDialog() == DialogResult.OK)
                        webCamId = selectDialog.SelectedWebcamId;
                    else
                        throw new WebCamReaderException(Properties.Resources.noWebcamError, 1);
                }
                else
                    throw new WebCamReaderException(Properties.Resources.noWebcamError, 1);
            }

            // Result 0 means opened, 1 means the device opened but the resolution was not
            // accepted, and any other value is reported as a disconnected camera.
            int result = OpenCVCamera.createCaptureDevice(webCamId, Properties.Settings.Default.rec_image_width, Properties.Settings.Default.rec_image_height);

            if (result == 0) {
                lock (this) {
                    webCamStarted = true;
                    camCheckStarted = false;
                    camOk = true;
                    testedRecFps = Properties.Settings.Default.min_rec_video_fps;
                }

            }
            else if (result == 1) {
                // The capture is released before the type 0 warning is thrown, so a failed
                // constructor leaves no device open.
                OpenCVCamera.disposeCapture();
                webCamStarted = false;
                throw new WebCamReaderException(Properties.Resources.webcamReader_resolutionWarning, 0);
            }
            else 
                throw new WebCamReaderException(Properties.Resources.cameraDisconnectedError, 1);
            
        }

        /// <summary>
        /// Times 15 calls to nextImage and converts the span to frames per second: 15 frames in 500
        /// ms gives 15000 / 500 = 30. A rate below the configured minimum marks the camera not OK
        /// and throws a type 0 warning after the out value is set.
        /// </summary>
        public void testRecordSpeed(out int recVideoFps)
        {
            int startMsec;
            int endMsec;
            // Milliseconds since midnight: 10:02:03.450 gives 36,000,000 + 120,000 + 3,000 + 450 =
            // 36,123,450.
            startMsec = DateTime.Now.Hour * 3600000 + DateTime.Now.Minute * 60000 + DateTime.Now.Second * 1000 + DateTime.Now.Millisecond;
            
            for (int i = 0; i < 15; i++)
            {
                nextImage();
            }

            endMsec = DateTime.Now.Hour * 3600000 + DateTime.Now.Minute * 60000 + DateTime.Now.Second * 1000 + DateTime.Now.Millisecond;
            // At least 1 ms, as a reader that grabs nothing takes no time.
            recVideoFps = 15000 / Math.Max(1, endMsec - startMsec);

            if (recVideoFps < Properties.Settings.Default.min_rec_video_fps)
            {
                lock (this) { camOk = false; }
                throw new WebCamReaderException(Properties.Resources.webcamReader_fpsWarning, 0);
            }
        }

        public void zoomIn() {
            if (zoom < 4)
                zoom++;
        }

        public void zoomOut() {
            if (zoom > 0)
                zoom--;
        }

        /// <summary>
        /// Does nothing for a dummy reader and throws once CamOk is false. The query and the
        /// pointer update share one lock, so getWebCamShot never reads a half-updated pointer; a
        /// non-zero newImageFlag leaves the pointer Zero.
        /// </summary>
        public void nextImage()
        {
            if (!isDummyWebCam)
            {
                if (CamOk)
                {
                    int newImageFlag = 0;
                    lock (this)
                    {
                        IntPtr tmpImagePtr = OpenCVCamera.queryFrame(ref newImageFlag, zoom);
                        currentImagePtr = (newImageFlag == 0) ? tmpImagePtr : IntPtr.Zero;
                    }
                }
                else
                    throw new WebCamReaderException(Properties.Resources.cameraDisconnectedError, 1);
            }
            
        }

        /// <summary>
        /// Writes only while recStarted is set. The check and the native write sit under one lock,
        /// and stopRec clears the flag under that lock, so no write can follow the writer's
        /// disposal.
        /// </summary>
        public void writeToAvi()
        {
            if (!isDummyWebCam)
            {
                lock (this)
                {
                    if (recStarted)
                    {
                        if (OpenCVCamera.writeFrame() != 0)
                            throw new Exception(Properties.Resources.recordingError);
                    }
                }
            }
        }

        /// <summary>
        /// Both branches use the configured size. The real branch wraps currentImagePtr as 24-bit
        /// RGB with a stride of width * 3, so 640 pixels give 1920 bytes per row; a Bitmap made
        /// from a scan0 pointer reads that memory in place.
        /// </summary>
        public Bitmap getWebCamShot()
        {
            int width, height;

            if (isDummyWebCam)
            {
                width = Properties.Settings.Default.rec_image_width;
                height = Properties.Settings.Default.rec_image_height;
                return new Bitmap(width, height);
            }
            else
            {
                width = Properties.Settings.Default.rec_image_width;
                height = Properties.Settings.Default.rec_image_height;
                Bitmap tmpBmp;
                lock (this)
                {
                    tmpBmp = new Bitmap(width, height, (width * 3), System.Drawing.Imaging.PixelFormat.Format24bppRgb, currentImagePtr);
                }
                    return tmpBmp;
            }
        }

        /// <summary>
        /// Inserts a counter before the last dot until no file exists: with "a.avi" taken it tries
        /// "a1.avi", then "a2.avi"; each try inserts into the original path, not the previous try.
        /// </summary>
        private string getFilePath(string filePath)
        {
            string testPath = filePath;
            FileInfo fileInfo = new FileInfo(filePath);
            int lastPointPos = filePath.LastIndexOf(".");
            int counter = 1;
            while (fileInfo.Exists)
            {
                testPath = filePath.Insert(lastPointPos, counter.ToString());
                fileInfo = new FileInfo(testPath);
                counter++;
            }
            return testPath;
        }

        /// <summary>
        /// Only the settings values "divx" and "xvid" are accepted, each mapped to a fixed FOURCC
        /// number; any other value throws before a writer is made, and recStarted is set only after
        /// the writer is created.
        /// </summary>
        public void startRec(string recPath)
        {
            if (!isDummyWebCam)
            {
                int videoFOURCCCode;
                if (Properties.Settings.Default.rec_video_fourcc_codec.CompareTo("divx") == 0)
                {
                    videoFOURCCCode = 1482049860;
                    if (OpenCVCamera.createVideoWriter(recPath, videoFOURCCCode, testedRecFps, Properties.Settings.Default.rec_image_width, Properties.Settings.Default.rec_image_height) != 0)
                        throw new Exception(Properties.Resources.createVideoException);
                }
                else
                {
                    if (Properties.Settings.Default.rec_video_fourcc_codec.CompareTo("xvid") == 0)
                    {
                        videoFOURCCCode = 1684633208;
                        if (OpenCVCamera.createVideoWriter(recPath, videoFOURCCCode, testedRecFps, Properties.Settings.Default.rec_image_width, Properties.Settings.Default.rec_image_height) != 0)
                            throw new Exception(Properties.Resources.createVideoException);
                    }
                    else
                        throw new Exception(Properties.Resources.badCodecException);
                }
                lock (this) { recStarted = true; }
            }
        }



        /// <summary>
        /// Clears the flag first so writeToAvi stops writing, waits 100 ms, then disposes the
        /// writer under the lock shared with writeToAvi.
        /// </summary>
        public void stopRec()
        {
            if (!isDummyWebCam)
            {
                lock (this) { recStarted = false; }
                Thread.Sleep(100);

                lock (this)  { OpenCVCamera.disposeVideoWriter(); }
            }

        }

        /// <summary>
        /// Takes an object so it can serve as a thread start; loops until another thread calls
        /// stopRec. Starting while already recording throws and lands in the general handler.
        /// </summary>
        public void record(object filePath)
        {

            if (!isDummyWebCam)
            {

                try
                {
                    if (!RecStarted)
                    {
                        startRec(filePath.ToString());
                        do
                        {
                            nextImage();
                            writeToAvi();
                        }
                        while (RecStarted);
                    }
                    else
                        throw new Exception(Properties.Resources.webCamReader_recordingError);
                }
                catch (WebCamReaderException wcr)
                {
                    // Clearing camOk makes any later nextImage throw. The message box is owned by
                    // a topmost empty form so it shows above other windows, then the error is
                    // appended to the log with a timestamp.
                    lock (this)  { camOk = false;  }
                    Form emptyForm = new Form();
                    emptyForm.TopMost = true;
                    // Warning-type exceptions get the warning caption and icon; every other type
                    // is shown as an error.
                    if (wcr.MessageType == WebCamReaderException.ErrorType.WARNING)
                        MessageBox.Show(emptyForm, wcr.Message, Properties.Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else
                        MessageBox.Show(emptyForm, wcr.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    File.AppendAllText(Properties.Settings.Default.errorsLogFileName, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + wcr.Message + " " + wcr.StackTrace + Environment.NewLine);
                    emptyForm.Dispose();
                }
                catch (Exception e)
                {
                    lock (this) { camOk = false; }
                    Form emptyForm = new Form();
                    emptyForm.TopMost = true;
                    MessageBox.Show(emptyForm, e.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    File.AppendAllText(Properties.Settings.Default.errorsLogFileName, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + e.Message + " " + e.StackTrace + Environment.NewLine);
                    emptyForm.Dispose();
                }
            }

        }

        /// <summary>
        /// Blocks the calling thread, polling every 10 ms, until stopCamCheck clears the flag; a
        /// dummy reader returns at once.
        /// </summary>
        public void camCheckForever()
        {
            if (!isDummyWebCam)
            {

                lock (this)
                    camCheckStarted = true;

                while(CamCheckStarted)
                    Thread.Sleep(10);

            }
        }

        public void stopCamCheck()
        {
            lock (this)
                camCheckStarted = false;
        }

        /// <summary>
        /// Releases the capture under the lock, so no nextImage query can run while the device is
        /// released.
        /// </summary>
        public void closeWebCamStream()
        {
            if (!isDummyWebCam)
            {
                lock (this)
                {
                    OpenCVCamera.disposeCapture();
                    webCamStarted = false;
                }
            }
        }


    }
}
