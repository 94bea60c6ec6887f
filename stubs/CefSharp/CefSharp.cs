// Stand-in for CefSharp (the Chromium renderer for WinForms), which can't be had here.
// It renders no HTML: ChromiumWebBrowser fetches the page over HTTP and shows its text, and
// raises the load events that its callers wait for. Scripts are not run.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace CefSharp
{
    public interface IBrowser
    {
        void GoBack();
    }

    public class CefSettings
    {
        public int RemoteDebuggingPort { get; set; }
        public string CachePath { get; set; }
    }

    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        public static bool Initialize(CefSettings settings)
        {
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public FrameLoadStartEventArgs(IBrowser browser, string url) { Browser = browser; Url = url; }
        public IBrowser Browser { get; private set; }
        public string Url { get; private set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IBrowser browser, string url) { Browser = browser; Url = url; }
        public IBrowser Browser { get; private set; }
        public string Url { get; private set; }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Panel, IBrowser
    {
        private readonly List<string> history = new List<string>();
        private readonly Dictionary<string, object> jsObjects = new Dictionary<string, object>();
        private readonly TextBox view = new TextBox();
        private readonly SynchronizationContext ui;
        private bool goBackAsked;
        private bool starting;
        private string pending;

        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public ChromiumWebBrowser(string address)
        {
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            view.Multiline = true;
            view.ReadOnly = true;
            view.ScrollBars = ScrollBars.Vertical;
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
            Address = "";
            if (!string.IsNullOrEmpty(address))
            {
                Load(address);
            }
        }

        public string Address { get; private set; }
        public bool CanGoBack { get { return history.Count > 1; } }
        public bool IsBrowserInitialized { get { return true; } }
        public IDictionary<string, object> JsObjects { get { return jsObjects; } }
        public string PageText { get { return view.Text; } }

        public IBrowser GetBrowser()
        {
            return this;
        }

        public void RegisterJsObject(string name, object objectToBind)
        {
            jsObjects[name] = objectToBind;
        }

        // No script engine here: scripts are accepted and not run.
        public void ExecuteScriptAsync(string script)
        {
        }

        public void Load(string url)
        {
            // A Load asked before the first page has started replaces that page, as in CefSharp.
            pending = url;
            ui.Post(delegate { if (url == pending || history.Count > 0) Navigate(url); }, null);
        }

        public void Back()
        {
            GoBack();
        }

        public void GoBack()
        {
            // Asked while a navigation starts, going back cancels it; with nothing to go back to,
            // the page loads all the same.
            if (starting)
            {
                goBackAsked = history.Count > 0;
                return;
            }
            if (history.Count > 1)
            {
                history.RemoveAt(history.Count - 1);
                string previous = history[history.Count - 1];
                history.RemoveAt(history.Count - 1);
                ui.Post(delegate { Navigate(previous); }, null);
            }
        }

        private void Navigate(string url)
        {
            if (IsDisposed)
            {
                return;
            }
            goBackAsked = false;
            if (FrameLoadStart != null)
            {
                starting = true;
                FrameLoadStart(this, new FrameLoadStartEventArgs(this, url));
                starting = false;
            }
            if (goBackAsked || IsDisposed)
            {
                return;
            }
            Address = url;
            history.Add(url);
            ThreadPool.QueueUserWorkItem(delegate
            {
                string text = Fetch(url);
                ui.Post(delegate
                {
                    if (IsDisposed || Address != url)
                    {
                        return;
                    }
                    view.Text = text;
                    if (FrameLoadEnd != null)
                    {
                        FrameLoadEnd(this, new FrameLoadEndEventArgs(this, url));
                    }
                }, null);
            });
        }

        private static string Fetch(string url)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    string html = client.DownloadString(url);
                    string text = Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    text = Regex.Replace(text, "<[^>]+>", " ");
                    return url + Environment.NewLine + Environment.NewLine + WebUtility.HtmlDecode(Regex.Replace(text, "[ \\t]+", " ").Trim());
                }
            }
            catch (Exception e)
            {
                return url + Environment.NewLine + Environment.NewLine + e.Message;
            }
        }
    }
}
