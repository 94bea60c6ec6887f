// Stand-in for the maker's native webcam and video library, which can't be had here.
//
// Camera: one device, "Stand-in webcam". Its frames are drawn, not captured: a plain face on a
// dark background and a bright white "pupil" mark at the mouse position mapped from the screen into
// the frame, so a tester steers the gaze that TesterAlgo reads from the frame with the mouse. It
// delivers 25 frames a second, each 24-bit BGR with a stride of width*3, in unmanaged memory that
// stays valid after the next query (frames alternate between two buffers that are kept). Frame
// buffers have width spare bytes at the end: Mono's libgdiplus reads a Format24bppRgb bitmap made
// on them with 4 bytes a pixel, which runs past the last row.
//
// Video file format, written by both writers and read back by the reader (callers name the files
// .avi, but this is not AVI; the fourcc code that callers pass is not stored):
//   4 bytes    ASCII "PTV1"
//   int32      width            (little-endian, as System.IO.BinaryWriter writes)
//   int32      height
//   double     frames per second (IEEE 754, little-endian)
//   then, for every frame to the end of the file:
//   int32      n, the length of the compressed frame
//   n bytes    the frame as raw deflate data (RFC 1951, no zlib header: DeflateStream, or
//              Python's zlib.compressobj(wbits=-15)) of width*height*3 bytes: 24-bit BGR, rows top
//              to bottom, each row width*3 bytes with no padding
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MelmeRen
{
    public static class OpenCVCamera
    {
        private const string DeviceName = "Stand-in webcam";
        private const int FrameIntervalMs = 40;

        private static readonly object sync = new object();

        // camera
        private static bool captureOpen;
        private static int camWidth, camHeight;
        private static IntPtr[] camFrames = new IntPtr[2];
        private static int camIndex;
        private static byte[] camFrame;
        private static byte[] camBackground;
        private static int camBackgroundZoom;
        private static DateTime lastFrameTime;

        // writers
        private static BinaryWriter camWriter;
        private static int camWriterWidth, camWriterHeight;
        private static BinaryWriter desktopWriter;
        private static int desktopScreenWidth, desktopScreenHeight, desktopWidth, desktopHeight;

        // reader
        private static BinaryReader videoReader;
        private static int videoWidth, videoHeight;
        private static IntPtr videoFrame;
        private static byte[] videoFrameBytes;

        #region Camera
        /// <summary>
        /// Puts the device names, each followed by '|', into deviceNames and returns the id of the
        /// camera to use: the only one, 0.
        /// </summary>
        public static int FindVideoInputandList(StringBuilder deviceNames)
        {
            deviceNames.Append(DeviceName + "|");
            return 0;
        }

        /// <summary>
        /// 0 = opened; 1 = size refused (the width must be a positive multiple of 4); 2 = no such
        /// camera.
        /// </summary>
        public static int createCaptureDevice(int camId, int width, int height)
        {
            if (camId != 0)
                return 2;
            if (width <= 0 || height <= 0 || width % 4 != 0)
                return 1;

            lock (sync)
            {
                if (width != camWidth || height != camHeight)
                {
                    for (int i = 0; i < camFrames.Length; i++)
                    {
                        if (camFrames[i] != IntPtr.Zero)
                            Marshal.FreeHGlobal(camFrames[i]);
                        camFrames[i] = Marshal.AllocHGlobal(width * height * 3 + width);
                    }
                    camWidth = width;
                    camHeight = height;
                    camFrame = new byte[width * height * 3];
                }
                camBackground = null;
                captureOpen = true;
            }
            return 0;
        }

        /// <summary>
        /// Closes the camera. The frame buffers are kept, as bitmaps may still show them.
        /// </summary>
        public static void disposeCapture()
        {
            lock (sync)
            {
                captureOpen = false;
            }
        }

        /// <summary>
        /// Waits for the next frame and returns it, with newImageFlag 0; with no open camera it
        /// returns IntPtr.Zero and newImageFlag 1. Zoom levels 0..4 enlarge the face.
        /// </summary>
        public static IntPtr queryFrame(ref int newImageFlag, int zoom)
        {
            int wait = FrameIntervalMs - (int)DateTime.Now.Subtract(lastFrameTime).TotalMilliseconds;
            if (wait > 0)
                Thread.Sleep(wait);

            Point cursor = Cursor.Position;
            Rectangle screen = Screen.PrimaryScreen.Bounds;

            lock (sync)
            {
                lastFrameTime = DateTime.Now;
                if (!captureOpen)
                {
                    newImageFlag = 1;
                    return IntPtr.Zero;
                }

                if (camBackground == null || camBackgroundZoom != zoom)
                {
                    camBackground = drawFace(camWidth, camHeight, 1.0 + 0.15 * zoom);
                    camBackgroundZoom = zoom;
                }
                Buffer.BlockCopy(camBackground, 0, camFrame, 0, camFrame.Length);

                int markX = (cursor.X - screen.X) * camWidth / screen.Width;
                int markY = (cursor.Y - screen.Y) * camHeight / screen.Height;
                int r = Math.Max(4, camWidth / 80);
                for (int y = Math.Max(0, markY - r); y <= Math.Min(camHeight - 1, markY + r); y++)
                {
                    for (int x = Math.Max(0, markX - r); x <= Math.Min(camWidth - 1, markX + r); x++)
                    {
                        if ((x - markX) * (x - markX) + (y - markY) * (y - markY) <= r * r)
                        {
                            int i = (y * camWidth + x) * 3;
                            camFrame[i] = camFrame[i + 1] = camFrame[i + 2] = 255;
                        }
                    }
                }

                camIndex = 1 - camIndex;
                Marshal.Copy(camFrame, 0, camFrames[camIndex], camFrame.Length);
                newImageFlag = 0;
                return camFrames[camIndex];
            }
        }

        /// <summary>
        /// A skin-coloured face with dark eyes and mouth, centred on a dark grey background, as BGR
        /// rows of width*3 bytes.
        /// </summary>
        private static byte[] drawFace(int width, int height, double scale)
        {
            using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.FromArgb(60, 60, 60));
                    float fw = (float)(width * 0.3 * scale), fh = (float)(height * 0.5 * scale);
                    float cx = width / 2f, cy = height / 2f;
                    using (Brush skin = new SolidBrush(Color.FromArgb(224, 172, 140)))
                    using (Brush eye = new SolidBrush(Color.FromArgb(60, 45, 40)))
                    using (Brush mouth = new SolidBrush(Color.FromArgb(150, 60, 60)))
                    {
                        g.FillEllipse(skin, cx - fw / 2, cy - fh / 2, fw, fh);
                        g.FillEllipse(eye, cx - fw * 0.3f, cy - fh * 0.15f, fw * 0.2f, fh * 0.08f);
                        g.FillEllipse(eye, cx + fw * 0.1f, cy - fh * 0.15f, fw * 0.2f, fh * 0.08f);
                        g.FillEllipse(mouth, cx - fw * 0.2f, cy + fh * 0.2f, fw * 0.4f, fh * 0.06f);
                    }
                }
                return toBgr(bmp);
            }
        }

        /// <summary>
        /// The pixels of a 24-bit bitmap as rows of exactly width*3 bytes.
        /// </summary>
        private static byte[] toBgr(Bitmap bmp)
        {
            byte[] pixels = new byte[bmp.Width * bmp.Height * 3];
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            for (int y = 0; y < bmp.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * bmp.Width * 3, bmp.Width * 3);
            }
            bmp.UnlockBits(data);
            return pixels;
        }

        /// <summary>
        /// Size of a frame this library handed out (camera or video reader), for TesterAlgo.
        /// </summary>
        internal static bool frameSize(IntPtr frame, out int width, out int height)
        {
            lock (sync)
            {
                width = height = 0;
                if (frame != IntPtr.Zero && (frame == camFrames[0] || frame == camFrames[1]))
                {
                    width = camWidth;
                    height = camHeight;
                }
                else if (frame != IntPtr.Zero && frame == videoFrame)
                {
                    width = videoWidth;
                    height = videoHeight;
                }
                return width > 0;
            }
        }
        #endregion

        #region Video writers
        private static BinaryWriter openVideoFile(string path, int width, int height, double fps)
        {
            BinaryWriter writer = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write));
            writer.Write(Encoding.ASCII.GetBytes("PTV1"));
            writer.Write(width);
            writer.Write(height);
            writer.Write(fps);
            return writer;
        }

        private static void writeVideoFrame(BinaryWriter writer, byte[] pixels)
        {
            MemoryStream packed = new MemoryStream();
            using (DeflateStream deflate = new DeflateStream(packed, CompressionLevel.Fastest, true))
            {
                deflate.Write(pixels, 0, pixels.Length);
            }
            writer.Write((int)packed.Length);
            writer.Write(packed.GetBuffer(), 0, (int)packed.Length);
        }

        /// <summary>
        /// Opens the camera video file; 0 = ok, 1 = the file can't be created.
        /// </summary>
        public static int createVideoWriter(string path, int fourcc, double fps, int width, int height)
        {
            lock (sync)
            {
                disposeVideoWriter();
                try
                {
                    camWriter = openVideoFile(path, width, height, fps);
                }
                catch (Exception)
                {
                    return 1;
                }
                camWriterWidth = width;
                camWriterHeight = height;
                return 0;
            }
        }

        /// <summary>
        /// Appends the last camera frame; 0 = ok, 1 = no writer, no frame or a frame of another
        /// size.
        /// </summary>
        public static int writeFrame()
        {
            lock (sync)
            {
                if (camWriter == null || camFrame == null || camWidth != camWriterWidth || camHeight != camWriterHeight)
                    return 1;
                writeVideoFrame(camWriter, camFrame);
                return 0;
            }
        }

        public static void disposeVideoWriter()
        {
            lock (sync)
            {
                if (camWriter != null)
                    camWriter.Close();
                camWriter = null;
            }
        }

        /// <summary>
        /// Opens the screen video file; its frames are videoWidth wide, with the screen's aspect.
        /// </summary>
        public static void createVideoWriterVideo(string path, int fourcc, int fps, int screenWidth, int screenHeight, int videoWidth)
        {
            lock (sync)
            {
                disposeVideoWriterVideo();
                desktopScreenWidth = screenWidth;
                desktopScreenHeight = screenHeight;
                desktopWidth = videoWidth;
                desktopHeight = videoWidth * screenHeight / screenWidth;
                desktopWriter = openVideoFile(path, desktopWidth, desktopHeight, fps);
            }
        }

        /// <summary>
        /// Appends the screen, scaled to the video size; a screen that can't be grabbed gives a
        /// black frame.
        /// </summary>
        public static void writeDesktopFrame()
        {
            lock (sync)
            {
                if (desktopWriter == null)
                    return;
                using (Bitmap screen = new Bitmap(desktopScreenWidth, desktopScreenHeight, PixelFormat.Format24bppRgb))
                using (Bitmap frame = new Bitmap(desktopWidth, desktopHeight, PixelFormat.Format24bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(screen))
                    {
                        try
                        {
                            g.CopyFromScreen(0, 0, 0, 0, screen.Size);
                        }
                        catch (Exception)
                        {
                            g.Clear(Color.Black);
                        }
                    }
                    using (Graphics g = Graphics.FromImage(frame))
                    {
                        g.DrawImage(screen, 0, 0, desktopWidth, desktopHeight);
                    }
                    writeVideoFrame(desktopWriter, toBgr(frame));
                }
            }
        }

        public static void disposeVideoWriterVideo()
        {
            lock (sync)
            {
                if (desktopWriter != null)
                    desktopWriter.Close();
                desktopWriter = null;
            }
        }
        #endregion

        #region Video reader
        /// <summary>
        /// Opens a video file and gives its size and frame rate; a file that can't be read gives
        /// 0, 0, 0, and queryFrameVideo then ends at once.
        /// </summary>
        public static void createCaptureFileVideo(string path, ref int width, ref int height, ref double fps)
        {
            lock (sync)
            {
                disposeCaptureVideo();
                width = height = 0;
                fps = 0.0;
                try
                {
                    videoReader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read));
                    if (Encoding.ASCII.GetString(videoReader.ReadBytes(4)) != "PTV1")
                        throw new InvalidDataException(path);
                    width = videoReader.ReadInt32();
                    height = videoReader.ReadInt32();
                    fps = videoReader.ReadDouble();
                }
                catch (Exception)
                {
                    disposeCaptureVideo();
                    width = height = 0;
                    fps = 0.0;
                    return;
                }
                if (width != videoWidth || height != videoHeight)
                {
                    if (videoFrame != IntPtr.Zero)
                        Marshal.FreeHGlobal(videoFrame);
                    videoFrame = Marshal.AllocHGlobal(width * height * 3 + width);
                    videoFrameBytes = new byte[width * height * 3];
                    videoWidth = width;
                    videoHeight = height;
                }
            }
        }

        /// <summary>
        /// Returns the next frame with rc 0, or IntPtr.Zero with rc 1 at the end of the file (or
        /// with no file open). The buffer is reused by the next call and kept after dispose.
        /// </summary>
        public static IntPtr queryFrameVideo(ref int rc)
        {
            lock (sync)
            {
                rc = 1;
                if (videoReader == null || videoReader.BaseStream.Position + 4 > videoReader.BaseStream.Length)
                    return IntPtr.Zero;
                byte[] packed = videoReader.ReadBytes(videoReader.ReadInt32());
                using (DeflateStream inflate = new DeflateStream(new MemoryStream(packed), CompressionMode.Decompress))
                {
                    int read = 0, n;
                    while (read < videoFrameBytes.Length && (n = inflate.Read(videoFrameBytes, read, videoFrameBytes.Length - read)) > 0)
                        read += n;
                    if (read < videoFrameBytes.Length)
                        return IntPtr.Zero;
                }
                Marshal.Copy(videoFrameBytes, 0, videoFrame, videoFrameBytes.Length);
                rc = 0;
                return videoFrame;
            }
        }

        public static void disposeCaptureVideo()
        {
            lock (sync)
            {
                if (videoReader != null)
                    videoReader.Close();
                videoReader = null;
            }
        }
        #endregion
    }
}
