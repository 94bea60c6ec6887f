// Stand-in for the maker's encrypted eye-tracking library and its wrapper class, which can't be
// had here. It reads the frames that the OpenCVCamera stand-in hands out: the face is the
// skin-coloured region, the gaze the bright white mark (drawn where the mouse is), so a tester
// steers the gaze with the mouse. Gaze is in screen pixels. Results are computed from the frame:
//   return codes (as TesterAlgoException maps them): 0 ok, 3 no face, 4 face too small or too
//   large, 5 face not centred, 6 bad face illumination, 7 backlight, 8 low image quality,
//   9 frame not readable, 10 too few calibration points, 11 calibration failed, 12 no gaze
//   found, 17 calibration accuracy poor;
//   image quality = contrast (standard deviation of the luminance / 50, at most 1);
//   head movement = shift of the face centre since the reference face, as a fraction of the
//   frame; head size ratio = face area / reference face area (the reference is the first face
//   after initialisation or a clean-up);
//   emotions = the share of the frame's brightness in each of 7 (or 6) horizontal bands.
// Calibration fits an affine map from the raw gaze to the calibration points by least squares;
// the test calibration's "homography" is an affine map (a translation for fewer than 3 points).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MelmeRen
{
    public static class TesterAlgo
    {
        private const int OK = 0, NO_FACE = 3, BAD_FACE_ZOOM = 4, FACE_NOT_CENTERED = 5, BAD_FACE_ILLUMINATION = 6,
            BACKLIGHT_PRESENT = 7, LOW_IMG_QUALITY = 8, PROCESS_FRAME_ERROR = 9, CALIB_POINT_ERROR = 10,
            CALIB_ERROR = 11, EYE_GAZE_ERROR = 12, CALIB_ACCURACY_ERROR = 17;

        // One credit per started 1500 analysed frames (a minute at 25 frames per second).
        private const int FramesPerCredit = 1500;
        private const int Bands = 7;

        private static readonly object sync = new object();

        private static double minImageQuality = 0.5;
        private static int analysedFrames;

        // reference face (fractions of the frame)
        private static bool hasReference;
        private static double refFaceX, refFaceY, refFaceArea;

        // calibration: samples {rawX, rawY, pointX, pointY} and the fitted raw -> screen map
        private static List<double[]> calibSamples = new List<double[]>();
        private static double[] calibration;

        // test calibration: heat map points, homography pairs {measuredX, measuredY, targetX, targetY}
        private static List<Point> heatPoints = new List<Point>();
        private static List<double[]> homographyPairs = new List<double[]>();
        private static double[] homography;

        // last measured frame
        private static byte[] pixels = new byte[0];
        private static bool faceFound, markFound;
        private static double faceX, faceY, faceArea, faceLum, backLum, quality, markX, markY;
        private static double[] bandLum = new double[Bands];

        #region Frame measurement
        /// <summary>
        /// Measures a frame (every second pixel of every second row) and returns its code, before
        /// gaze.
        /// </summary>
        private static int measure(IntPtr image)
        {
            int width, height;
            if (!OpenCVCamera.frameSize(image, out width, out height))
                return PROCESS_FRAME_ERROR;
            if (pixels.Length != width * height * 3)
                pixels = new byte[width * height * 3];
            Marshal.Copy(image, pixels, 0, pixels.Length);

            int samples = 0, skin = 0, bright = 0;
            double sumLum = 0, sumLum2 = 0, skinLum = 0, skinX = 0, skinY = 0, brightX = 0, brightY = 0;
            Array.Clear(bandLum, 0, Bands);
            for (int y = 0; y < height; y += 2)
            {
                for (int x = 0; x < width; x += 2)
                {
                    int i = (y * width + x) * 3;
                    int b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
                    double lum = 0.299 * r + 0.587 * g + 0.114 * b;
                    samples++;
                    sumLum += lum;
                    sumLum2 += lum * lum;
                    bandLum[y * Bands / height] += lum;
                    if (r >= 240 && g >= 240 && b >= 240)
                    {
                        bright++;
                        brightX += x;
                        brightY += y;
                    }
                    else if (r > 95 && g > 40 && b > 20 && r > g && r > b && r - g > 15)
                    {
                        skin++;
                        skinLum += lum;
                        skinX += x;
                        skinY += y;
                    }
                }
            }

            double meanLum = sumLum / samples;
            quality = Math.Min(1.0, Math.Sqrt(Math.Max(0.0, sumLum2 / samples - meanLum * meanLum)) / 50.0);
            markFound = bright > 0;
            if (markFound)
            {
                markX = (brightX / bright + 0.5) / width;
                markY = (brightY / bright + 0.5) / height;
            }
            faceFound = skin >= samples / 100;
            if (!faceFound)
            {
                faceArea = faceLum = 0.0;
                return NO_FACE;
            }
            faceX = (skinX / skin + 0.5) / width;
            faceY = (skinY / skin + 0.5) / height;
            faceArea = (double)skin / samples;
            faceLum = skinLum / skin;
            backLum = samples > skin ? (sumLum - skinLum) / (samples - skin) : 0.0;
            if (!hasReference)
            {
                hasReference = true;
                refFaceX = faceX;
                refFaceY = faceY;
                refFaceArea = faceArea;
            }

            if (faceArea < 0.03 || faceArea > 0.5)
                return BAD_FACE_ZOOM;
            if (Math.Abs(faceX - 0.5) > 0.2 || Math.Abs(faceY - 0.5) > 0.2)
                return FACE_NOT_CENTERED;
            if (faceLum < 60 || faceLum > 230)
                return BAD_FACE_ILLUMINATION;
            if (backLum > faceLum + 20)
                return BACKLIGHT_PRESENT;
            if (quality < minImageQuality)
                return LOW_IMG_QUALITY;
            return OK;
        }

        private static void headValues(ref double imageQuality, ref double headMovement, ref double headSizeRatio)
        {
            imageQuality = quality;
            headMovement = faceFound ? Math.Sqrt((faceX - refFaceX) * (faceX - refFaceX) + (faceY - refFaceY) * (faceY - refFaceY)) : 0.0;
            headSizeRatio = faceFound ? faceArea / refFaceArea : 0.0;
        }

        private static Rectangle screen()
        {
            return Screen.PrimaryScreen.Bounds;
        }

        /// <summary>
        /// The mark's position mapped from the frame onto the screen.
        /// </summary>
        private static double[] rawGaze()
        {
            Rectangle s = screen();
            return new double[] { markX * s.Width, markY * s.Height };
        }

        private static double[] apply(double[] map, double[] p)
        {
            if (map == null)
                return p;
            return new double[] { map[0] * p[0] + map[1] * p[1] + map[2], map[3] * p[0] + map[4] * p[1] + map[5] };
        }

        /// <summary>
        /// Analyses a frame: gaze 1 is the calibrated gaze, gaze 2 the same after the test
        /// calibration's correction; gaze 1 also goes to the heat map.
        /// </summary>
        private static int analyze(IntPtr image, int eyeGaze, ref int gaze1X, ref int gaze1Y, ref int gaze2X, ref int gaze2Y,
            ref double imageQuality, ref double headMovement, ref double headSizeRatio)
        {
            int code = measure(image);
            headValues(ref imageQuality, ref headMovement, ref headSizeRatio);
            if (code == OK && eyeGaze != 0)
            {
                if (!markFound)
                    return EYE_GAZE_ERROR;
                double[] gaze = apply(calibration, rawGaze());
                double[] corrected = apply(homography, gaze);
                gaze1X = (int)Math.Round(gaze[0]);
                gaze1Y = (int)Math.Round(gaze[1]);
                gaze2X = (int)Math.Round(corrected[0]);
                gaze2Y = (int)Math.Round(corrected[1]);
                heatPoints.Add(new Point(gaze1X, gaze1Y));
            }
            if (code == OK)
                analysedFrames++;
            return code;
        }

        private static double emotion(int band)
        {
            double sum = 0;
            for (int i = 0; i < Bands; i++)
                sum += bandLum[i];
            return sum > 0 ? bandLum[band] / sum : 0.0;
        }
        #endregion

        #region Session
        public static void InitializeTestFace(string resultsPath, int width, int height, string dataDir, double minImageQuality)
        {
            lock (sync)
            {
                TesterAlgo.minImageQuality = minImageQuality;
                hasReference = false;
            }
        }

        /// <summary>
        /// Returns the credits for the frames analysed since the last call and forgets the
        /// reference face.
        /// </summary>
        public static int Cleanup()
        {
            lock (sync)
            {
                int credits = (analysedFrames + FramesPerCredit - 1) / FramesPerCredit;
                analysedFrames = 0;
                hasReference = false;
                return credits;
            }
        }

        /// <summary>
        /// Starts a test calibration: empties the heat map and drops the homography.
        /// </summary>
        public static void CleanupEndTest()
        {
            lock (sync)
            {
                heatPoints.Clear();
                homographyPairs.Clear();
                homography = null;
            }
        }

        /// <summary>
        /// Ends the live face check; the next face becomes the reference.
        /// </summary>
        public static void CleanupLiveStream()
        {
            lock (sync)
            {
                hasReference = false;
            }
        }

        /// <summary>
        /// Each output is 0 when fine, 1 when not: no face, face size, face position,
        /// illumination, backlight, image quality (noise).
        /// </summary>
        public static void getFaceRectQuality(IntPtr image, ref int e1, ref int e2, ref int e3, ref int e4, ref int e5, ref int e6)
        {
            lock (sync)
            {
                int code = measure(image);
                e1 = (code == NO_FACE || code == PROCESS_FRAME_ERROR) ? 1 : 0;
                e2 = (faceFound && (faceArea < 0.03 || faceArea > 0.5)) ? 1 : 0;
                e3 = (faceFound && (Math.Abs(faceX - 0.5) > 0.2 || Math.Abs(faceY - 0.5) > 0.2)) ? 1 : 0;
                e4 = (faceFound && (faceLum < 60 || faceLum > 230)) ? 1 : 0;
                e5 = (faceFound && backLum > faceLum + 20) ? 1 : 0;
                e6 = (code != PROCESS_FRAME_ERROR && quality < minImageQuality) ? 1 : 0;
            }
        }
        #endregion

        #region Analysis
        public static int analyzeImageEmo(IntPtr image, int eyeGaze, int emotionDetection, int frameNo,
            ref int gaze1X, ref int gaze1Y, ref int gaze2X, ref int gaze2Y, int logErrors,
            ref double imageQuality, ref double headMovement, ref double headSizeRatio,
            ref double emo1, ref double emo2, ref double emo3, ref double emo4, ref double emo5, ref double emo6, ref double emo7)
        {
            lock (sync)
            {
                int code = analyze(image, eyeGaze, ref gaze1X, ref gaze1Y, ref gaze2X, ref gaze2Y, ref imageQuality, ref headMovement, ref headSizeRatio);
                if (code == OK && emotionDetection != 0)
                {
                    emo1 = emotion(0);
                    emo2 = emotion(1);
                    emo3 = emotion(2);
                    emo4 = emotion(3);
                    emo5 = emotion(4);
                    emo6 = emotion(5);
                    emo7 = emotion(6);
                }
                return code;
            }
        }

        /// <summary>
        /// As analyzeImageEmo, with the gaze clamped to the box (the visible area) and then moved
        /// by the scroll offset into the scrolled content.
        /// </summary>
        public static int analyzeImageScrollEmo(IntPtr image, int eyeGaze, int emotionDetection, int frameNo,
            ref int gaze1X, ref int gaze1Y, ref int gaze2X, ref int gaze2Y,
            int boxWidth, int boxHeight, int scrollX, int scrollY, int logErrors,
            ref double imageQuality, ref double headMovement, ref double headSizeRatio,
            ref double emo1, ref double emo2, ref double emo3, ref double emo4, ref double emo5, ref double emo6, ref double emo7)
        {
            lock (sync)
            {
                int code = analyzeImageEmo(image, eyeGaze, emotionDetection, frameNo, ref gaze1X, ref gaze1Y, ref gaze2X, ref gaze2Y, logErrors,
                    ref imageQuality, ref headMovement, ref headSizeRatio, ref emo1, ref emo2, ref emo3, ref emo4, ref emo5, ref emo6, ref emo7);
                if (code == OK && eyeGaze != 0)
                {
                    gaze1X = Math.Max(0, Math.Min(boxWidth - 1, gaze1X)) + scrollX;
                    gaze1Y = Math.Max(0, Math.Min(boxHeight - 1, gaze1Y)) + scrollY;
                    gaze2X = Math.Max(0, Math.Min(boxWidth - 1, gaze2X)) + scrollX;
                    gaze2Y = Math.Max(0, Math.Min(boxHeight - 1, gaze2Y)) + scrollY;
                }
                return code;
            }
        }

        /// <summary>
        /// The 8 emotion outputs: valence (0 negative .. 1 positive), global (the strongest), joy,
        /// surprise, anger, disgust, sadness, fear; the last six from 6 of the bands.
        /// </summary>
        public static int analyzeImageScrollEmo(IntPtr image, int eyeGaze, int emotionDetection, int frameNo,
            ref int gaze1X, ref int gaze1Y, ref int gaze2X, ref int gaze2Y,
            int boxWidth, int boxHeight, int scrollX, int scrollY, int logErrors,
            ref double imageQuality, ref double headMovement, ref double headSizeRatio,
            ref double emo1, ref double emo2, ref double emo3, ref double emo4, ref double emo5, ref double emo6, ref double emo7, ref double emo8)
        {
            lock (sync)
            {
                double neutral = 0;
                int code = analyzeImageScrollEmo(image, eyeGaze, emotionDetection, frameNo, ref gaze1X, ref gaze1Y, ref gaze2X, ref gaze2Y,
                    boxWidth, boxHeight, scrollX, scrollY, logErrors, ref imageQuality, ref headMovement, ref headSizeRatio,
                    ref emo3, ref emo4, ref emo5, ref emo6, ref emo7, ref emo8, ref neutral);
                if (code == OK && emotionDetection != 0)
                {
                    emo2 = Math.Max(Math.Max(Math.Max(emo3, emo4), Math.Max(emo5, emo6)), Math.Max(emo7, emo8));
                    emo1 = (1.0 + emo3 - (emo5 + emo6 + emo7 + emo8) / 4.0) / 2.0;
                }
                return code;
            }
        }
        #endregion

        #region Calibration
        /// <summary>
        /// Takes a frame shown with calibration point (pointX, pointY) on screen as a sample for
        /// doCalibrate; 0 when taken, else the frame's code.
        /// </summary>
        public static int addCalibrationFrame(IntPtr image, int pointX, int pointY, int logErrors,
            ref double imageQuality, ref double headMovement, ref double headSizeRatio)
        {
            lock (sync)
            {
                int code = measure(image);
                headValues(ref imageQuality, ref headMovement, ref headSizeRatio);
                if (code != OK)
                    return code;
                if (!markFound)
                    return EYE_GAZE_ERROR;
                double[] raw = rawGaze();
                calibSamples.Add(new double[] { raw[0], raw[1], pointX, pointY });
                return OK;
            }
        }

        /// <summary>
        /// Fits the raw gaze of the samples taken since the last call to their points: each point
        /// counts with the median of its samples (the fixation; the eye arrives late). Gives the
        /// number of outlier samples (more than a tenth of the screen height off) and the mean
        /// error of the fixations in pixels; returns 10 with fewer than 3 distinct points, 11 when
        /// the fit fails, 17 when the mean error is over a tenth of the screen height.
        /// </summary>
        public static int doCalibrate(int mode, int debug, ref int candidatesCount, ref double calibReMean)
        {
            lock (sync)
            {
                List<double[]> samples = calibSamples;
                calibSamples = new List<double[]>();
                Dictionary<Point, List<double[]>> points = new Dictionary<Point, List<double[]>>();
                foreach (double[] s in samples)
                {
                    Point target = new Point((int)s[2], (int)s[3]);
                    if (!points.ContainsKey(target))
                        points[target] = new List<double[]>();
                    points[target].Add(s);
                }
                if (points.Count < 3)
                    return CALIB_POINT_ERROR;
                List<double[]> fixations = new List<double[]>();
                foreach (KeyValuePair<Point, List<double[]>> p in points)
                {
                    List<double> xs = p.Value.ConvertAll(s => s[0]), ys = p.Value.ConvertAll(s => s[1]);
                    xs.Sort();
                    ys.Sort();
                    fixations.Add(new double[] { xs[xs.Count / 2], ys[ys.Count / 2], p.Key.X, p.Key.Y });
                }
                double[] fit = fitAffine(fixations);
                if (fit == null)
                    return CALIB_ERROR;

                double limit = screen().Height * 0.1, sum = 0;
                candidatesCount = 0;
                foreach (double[] s in samples)
                {
                    if (error(fit, s) > limit)
                        candidatesCount++;
                }
                foreach (double[] f in fixations)
                    sum += error(fit, f);
                calibReMean = sum / fixations.Count;
                calibration = fit;
                homography = null;
                return calibReMean > limit ? CALIB_ACCURACY_ERROR : OK;
            }
        }

        private static double error(double[] fit, double[] pair)
        {
            double[] p = apply(fit, new double[] { pair[0], pair[1] });
            return Math.Sqrt((p[0] - pair[2]) * (p[0] - pair[2]) + (p[1] - pair[3]) * (p[1] - pair[3]));
        }

        /// <summary>
        /// Least-squares affine map from pairs {fromX, fromY, toX, toY}: {a, b, c, d, e, f} with
        /// toX = a*x + b*y + c, toY = d*x + e*y + f; null when the points are (nearly) collinear.
        /// </summary>
        private static double[] fitAffine(List<double[]> pairs)
        {
            double[,] m = new double[3, 5];
            foreach (double[] p in pairs)
            {
                double[] v = { p[0], p[1], 1.0 };
                for (int r = 0; r < 3; r++)
                {
                    for (int c = 0; c < 3; c++)
                        m[r, c] += v[r] * v[c];
                    m[r, 3] += v[r] * p[2];
                    m[r, 4] += v[r] * p[3];
                }
            }
            // Gauss-Jordan elimination with partial pivoting, both right-hand sides at once.
            double scale = Math.Abs(m[0, 0]) + Math.Abs(m[1, 1]) + Math.Abs(m[2, 2]);
            for (int col = 0; col < 3; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 3; r++)
                    if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col]))
                        pivot = r;
                if (Math.Abs(m[pivot, col]) < 1e-9 * scale)
                    return null;
                for (int c = 0; c < 5; c++)
                {
                    double t = m[col, c];
                    m[col, c] = m[pivot, c];
                    m[pivot, c] = t;
                }
                for (int r = 0; r < 3; r++)
                {
                    if (r == col)
                        continue;
                    double f = m[r, col] / m[col, col];
                    for (int c = col; c < 5; c++)
                        m[r, c] -= f * m[col, c];
                }
            }
            return new double[] { m[0, 3] / m[0, 0], m[1, 3] / m[1, 1], m[2, 3] / m[2, 2], m[0, 4] / m[0, 0], m[1, 4] / m[1, 1], m[2, 4] / m[2, 2] };
        }

        /// <summary>
        /// Distance in pixels from the calibrated gaze to (pointX, pointY).
        /// </summary>
        public static int testCalibration(IntPtr image, int pointX, int pointY, int logErrors,
            ref double imageQuality, ref double headMovement, ref double headSizeRatio, ref double distance)
        {
            lock (sync)
            {
                int code = measure(image);
                headValues(ref imageQuality, ref headMovement, ref headSizeRatio);
                if (code != OK)
                    return code;
                if (!markFound)
                    return EYE_GAZE_ERROR;
                double[] gaze = apply(calibration, rawGaze());
                distance = Math.Sqrt((gaze[0] - pointX) * (gaze[0] - pointX) + (gaze[1] - pointY) * (gaze[1] - pointY));
                return OK;
            }
        }
        #endregion

        #region Heat map and homography
        public static void addPointToHeatMap(int x, int y)
        {
            lock (sync)
            {
                heatPoints.Add(new Point(x, y));
            }
        }

        public static void resetHeatMap()
        {
            lock (sync)
            {
                heatPoints.Clear();
            }
        }

        /// <summary>
        /// Paints the heat map of the points gathered since the last reset into the pixel rows of
        /// a BMP (bmpPixels is the first byte after its 54-byte header, whose width, height and bit
        /// count it reads): black where no gaze fell, blue to red with the density. heatX/heatY
        /// become the densest point; with no points both the pixels and heatX/heatY stay.
        /// </summary>
        public static unsafe void getHeatMap(ref byte bmpPixels, ref int heatX, ref int heatY)
        {
            lock (sync)
            {
                if (heatPoints.Count == 0)
                    return;
                fixed (byte* p = &bmpPixels)
                {
                    int width = *(int*)(p - 54 + 18), bmpHeight = *(int*)(p - 54 + 22), bytesPerPixel = *(short*)(p - 54 + 28) / 8;
                    int height = Math.Abs(bmpHeight), stride = (width * bytesPerPixel + 3) / 4 * 4;

                    const int cell = 8;
                    int gw = (width + cell - 1) / cell, gh = (height + cell - 1) / cell;
                    double[,] density = new double[gw, gh];
                    double radius = Math.Max(2.0, height / 20.0 / cell);
                    int reach = (int)Math.Ceiling(3 * radius);
                    foreach (Point pt in heatPoints)
                    {
                        int px = pt.X / cell, py = pt.Y / cell;
                        for (int gx = Math.Max(0, px - reach); gx <= Math.Min(gw - 1, px + reach); gx++)
                            for (int gy = Math.Max(0, py - reach); gy <= Math.Min(gh - 1, py + reach); gy++)
                                density[gx, gy] += Math.Exp(-((gx - px) * (gx - px) + (gy - py) * (gy - py)) / (2 * radius * radius));
                    }

                    double max = 0;
                    for (int gx = 0; gx < gw; gx++)
                    {
                        for (int gy = 0; gy < gh; gy++)
                        {
                            if (density[gx, gy] > max)
                            {
                                max = density[gx, gy];
                                heatX = gx * cell + cell / 2;
                                heatY = gy * cell + cell / 2;
                            }
                        }
                    }
                    if (max == 0)
                        return;

                    for (int y = 0; y < height; y++)
                    {
                        byte* row = p + (bmpHeight > 0 ? height - 1 - y : y) * stride;
                        for (int x = 0; x < width; x++)
                        {
                            double v = density[x / cell, y / cell] / max;
                            if (v < 0.02)
                                continue;
                            byte* px = row + x * bytesPerPixel;
                            px[0] = (byte)(v < 0.5 ? 255 * (1 - 2 * v) : 0);
                            px[1] = (byte)(v < 0.5 ? 255 * 2 * v : 255 * (2 - 2 * v));
                            px[2] = (byte)(v < 0.5 ? 0 : 255 * (2 * v - 1));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a measured heat point with the target it belongs to, for findHomography.
        /// </summary>
        public static void addHomographyPoints(int measuredX, int measuredY, int targetX, int targetY)
        {
            lock (sync)
            {
                homographyPairs.Add(new double[] { measuredX, measuredY, targetX, targetY });
            }
        }

        /// <summary>
        /// Fits the correction from the measured points to their targets (affine, or the mean
        /// shift when that can't be fitted); from now on gaze 2 is corrected with it.
        /// </summary>
        public static void findHomography()
        {
            lock (sync)
            {
                homography = fitAffine(homographyPairs);
                if (homography == null && homographyPairs.Count > 0)
                {
                    double dx = 0, dy = 0;
                    foreach (double[] p in homographyPairs)
                    {
                        dx += p[2] - p[0];
                        dy += p[3] - p[1];
                    }
                    homography = new double[] { 1, 0, dx / homographyPairs.Count, 0, 1, dy / homographyPairs.Count };
                }
            }
        }

        /// <summary>
        /// The index-th measured point, corrected; (0, 0) when there is no correction or no such
        /// point.
        /// </summary>
        public static void returnCorrectedHomographyPoints(int index, ref int x, ref int y)
        {
            lock (sync)
            {
                x = y = 0;
                if (homography == null || index < 0 || index >= homographyPairs.Count)
                    return;
                double[] p = apply(homography, new double[] { homographyPairs[index][0], homographyPairs[index][1] });
                x = (int)Math.Round(p[0]);
                y = (int)Math.Round(p[1]);
            }
        }

        public static void logHomographyMatrix(string logFilePath, string label)
        {
            lock (sync)
            {
                string matrix = homography == null ? "none" : string.Join(" ", homography);
                File.AppendAllText(logFilePath, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + label + ": " + matrix + Environment.NewLine);
            }
        }
        #endregion
    }
}
