using System.Windows.Forms;

namespace MelmeRen
{
    /// <summary>
    /// A small modal message with an OK button, placed by the caller (over the web task page).
    /// </summary>
    public partial class LightMessageBox : Form
    {
        public LightMessageBox(string caption, string text)
        {
            InitializeComponent();

            this.Text = caption;
            messageLabel.Text = text;
        }
    }
}
