using System.Windows.Forms;

namespace MelmeRen
{
    /// <summary>
    /// Lets the user pick one of the webcams found. SelectedWebcamId is the index of the chosen
    /// name in the list given, which is the device id the camera is opened with.
    /// </summary>
    public partial class WebCamSelectDialog : Form
    {
        public int SelectedWebcamId
        {
            get { return webCamComboBox.SelectedIndex; }
        }

        public WebCamSelectDialog(string[] deviceNames)
        {
            InitializeComponent();
            webCamComboBox.Items.AddRange(deviceNames);
            webCamComboBox.SelectedIndex = 0;
        }
    }
}
