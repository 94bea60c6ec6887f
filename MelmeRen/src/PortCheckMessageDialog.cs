using System.Windows.Forms;

namespace MelmeRen
{
    /// <summary>
    /// Says that the port the server is reached through is blocked. Retry closes with
    /// DialogResult.Retry so that Program checks again; Abort closes with DialogResult.Abort and
    /// the program quits.
    /// </summary>
    public partial class PortCheckMessageDialog : Form
    {
        public PortCheckMessageDialog(int port)
        {
            InitializeComponent();
            messageLabel.Text = string.Format(messageLabel.Text, port);
        }
    }
}
