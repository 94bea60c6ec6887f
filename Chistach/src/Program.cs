/*
 * Waits on a worker thread until none of the listed uploader or MelmeRen processes is running,
 * checking every five seconds. It then deletes leftover model and settings files relative to the
 * working directory and, when autostart.pt says true, launches the silent uninstaller. Main only
 * starts the worker, joins it and exits with code 0 whether or not an error occurred.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace Chistach
{
    class Program
    {
        static void Main(string[] args)
        {
            Thread thread;

            try
            {
                // Join below blocks Main until the cleanup finishes, so the background flag does
                // not cut the work short.
                thread = new Thread(Pochisti);
                thread.IsBackground = true;
                thread.Start();
                thread.Join();

                Environment.Exit(0);            
            
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR! " + ex.Message + " " + ex.StackTrace);
                Environment.Exit(0);
            }
        }

        private static void Pochisti()
        {
            bool wait = true;

            try
            {
                // wait starts true so the first scan runs after the first five-second pause.
                while (wait)
                {
                    Thread.Sleep(5000);
                    Process[] proc = Process.GetProcesses();
                    foreach (Process p in proc)
                    {
                        // Each process overwrites wait, and the break keeps it true once a match
                        // is found, so the loop ends only when a full scan finds no match.
                        wait = (p.ProcessName.CompareTo("SyncUploader.exe") == 0) ||
                               (p.ProcessName.CompareTo("SyncUploader") == 0) ||
                               (p.ProcessName.CompareTo("TaskUploader.exe") == 0) ||
                               (p.ProcessName.CompareTo("TaskUploader") == 0) ||
                               (p.ProcessName.CompareTo("MelmeRen.exe") == 0) ||
                               (p.ProcessName.CompareTo("MelmeRen") == 0);

                        if (wait)
                        {
                            break;
                        }                            
                    }
                }

                // Deletions run only after the watched processes are gone; any exception from here
                // on skips the remaining steps and goes to the outer catch.
                if (File.Exists(@"opencvTmp\" + "insight.dll"))
                {
                    File.Delete(@"opencvTmp\" + "insight.dll");
                }

                if (File.Exists(@"opencvTmp\" + "MelmeRenAlgo.dll"))
                {
                    File.Delete(@"opencvTmp\" + "MelmeRenAlgo.dll");
                }

                if (File.Exists(@"opencvTmp\" + "Algo.yaml"))
                {
                    File.Delete(@"opencvTmp\" + "Algo.yaml");
                }

                if (File.Exists("inSightSettings.ini"))
                {
                    File.Delete("inSightSettings.ini");
                }

                if (File.Exists("autostart.pt"))
                {
                    String str = File.ReadAllText("autostart.pt").Trim();

                    // Only the exact text true, after trimming surrounding whitespace, triggers
                    // the uninstaller.
                    if (str.CompareTo("true") == 0)
                    {
                        try
                        {
                            var s = new System.Diagnostics.Process();
                            s.StartInfo.FileName = @"unins000.exe";
                            s.StartInfo.Arguments = " /VERYSILENT /NORESTART";
                            // The uninstaller is started but not awaited; a failure to start it is
                            // logged with a timestamp instead of aborting the thread.
                            s.Start();
                        }
                        catch (Exception ex)
                        {
                            File.AppendAllText("AppErrorLog.log", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " Can't uninstall MelmeRen automatically, try manually!  " + ex.Message + Environment.NewLine);
                        }

                        
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR! " + ex.Message + " " + ex.StackTrace);
            }
        }
    }
}
