using System.Windows.Forms;
using CefSharp.WinForms;

namespace MelmeRen
{
    /// <summary>
    /// Shows a web page inside the program, used when no outside browser could be started.
    /// </summary>
    public partial class BrowserDialog : Form
    {
        private ChromiumWebBrowser browser;

        public BrowserDialog(string url)
        {
            InitializeComponent();
            // The browser takes its address when it is made, so it is added here and not in the
            // designer code.
            browser = new ChromiumWebBrowser(url);
            browser.Dock = DockStyle.Fill;
            Controls.Add(browser);
        }
    }
}
