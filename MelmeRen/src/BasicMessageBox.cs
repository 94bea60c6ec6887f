using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MelmeRen
{
    /// <summary>
    /// The help overlay of a web task: the page's help message with Finish and Abandon buttons.
    /// Either button logs itself, sets DialogResult (OK or Abort) and pulses the sleeper that
    /// the task's closing thread waits on, which ends the task.
    /// </summary>
    public partial class BasicMessageBox : Form
    {
        private object sleeper;
        private string logFilePath;
        private string taskOutputName;

        public BasicMessageBox(string title, object sleeper, string logFilePath, string taskOutputName, WebTaskMediaDialog parentDialog)
        {
            InitializeComponent();

            this.Text = title;
            this.sleeper = sleeper;
            this.logFilePath = logFilePath;
            this.taskOutputName = taskOutputName;

            // Owned by the task window, so it stays above the page
            this.Owner = parentDialog;
            // The overlay goes with the task's window, however that window ends.
            parentDialog.FormClosed += delegate { Dispose(); };
        }

        public void setMessage(string message)
        {
            messageLabel.Text = message;
        }

        /// <summary>
        /// -1 keeps the default width or height.
        /// </summary>
        public void setNewSize(int width, int height)
        {
            if (width != -1)
            {
                this.Width = width;
            }
            if (height != -1)
            {
                this.Height = height;
            }
        }

        /// <summary>
        /// Screen position of the top left corner.
        /// </summary>
        public void setStartPosition(int x, int y)
        {
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(x, y);
        }

        private void finishButton_Click(object sender, EventArgs e)
        {
            endTask("finished", DialogResult.OK);
        }

        private void abandonButton_Click(object sender, EventArgs e)
        {
            endTask("abandoned", DialogResult.Abort);
        }

        private void endTask(string buttonName, DialogResult result)
        {
            File.AppendAllText(logFilePath, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + taskOutputName + " " + buttonName + Environment.NewLine);

            // Set before the pulse: the woken thread reads it to mark how the task ended.
            this.DialogResult = result;
            lock (sleeper)
            {
                Monitor.Pulse(sleeper);
            }
            this.Close();
        }
    }
}
