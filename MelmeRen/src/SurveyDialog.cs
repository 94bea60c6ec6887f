using System;
using System.IO;
using System.Windows.Forms;
using CefSharp;

namespace MelmeRen
{
    /// <summary>
    /// Shows the survey page full screen until the tester presses Finish. csvResultPath gets one
    /// "ms;address" row for every page the survey loads and a closing "ms;finished" row, the
    /// milliseconds counted from start_time, as the web task writes its browsing links.
    /// </summary>
    public partial class SurveyDialog : Form
    {
        private Uri surveyUrl;
        private string csvFilePath;

        public DateTime start_time;

        public SurveyDialog(Uri url, string csvResultPath)
        {
            InitializeComponent();

            surveyUrl = url;
            csvFilePath = csvResultPath;
            start_time = DateTime.Now;
        }

        private int elapsedMilliseconds()
        {
            return (int)DateTime.Now.Subtract(start_time).TotalMilliseconds;
        }

        private void SurveyDialog_Shown(object sender, EventArgs e)
        {
            start_time = DateTime.Now;
            // Creates or truncates the result file, so each run starts it empty.
            File.WriteAllText(csvFilePath, "");
            browser.Load(surveyUrl.AbsoluteUri);
        }

        private void browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            File.AppendAllText(csvFilePath, elapsedMilliseconds().ToString() + ";" + e.Url + Environment.NewLine);
        }

        private void SurveyDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The end marker is appended without a trailing newline: "finished" for the Finish
            // button, "canceled" for any other close.
            File.AppendAllText(csvFilePath, elapsedMilliseconds().ToString() + ";" + (DialogResult == DialogResult.OK ? "finished" : "canceled"));
        }

        // write data to log
        public void logSurveyTask(string filePath, string surveyName, DateTime _start_time, string _error)
        {
            File.AppendAllText(filePath,
                Environment.NewLine +
                "SURVEYTASK: " + surveyName + Environment.NewLine +
                "Start time: " + _start_time.ToString("dd.MM.yyyy HH-mm-ss") + Environment.NewLine +
                "End time: " + DateTime.Now.ToString("dd.MM.yyyy HH-mm-ss") + Environment.NewLine +
                "Error: " + _error + Environment.NewLine);
        }
    }
}
