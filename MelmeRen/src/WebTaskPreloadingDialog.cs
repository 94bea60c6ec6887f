/*
 * Runs a minimized WinForms dialog whose WebBrowser loads, one after another, the webscreen pages
 * named in a settings XML file, and then closes itself. The constructor loads the file and
 * captures the UI thread's SynchronizationContext. When the dialog is shown, a background thread
 * runs startPreloading. That thread hands each navigation to the UI thread with Send, then waits
 * on the shared sleeper object until the DocumentCompleted handler pulses it or 5 seconds pass.
 * Work stops early once the owner form is null, disposed or hidden, and the dialog is closed and
 * disposed on the UI thread at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace MelmeRen
{
    public class WebTaskPreloadingDialog : Form
    {
        private const int CP_NOCLOSE_BUTTON = 0x200;

        /// <summary>
        /// Feature and flag values passed to CoInternetSetFeatureEnabled; the constructor passes
        /// FEATURE_DISABLE_NAVIGATION_SOUNDS with SET_FEATURE_ON_PROCESS.
        /// </summary>
        const int FEATURE_DISABLE_NAVIGATION_SOUNDS = 21;
        const int SET_FEATURE_ON_THREAD = 0x00000001;
        const int SET_FEATURE_ON_PROCESS = 0x00000002;
        const int SET_FEATURE_IN_REGISTRY = 0x00000004;
        const int SET_FEATURE_ON_THREAD_LOCALMACHINE = 0x00000008;
        const int SET_FEATURE_ON_THREAD_INTRANET = 0x00000010;
        const int SET_FEATURE_ON_THREAD_TRUSTED = 0x00000020;
        const int SET_FEATURE_ON_THREAD_INTERNET = 0x00000040;
        const int SET_FEATURE_ON_THREAD_RESTRICTED = 0x00000080;

        /// <summary>
        /// Element children of the XML root, in document order; stays null if the constructor's
        /// load throws.
        /// </summary>
        private List<XmlElement> xmlElements;
        /// <summary>
        /// Output attribute value that preloading starts from; null or blank means every element is
        /// processed.
        /// </summary>
        private String startTaskName;

        /// <summary>
        /// Captured in the constructor, so the dialog must be created on the UI thread for the
        /// worker's Send calls to run NavigateToPage and CloseForm there.
        /// </summary>
        private SynchronizationContext synchronizationContext;
        /// <summary>
        /// Monitor object shared by the worker thread, which waits on it, and the DocumentCompleted
        /// handler, which pulses it.
        /// </summary>
        private object sleeper;
        private Thread preloadingThread;

        private IContainer components = null;
        private WebBrowser webBrowser1;

        [DllImport(@"urlmon.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Error)]
        static extern int CoInternetSetFeatureEnabled(
            int FeatureEntry,
            [MarshalAs(UnmanagedType.U4)] int dwFlags,
            bool fEnable);

        /// <summary>
        /// ORs 0x200 into the window class style; as CS_NOCLOSE this removes Close from the window
        /// menu, so the user cannot close the dialog while it preloads.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams handleParam = base.CreateParams;
                handleParam.ClassStyle |= CP_NOCLOSE_BUTTON;
                return handleParam;
            }
        }

        /// <summary>
        /// Keeps only element nodes among the direct children, skipping text, comment and other
        /// node types; returns an empty list when there are no children.
        /// </summary>
        private List<XmlElement> readXmlElements(XmlNode root)
        {
            List<XmlElement> xmlElements = new List<XmlElement>();

            if (root.HasChildNodes)
            {
                for (int i = 0; i < root.ChildNodes.Count; i++)
                {
                    XmlNode xmlNode = root.ChildNodes[i];

                    if (xmlNode.NodeType == XmlNodeType.Element)
                    {
                        xmlElements.Add(xmlNode as XmlElement);
                    }
                }
            }

            return xmlElements;
        }

        /// <summary>
        /// Returns false without navigating when freeBrowsing is "true" or useChromium is not
        /// "false"; otherwise returns true, including for elements not named webtask. Comparisons
        /// are case-sensitive after trimming, so "True" does not count as true.
        /// </summary>
        private Boolean processWebtaskElements(XmlElement webtaskElement)
        {
            if (webtaskElement.Name.Trim().CompareTo("webtask") == 0)
            {
                bool freeBrowsing = webtaskElement.HasAttribute("freeBrowsing") && (webtaskElement.GetAttribute("freeBrowsing").Trim().CompareTo("true") == 0);
                bool useChromium;

                if (webtaskElement.HasAttribute("useChromium"))
                {
                    useChromium = (webtaskElement.GetAttribute("useChromium").Trim().CompareTo("true") == 0);
                }
                else
                {
                    // A missing useChromium attribute counts as true, so a webtask is only
                    // preloaded when it says useChromium="false".
                    useChromium = true;
                }

                if (freeBrowsing || useChromium)
                {
                    return false;
                }
                else
                {
                    if (webtaskElement.HasChildNodes)
                    {
                        string httpHref = "";

                        List<XmlElement> childElements = readXmlElements(webtaskElement);

                        foreach (XmlElement xmlElement in childElements)
                        {
                            if (xmlElement.Name.Trim().CompareTo("webscreen") == 0)
                            {
                                // GetAttribute returns an empty string when src is absent, so the
                                // length check below skips such webscreens.
                                httpHref = xmlElement.GetAttribute("src");

                                if (httpHref.Length > 0)
                                {
                                    // Syncronus call here.
                                    synchronizationContext.Send(new SendOrPostCallback(NavigateToPage), httpHref);

                                    // Give a syncronization delay
                                    Thread.Sleep(100);

                                    // Now we need to wait for the completion of the navigation
                                    // in the WebCopmleted event handler, since the main page
                                    // may have consisted of the frames.
                                    // For this purpose, use the locker mechanizm on the Sleeper instance
                                    // Controled fom the WebBrowser event handler (Completed). Max 5 sec delay.
                                    lock (sleeper)
                                    {
                                        // Returns when DocumentCompleted pulses or after 5000 ms,
                                        // so a page that never finishes loading holds the worker
                                        // for at most 5 seconds.
                                        Monitor.Wait(sleeper, 5000);
                                    }

                                    // If was closed...
                                    if (this.Owner == null ||
                                        this.Owner.IsDisposed ||
                                        !this.Owner.Visible)
                                    {
                                        // Stops the remaining webscreens of this webtask; the
                                        // method still returns true.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        private void startPreloading()
        {
            try
            {
                if (startTaskName != null && startTaskName.Trim().Length > 0)
                {
                    int elementIndex = 0;

                    // Finds the first element whose output attribute exactly matches
                    // startTaskName, without trimming. For outputs A, B, C and start "B", the
                    // index ends at 1; if nothing matches, the index reaches Count and the next
                    // loop does nothing.
                    while (
                            this.Owner != null &&
                            !this.Owner.IsDisposed &&
                            this.Owner.Visible &&
                            elementIndex < xmlElements.Count
                        )
                    {
                        if (xmlElements[elementIndex].GetAttribute("output").CompareTo(startTaskName) == 0)
                        {
                            break;
                        }

                        elementIndex++;
                    }

                    // Processes the matched element and every later one, checking the owner before
                    // each.
                    while (
                            this.Owner != null &&
                            !this.Owner.IsDisposed &&
                            this.Owner.Visible &&
                            elementIndex < xmlElements.Count
                        )
                    {
                        processWebtaskElements(xmlElements[elementIndex]);

                        elementIndex++;
                    }
                }
                else
                {
                    // No start task is given, so every element is processed in order, checking the
                    // owner after each.
                    foreach (XmlElement xmlElement in xmlElements)
                    {
                        processWebtaskElements(xmlElement);

                        // If was closed...
                        if (this.Owner == null ||
                            this.Owner.IsDisposed ||
                            !this.Owner.Visible)
                        {
                            break;
                        }
                    }
                }

                // Send blocks the worker until the UI thread has closed and disposed the dialog.
                // An exception anywhere above lands in the empty catch and skips this call.
                synchronizationContext.Send(new SendOrPostCallback(CloseForm), null);
            }
            catch
            {
            }
        }

        public WebTaskPreloadingDialog(String localPath, String currentTask)
        {
            InitializeComponent();

            try
            {
                // Turns off navigation click sounds for the whole process.
                CoInternetSetFeatureEnabled(FEATURE_DISABLE_NAVIGATION_SOUNDS, SET_FEATURE_ON_PROCESS, true);

                this.synchronizationContext = SynchronizationContext.Current;
                this.sleeper = new object();
                this.startTaskName = currentTask;

                XmlDocument xmlDocument = new XmlDocument();
                // The file name comes from application settings and is joined to localPath with a
                // backslash; a load failure is swallowed here.
                xmlDocument.Load(localPath + @"\" + Properties.Settings.Default.xml_file_name);

                this.xmlElements = readXmlElements(xmlDocument.DocumentElement);
            }
            catch
            {
            }
        }

        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                // Frames raise DocumentCompleted with their own URL, so only a completion whose
                // path equals the browser's current path wakes the worker. Only AbsolutePath is
                // compared, so query strings are ignored.
                if (e.Url.AbsolutePath.CompareTo(webBrowser1.Url.AbsolutePath) == 0)
                {
                    lock (sleeper)
                    {
                        Monitor.PulseAll(sleeper);
                    }
                }
            }
            catch
            {
            }
        }

        private void CloseForm(object state)
        {
            // Runs on the UI thread through Send and shares the lock on this with NavigateToPage.
            lock (this)
            {
                Close();
                Dispose();
            }
        }

        private void NavigateToPage(object href)
        {
            lock (this)
            {
                // Runs on the UI thread through Send; href is the src string passed by
                // processWebtaskElements.
                webBrowser1.Navigate(href.ToString());
            }
        }

        private void WebTaskPreloadingDialog_shown(object sender, EventArgs e)
        {
            try
            {
                // Started on Shown so that the Owner checks in startPreloading see a visible
                // owner; as a background thread it does not keep the process alive.
                preloadingThread = new Thread(new ThreadStart(startPreloading));
                preloadingThread.IsBackground = true;
                preloadingThread.Start();
            }
            catch
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components is never assigned in InitializeComponent, so only the base form disposal
            // runs here.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The browser fills a form that opens minimized, and script errors from the preloaded
        /// pages are suppressed.
        /// </summary>
        private void InitializeComponent()
        {
            this.webBrowser1 = new WebBrowser();
            this.SuspendLayout();
            // 
            // webBrowser1
            // 
            this.webBrowser1.Dock = DockStyle.Fill;
            this.webBrowser1.Location = new System.Drawing.Point(0, 0);
            this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.ScriptErrorsSuppressed = true;
            this.webBrowser1.Size = new System.Drawing.Size(1276, 755);
            this.webBrowser1.TabIndex = 0;
            this.webBrowser1.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.webBrowser1_DocumentCompleted);
            // 
            // WebTaskPreloadingDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1276, 755);
            this.Controls.Add(this.webBrowser1);
            this.Name = "WebTaskPreloadingDialog";
            this.Text = "WebTask is preparing, please do not close...";
            this.WindowState = FormWindowState.Minimized;
            this.Shown += new EventHandler(this.WebTaskPreloadingDialog_shown);
            this.ResumeLayout(false);
        }
    }
}
