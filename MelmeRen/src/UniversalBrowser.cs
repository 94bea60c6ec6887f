using System;
using System.Drawing;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

namespace MelmeRen
{
    /// <summary>
    /// The web task's browser: CefSharp's ChromiumWebBrowser or the WinForms WebBrowser. With
    /// Chromium, clicks and scrolls reach the dialog through the registered object: injected
    /// scripts write them into it and the dialog polls it. With WebBrowser, the document's own
    /// click and scroll events call the dialog's handlers.
    /// </summary>
    public class UniversalBrowser
    {
        private ChromiumWebBrowser chromiumBrowser;
        private WebBrowser webBrowser;
        private Control browserControl; // whichever of the two is used

        // Object registered into the page, and the name the scripts know it by
        private JSBound bound;
        private string boundName;

        public UniversalBrowser(string url, bool useChromium)
        {
            if (useChromium)
            {
                chromiumBrowser = new ChromiumWebBrowser(url);
                browserControl = chromiumBrowser;
            }
            else
            {
                webBrowser = new WebBrowser();
                webBrowser.Navigate(url);
                browserControl = webBrowser;
            }
        }

        #region Navigation

        /// <summary>
        /// The current page's address; empty before any page has been shown.
        /// </summary>
        public string Address
        {
            get
            {
                if (chromiumBrowser != null)
                {
                    return chromiumBrowser.Address ?? "";
                }
                return webBrowser.Url == null ? "" : webBrowser.Url.ToString();
            }
        }

        public bool CanGoBack
        {
            get
            {
                return chromiumBrowser != null ? chromiumBrowser.CanGoBack : webBrowser.CanGoBack;
            }
        }

        public void Back()
        {
            if (chromiumBrowser != null)
            {
                chromiumBrowser.Back();
            }
            else
            {
                webBrowser.GoBack();
            }
        }

        public void Load(string url)
        {
            if (chromiumBrowser != null)
            {
                chromiumBrowser.Load(url);
            }
            else
            {
                webBrowser.Navigate(url);
            }
        }

        #endregion

        #region Control

        public Point Location
        {
            get { return browserControl.Location; }
        }

        public int Width
        {
            get { return browserControl.Width; }
        }

        public int Height
        {
            get { return browserControl.Height; }
        }

        public void addBrowserToPanel(Panel panel)
        {
            browserControl.Dock = DockStyle.Fill;
            panel.Controls.Add(browserControl);
        }

        public void Dispose()
        {
            browserControl.Dispose();
        }

        #endregion

        #region Events

        // Load start: Chromium's FrameLoadStart, or WebBrowser's Navigating (which can cancel)
        public void AttachOnFrameLoadStart(EventHandler<FrameLoadStartEventArgs> cefHandler, WebBrowserNavigatingEventHandler ieHandler)
        {
            if (chromiumBrowser != null)
            {
                chromiumBrowser.FrameLoadStart += cefHandler;
            }
            else
            {
                webBrowser.Navigating += ieHandler;
            }
        }

        public void DetachOnFrameLoadStart(EventHandler<FrameLoadStartEventArgs> cefHandler, WebBrowserNavigatingEventHandler ieHandler)
        {
            if (chromiumBrowser != null)
            {
                chromiumBrowser.FrameLoadStart -= cefHandler;
            }
            else
            {
                webBrowser.Navigating -= ieHandler;
            }
        }

        // Load end: Chromium's FrameLoadEnd, or WebBrowser's DocumentCompleted and Navigated
        public void AttachOnFrameLoadEnd(EventHandler<FrameLoadEndEventArgs> cefHandler, WebBrowserDocumentCompletedEventHandler ieCompleted, WebBrowserNavigatedEventHandler ieNavigated)
        {
            if (chromiumBrowser != null)
            {
                chromiumBrowser.FrameLoadEnd += cefHandler;
            }
            else
            {
                webBrowser.DocumentCompleted += ieCompleted;
                webBrowser.Navigated += ieNavigated;
            }
        }

        public void DetachOnFrameLoadEnd(EventHandler<FrameLoadEndEventArgs> cefHandler, WebBrowserDocumentCompletedEventHandler ieCompleted, WebBrowserNavigatedEventHandler ieNavigated)
        {
            if (chromiumBrowser != null)
            {
                chromiumBrowser.FrameLoadEnd -= cefHandler;
            }
            else
            {
                webBrowser.DocumentCompleted -= ieCompleted;
                webBrowser.Navigated -= ieNavigated;
            }
        }

