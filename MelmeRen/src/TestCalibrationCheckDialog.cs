using System.Drawing;
using System.Windows.Forms;

namespace MelmeRen
{
    /// <summary>
    /// Shows the colour the last test calibration left: green when it passed, red when it failed.
    /// OK accepts the calibration (DialogResult.OK); Repeat returns DialogResult.Cancel, and the
    /// caller repeats the step.
    /// </summary>
    public partial class TestCalibrationCheckDialog : Form
    {
        public TestCalibrationCheckDialog(Color lastCalibTestColor)
        {
            InitializeComponent();

            colorPanel.BackColor = lastCalibTestColor;
            // TestCalibrationMediaDialog leaves green on success and turns it red on any failure.
            if (lastCalibTestColor == Color.Green)
            {
                messageLabel.Text = "Green: the test calibration was successful. Press OK to accept it, or Repeat to calibrate again.";
            }
            else
            {
                messageLabel.Text = "Red: the test calibration failed. Press Repeat to calibrate again, or OK to accept it anyway.";
            }
        }
    }
}
