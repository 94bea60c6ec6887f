using System;
using System.IO;
using System.Threading;

namespace SyncUploader
{
    class Program
    {
        private static Mutex ftpMutex;

        /// <summary>
        /// Opens the named mutex if another process already created it, otherwise creates it
        /// unowned.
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
                // Arguments in order: FTP base path, the test's video folder, user, test name and
                // test id.
                string ftpPath = args[0];
                string localPath = args[1];
                string usr = args[2];
                string testName = args[3];
                int testId = int.Parse(args[4]);
                UniversalTestReader universalTestReader = new UniversalTestReader(usr);

                // While the test runs the folder is uploaded again every few seconds. The status
                // is read before each upload, so once the test is done one last upload follows
                // and then the program ends.
                bool done = false;
                while (!done)
                {
                    done = universalTestReader.isTestDone(testId);
                    try
                    {
                        ftpMutex.WaitOne();
                        universalTestReader.uploadTestFolder(testName, testId, ftpPath, localPath);
                    }
                    catch (Exception e)
                    {
                        File.AppendAllText("syncUploader_err.log", Environment.NewLine + "UPLOAD ERROR! Folder: " + localPath + Environment.NewLine + e.Message + " " + e.StackTrace);
                    }
                    finally
                    {
                        ftpMutex.ReleaseMutex();
                    }

                    if (!done)
                    {
                        Thread.Sleep(5000);
                    }
                }

                Environment.Exit(0);
            }
            catch (Exception e)
            {
                File.AppendAllText("syncUploader_err.log", Environment.NewLine + "ERROR! " + e.Message + " " + e.StackTrace);
                Environment.Exit(0);
            }
        }
    }
}