        /// <summary>
        /// Chromium: the page writes each click's client coordinates into the bound object.
        /// WebBrowser: the document's click calls the handler. Both are set once per document,
        /// however often this is called.
        /// </summary>
        public void AttachClick(HtmlElementEventHandler handler)
        {
            if (chromiumBrowser != null)
            {
                chromiumBrowser.ExecuteScriptAsync("document.onclick = function (e) { " +
                    boundName + ".clickX = e.clientX; " + boundName + ".clickY = e.clientY; };");
            }
            else
            {
                webBrowser.Document.Click -= handler;
                webBrowser.Document.Click += handler;
            }
        }

        /// <summary>
        /// Chromium: the page writes its scroll offset into the bound object on every scroll.
        /// WebBrowser: the window's scroll calls the handler.
        /// </summary>
        public void AttachScroll(HtmlElementEventHandler handler)
        {
            if (chromiumBrowser != null)
            {
                chromiumBrowser.ExecuteScriptAsync("window.onscroll = function () { " +
                    boundName + ".scrollTopValue = Math.round(window.pageYOffset); };");
            }
            else
            {
                webBrowser.Document.Window.Scroll += handler;
            }
        }

        public void DetachScroll(HtmlElementEventHandler handler)
        {
            if (chromiumBrowser != null)
            {
                chromiumBrowser.ExecuteScriptAsync("window.onscroll = null;");
            }
            else
            {
                webBrowser.Document.Window.Scroll -= handler;
            }
        }

        #endregion

        #region Page values

        /// <summary>
        /// Chromium registers the object in the page under the name; both browsers keep it for
        /// the values written below.
        /// </summary>
        public void RegisterJsObject(string name, object boundObject)
        {
            boundName = name;
            bound = (JSBound)boundObject;
            if (chromiumBrowser != null)
            {
                chromiumBrowser.RegisterJsObject(name, boundObject);
            }
        }

        /// <summary>
        /// The page's vertical scroll offset. Chromium: the value the page's script last wrote.
        /// </summary>
        public int getScrollTop()
        {
            if (chromiumBrowser != null)
            {
                return bound.scrollTopValue;
            }
            // Quirks mode scrolls the body, standards mode the html element.
            HtmlDocument document = webBrowser.Document;
            return Math.Max(document.Body.ScrollTop, document.GetElementsByTagName("HTML")[0].ScrollTop);
        }

        public void ScrollTo(int x, int y)
        {
            if (chromiumBrowser != null)
            {
                chromiumBrowser.ExecuteScriptAsync("window.scrollTo(" + x + ", " + y + ");");
            }
            else
            {
                webBrowser.Document.Window.ScrollTo(x, y);
            }
        }

        /// <summary>
        /// A timeline mockup scrolls inside its element with id "timeline", not in the window:
        /// its offset becomes the scroll value.
        /// </summary>
        public void setTimelineMockupScroll()
        {
            if (chromiumBrowser != null)
            {
                chromiumBrowser.ExecuteScriptAsync("var timeline = document.getElementById('timeline'); if (timeline) { " +
                    boundName + ".scrollTopValue = timeline.scrollTop; }");
            }
            else
            {
                HtmlElement timeline = webBrowser.Document.GetElementById("timeline");
                if (timeline != null)
                {
                    bound.scrollTopValue = timeline.ScrollTop;
                }
            }
        }

        /// <summary>
        /// The virtual shop page keeps the chosen video in its variable virtualShopperVideoId.
        /// </summary>
        public void setVideoId()
        {
            if (chromiumBrowser != null)
            {
                chromiumBrowser.ExecuteScriptAsync(boundName + ".virtualShopperVideoId = " + pageVariable("virtualShopperVideoId") + ";");
            }
            else
            {
                bound.virtualShopperVideoId = evaluate(pageVariable("virtualShopperVideoId"));
            }
        }

        /// <summary>
        /// The virtual shop page keeps the playing video's time in seconds in its variable
        /// virtualShopperInnerVideoTime.
        /// </summary>
        public void setInnerVideoTime()
        {
            if (chromiumBrowser != null)
            {
                chromiumBrowser.ExecuteScriptAsync(boundName + ".virtualShopperInnerVideoTime = " + pageVariable("virtualShopperInnerVideoTime") + ";");
            }
            else
            {
                bound.virtualShopperInnerVideoTime = evaluate(pageVariable("virtualShopperInnerVideoTime"));
            }
        }

        // Script expression for a page variable as text, "UNDEFINED" while the page has none
        private static string pageVariable(string name)
        {
            return "(typeof " + name + " === 'undefined' ? 'UNDEFINED' : String(" + name + "))";
        }

        private string evaluate(string expression)
        {
            object value = webBrowser.Document.InvokeScript("eval", new object[] { expression });
            return value == null ? "UNDEFINED" : value.ToString();
        }

        #endregion
    }
}
