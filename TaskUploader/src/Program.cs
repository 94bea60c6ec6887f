/*
 * Uploads a test's result files to an FTP server in one command-line run. Main reads six
 * positional arguments, builds a UniversalTestReader for the given user, then runs Upload on a
 * background thread and joins it. Upload either zips the whole local folder and sends the archive,
 * or sends each file in the folder one by one, first converting any .wav to .mp3 and deleting the
 * .wav. Each FTP upload runs while the thread holds a named system mutex, so other processes that
 * open the same name wait their turn. Each upload gets up to three attempts, and failures are
 * appended to taskUploader_err.log in the working directory; Main exits with code 0 on both its
 * success and error paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace TaskUploader
{
    class Program
    {
        private static string testName = "";
        private static int testId = -1;
        /// <summary>
        /// A value above 0 selects zipping the folder into one archive; 0 or less uploads the files
        /// one at a time.
        /// </summary>
        private static int zipAndUpload = 0;
        private static string ftpPath = "";
        private static string localPath = "";
        /// <summary>
        /// Named mutex, shared with any process that opens the same name; it is held only around
        /// each uploadTestFile call.
        /// </summary>
        private static Mutex ftpMutex;
        private static List<string> changedFiles = new List<string>();
        private static UniversalTestReader universalTestReader;

        /// <summary>
        /// Opens the named mutex if it already exists, otherwise creates it without taking
        /// ownership; any exception from opening, such as the name not existing yet, falls through
        /// to creation.
        /// </summary>
        private static Mutex createMutex(string mutexName)
        {
            try
            {
                return Mutex.OpenExisting(mutexName);
            }
            catch
            {
                return new Mutex(false, mutexName);
            }
        }

        static void Main(string[] args)
        {
            try
            {
                ftpMutex = createMutex("FTP_MUTEX");
                // Arguments by position are FTP base path, local folder, user name, test name,
                // integer test id and integer zip flag; too few arguments or a non-integer id or
                // flag throws and is logged below.
                ftpPath = args[0];
                localPath = args[1];
                string usr = args[2];
                testName = args[3];
                testId = int.Parse(args[4]);
                zipAndUpload = int.Parse(args[5]);
                universalTestReader = new UniversalTestReader(usr);

                // Join makes Main wait until Upload finishes, so Exit runs only after all upload
                // attempts are done.
                Thread t = new Thread(Upload);
                t.IsBackground = true;
                t.Start();
                t.Join();

                Environment.Exit(0);
            }
            catch (Exception e)
            {
                // Appending keeps earlier runs' entries in the log, and the exit code stays 0 even
                // on error.
                File.AppendAllText("taskUploader_err.log", Environment.NewLine + "ERROR! " + e.Message + " " + e.StackTrace);
                Environment.Exit(0);
            }
        }

        private static void Upload()
        {
            try
            {
                Thread.Sleep(1000);
                bool result = false;
                // If the local folder is missing, the run ends with nothing uploaded and nothing
                // logged.
                if (Directory.Exists(localPath))
                {
                    if (zipAndUpload > 0)
                    {
                        // The archive sits beside the folder, e.g. C:\data\run1 gives
                        // C:\data\run1.zip.
                        String zipPath = localPath + ".zip";
                        universalTestReader.ZipFile(localPath, zipPath);
                        int attempts = 0;

                        // Tries until success or three failures: each failure increments attempts
                        // and waits two seconds, so after the third failure attempts is 3 and the
                        // loop ends with result still false.
                        while (!result && attempts < 3)
                        {
                            try
                            {
                                ftpMutex.WaitOne();
                                result = universalTestReader.uploadTestFile(testName, testId, ftpPath, zipPath);
                            }
                            catch (Exception e)
                            {
                                File.AppendAllText("taskUploader_err.log", Environment.NewLine + "UPLOAD ERROR(attempt " + attempts + ")! File: " + zipPath + Environment.NewLine + e.Message + " " + e.StackTrace);
                                result = false;
                            }
                            finally
                            {
                                ftpMutex.ReleaseMutex();
                            }

                            if (!result)
                            {
                                attempts++;
                                Thread.Sleep(2000);
                            }
                        }
                    }
                    else
                    {
                        // Only files directly in the folder are taken, not subfolders; result and
                        // attempts are reset per file, so one file's failure does not stop the
                        // rest.
                        String[] fileList = Directory.GetFiles(localPath);
                        foreach (String path in fileList)
                        {
                            result = false;
                            int attempts = 0;

                            while (!result && attempts < 3)
                            {
                                // Tracks whether WaitOne ran, so the finally releases the mutex
                                // only when this thread took it, not when conversion fails first.
                                bool mutexTaken = false;
                                try
                                {
                                    // ToLower makes the match case-insensitive, so .WAV and .Wav
                                    // are converted too.
                                    if (getFileExtension(path).ToLower().CompareTo(".wav") == 0)
                                    {
                                        String mp3Path = getPathWithoutExtension(path) + ".mp3";
                                        lameWavToMp3(path, mp3Path);
                                        
                                        // The conversion counts as successful only if the .mp3
                                        // exists, since the encoder's exit code is never read; if
                                        // it is missing, result stays false and the attempt counts
                                        // as a failure.
                                        if (File.Exists(mp3Path))
                                        {
                                            File.Delete(path);
                                            ftpMutex.WaitOne();
                                            mutexTaken = true;
                                            result = universalTestReader.uploadTestFile(testName, testId, ftpPath, mp3Path);
                                        }
                                        else
                                        {
                                            File.AppendAllText("taskUploader_err.log", Environment.NewLine + "File not found: " + mp3Path + Environment.NewLine + "Lame mp3 conversion failed!");
                                        }
                                    }
                                    else
                                    {
                                        ftpMutex.WaitOne();
                                        mutexTaken = true;
                                        result = universalTestReader.uploadTestFile(testName, testId, ftpPath, path);
                                    }
                                }
                                catch (Exception e)
                                {
                                    File.AppendAllText("taskUploader_err.log", Environment.NewLine + "UPLOAD ERROR(attempt " + attempts + ")! File: " + path + Environment.NewLine + e.Message + " " + e.StackTrace);
                                    result = false;
                                }
                                finally
                                {
                                    if (mutexTaken) ftpMutex.ReleaseMutex();
                                }

                                if (!result)
                                {
                                    attempts++;
                                    Thread.Sleep(2000);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                File.AppendAllText("taskUploader_err.log", Environment.NewLine + "ERROR! " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Returns the text from the last dot on, e.g. "x\take.wav" gives ".wav"; no dot, or a dot
        /// only at index 0, gives "".
        /// </summary>
        private static String getFileExtension(String path)
        {
            int pos = path.LastIndexOf(".");
            if (pos > 0)
            {
                return path.Substring(pos);
            }
            return "";
        }

        /// <summary>
        /// Cuts at the same last dot as getFileExtension, so "x\take.wav" becomes "x\take", to
        /// which the caller appends ".mp3".
        /// </summary>
        private static String getPathWithoutExtension(String path)
        {
            int pos = path.LastIndexOf(".");
            if (pos > 0)
            {
                return path.Remove(pos);
            }
            return path;
        }

        /// <summary>
        /// Runs lame.exe hidden, with -V2 and the two paths quoted so spaces survive, and blocks
        /// until it exits; the exit code is not read.
        /// </summary>
        private static void lameWavToMp3(string wavFile, string outmp3File)
        {
            Process p = new Process();
            p.StartInfo.FileName = "lame.exe";
            p.StartInfo.Arguments = "-V2 \"" + wavFile + "\" \"" + outmp3File + "\"";
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.EnableRaisingEvents = true;
            p.Start();
            p.WaitForExit();
            p.Close();
        }
    }
}
