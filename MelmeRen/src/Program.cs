/*
 * Checks network reachability, the installed .NET Framework and the Internet Explorer version
 * before the main window opens. Main first calls checkPorts, which probes a test URL over HTTP;
 * while that fails, a dialog reports the port and lets the user retry or abort. It then reads the
 * registry for the framework and IE versions and writes a browser emulation value for this
 * executable. Finally startApp launches an external helper and runs the main form. The FTP helpers
 * list a remote directory and pick the highest numbered update archive, and every failure along
 * the way is appended to AppErrorLog.log in the working directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Ports;
using System.Media;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Microsoft.Win32;
using MelmeRen.Properties;
using System.Diagnostics;

namespace MelmeRen
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                // A nonzero result is the port that failed the reachability test; zero means the
                // test URL answered with 200.
                int port = checkPorts();

                while (port > 0)
                {
                    PortCheckMessageDialog f = new PortCheckMessageDialog(port);
                    f.StartPosition = FormStartPosition.CenterScreen;
                    f.ShowDialog();
                    // Abort is the only way out of the loop while the port still fails; any other
                    // result re-runs the check.
                    if (f.DialogResult == DialogResult.Abort)
                    {
                        break;
                    }
                    port = checkPorts();
                }

                // Still positive here only after an Abort. No message loop is running yet, so Main
                // then returns without starting anything.
                if (port > 0)
                {
                    Application.Exit();
                }
                else
                {
                    RegistryKey installed_versions = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP");
                    string[] version_names = installed_versions.GetSubKeyNames();
                    //version names start with 'v', eg, 'v3.5' which needs to be trimmed off before conversion
                    double Framework = Convert.ToDouble(version_names[version_names.Length - 1].Remove(0, 1), System.Globalization.CultureInfo.InvariantCulture);
                    int SP = Convert.ToInt32(installed_versions.OpenSubKey(version_names[version_names.Length - 1]).GetValue("SP", 0));
                    if (Framework < 3.5)
                    {
                        DotNetUpdateDialog dlg = new DotNetUpdateDialog();
                        dlg.ShowDialog();
                        Application.Exit();
                    }
                    else
                    {
                        // Read from the WOW6432Node view; a null result means the value or key was
                        // not found there.
                        object version = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Internet Explorer", "Version", null);

                        if (version != null)
                        {
                            dynamic _value = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION", "MelmeRen.exe", null);
                            string ver = version.ToString().Trim();
                            // The prefix of the IE Version string selects the emulation value,
                            // e.g. "9.11.x" gets 11001 and "9.10.x" gets 10001. Any other "9."
                            // version gets 9999.
                            if (ver.StartsWith("9.11"))
                            {
                                // The value is written only when it is absent or different, so
                                // repeated starts leave an existing matching entry alone. Writing
                                // under HKEY_LOCAL_MACHINE can throw without sufficient rights,
                                // which also ends in the catch below.
                                if (_value == null || _value.ToString().Trim().CompareTo("11001") != 0)
                                {
                                    Microsoft.Win32.Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION", "MelmeRen.exe", 11001, Microsoft.Win32.RegistryValueKind.DWord);
                                }
                            }
                            else if (ver.StartsWith("9.10"))
                            {
                                if (_value == null || _value.ToString().Trim().CompareTo("10001") != 0)
                                {
                                    Microsoft.Win32.Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION", "MelmeRen.exe", 10001, Microsoft.Win32.RegistryValueKind.DWord);
                                }
                            }
                            else if (ver.StartsWith("9."))
                            {
                                if (_value == null || _value.ToString().Trim().CompareTo("9999") != 0)
                                {
                                    Microsoft.Win32.Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION", "MelmeRen.exe", 9999, Microsoft.Win32.RegistryValueKind.DWord);
                                }
                            }
                            else
                            {
                                File.AppendAllText("AppErrorLog.log", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " Internet explorer version < 9!  " + Environment.NewLine);

                                MessageBox.Show(Resources.internetExplorerOldVerWarning, "Warning");
                            }
                        }
                        else
                        {
                            File.AppendAllText("AppErrorLog.log", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " Can't find IE Version!  " + Environment.NewLine);

                            MessageBox.Show(Resources.internetExplorerMissingWarning, "Warning");
                        }
                        
                        // Reached whatever the IE check found; an old or missing IE only produces
                        // a warning.
                        startApp();
                    }
                }
            }
            catch (Exception x)
            {
                // Any exception from the checks above, including registry, format and dialog
                // errors, is logged and the app is started anyway.
                File.AppendAllText("AppErrorLog.log", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + ".NET version problem or can't start Updater!   " + x.Message + Environment.NewLine);

                startApp();
            }
        }


        #region startApp
        /// <summary>
        /// Starts the helper and then the main window as two independent steps, so a failure
        /// launching the helper does not stop the form from running.
        /// </summary>
        private static void startApp()
        {
            try
            {
                // FileName is relative, so ctc.exe is resolved from the current directory and
                // system search path, not necessarily from the application's folder.
                System.Diagnostics.Process p = new System.Diagnostics.Process()
                {
                    StartInfo = { FileName = "ctc.exe" }
                };
                p.Start();
            }
            catch (Exception x) { File.AppendAllText("AppErrorLog.log", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " Can't start Chistach!  " + x.Message + Environment.NewLine); }

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Blocks until the main form closes, after which Main returns.
                Application.Run(new Form1());
            }
            catch (Exception z) { File.AppendAllText("AppErrorLog.log", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " ERROR during app start!  " + z.Message + Environment.NewLine); }
        }
        #endregion

        #region FTP
        /// <summary>
        /// Returns the entries of an FTP directory, skipping names that start with a dot, and wraps
        /// any failure in an exception carrying the localized FtpListDirError text.
        /// </summary>
        private static List<string> listFiles(string uri)
        {
            try
            {
                FtpWebRequest ListRequest = (FtpWebRequest)WebRequest.Create(new Uri(uri));
                ListRequest.Credentials = new NetworkCredential("updates_user@ftp.example", Settings.Default.ftp_updates_password);
                ListRequest.KeepAlive = false;

                //NLST lists the file names without hidden files (starting with a dot):
                ListRequest.Method = WebRequestMethods.Ftp.ListDirectory;

                ListRequest.UseBinary = true;

                FtpWebResponse response = (FtpWebResponse)ListRequest.GetResponse();

                StreamReader streamReader = new StreamReader(response.GetResponseStream());

                List<string> directories = new List<string>();

                string line = streamReader.ReadLine();
                // Reading stops at the first empty line as well as at end of stream, so entries
                // after a blank line are not returned.
                while (!String.IsNullOrEmpty(line))
                {
                    if (!line.StartsWith("."))
                    {
                        directories.Add(line);
                    }
                    line = streamReader.ReadLine();
                }

                streamReader.Close();
                response.Close();

                return directories;
            }
            catch (Exception ex)
            {
                throw new Exception(Resources.FtpListDirError + " " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the largest numeric archive name in the listing, or -1 if none parse. For
        /// "12.zip", "7.zip" and "notes.txt" it strips ".zip", parses 12 and 7, skips the text file
        /// and returns 12. Exceptions from listFiles propagate to the caller.
        /// </summary>
        private static int getLatestUpdateNumber(string url)
        {
            List<string> updFiles = listFiles(url);

            List<int> num = new List<int>();

            foreach (string f in updFiles)
            {
                string clearName = f.Replace(".zip", "");
                int numVal = 0;
                if (int.TryParse(clearName, out numVal))
                {
                    num.Add(numVal);
                }
            }

            if (num.Count > 0)
            {
                return num.Max();
            }

            return -1;
        }
        #endregion FTP

        #region portCheck

        /// <summary>
        /// Returns 0 when an FTP directory listing on the configured path succeeds and 21 when it
        /// raises a WebException, with or without a server response. Exceptions of other types
        /// propagate.
        /// </summary>
        private static int checkFtpPort()
        {
            int res = 0;

            try
            {
                FtpWebRequest ListRequest = (FtpWebRequest)WebRequest.Create(new Uri(Settings.Default.ftp_path));
                ListRequest.Method = WebRequestMethods.Ftp.ListDirectory;

                ListRequest.Credentials = new NetworkCredential("porttest@ftp.example", Settings.Default.ftp_porttest_password);
                ListRequest.UsePassive = true;
                ListRequest.UseBinary = true;
                ListRequest.KeepAlive = false;

                FtpWebResponse response = (FtpWebResponse)ListRequest.GetResponse();

                Stream dataStream = response.GetResponseStream();
                // Close the streams and the response.
                dataStream.Close();
                response.Close();

            }
            catch (WebException e)
            {
                FtpWebResponse response = (FtpWebResponse)e.Response;
                if (response == null)
                {
                    res = 21;
                }
                else if (response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    //directory is empty
                    response.Close();
                    res = 21;
                }
                else
                {
                    //another problem
                    response.Close();
                    res = 21;
                }
            }

            return res;
        } 

        /// <summary>
        /// Returns 0 when the address answers with status 200. Otherwise it returns 443 when ssl is
        /// set and 80 when it is not, whether the failure is a non-200 response or a WebException.
        /// A malformed address throws from WebRequest.Create and is not caught here.
        /// </summary>
        public static int checkHttpPort(string adr, bool ssl)
        {
            int res = 0;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(adr);
                HttpWebResponse resp = (HttpWebResponse)request.GetResponse();
                if (HttpStatusCode.OK == resp.StatusCode)
                {
                    resp.Close();
                }
                else
                {
                    resp.Close();
                    if (ssl)
                    {
                        //https
                        res = 443;
                    }
                    else
                    {
                        //http
                        res = 80;
                    }
                }
            }
            catch (WebException e)
            {
                // A WebException may carry an error response whose connection has to be released;
                // it is null on timeouts and name resolution failures.
                if (e.Response != null) e.Response.Close();
                if (ssl)
                {
                    //https
                    res = 443;
                }
                else
                {
                    //http
                    res = 80;
                }
            }

            return res;
        }

        /// <summary>
        /// Only the plain HTTP probe is run, so the result is either 80 or 0.
        /// </summary>
        static private int checkPorts()
        {
            int httpPort = checkHttpPort(Settings.Default.port_test_url, false);

            if (httpPort > 0)
            {
                return httpPort;
            }

            return 0;
        }

        #endregion

    }
}
