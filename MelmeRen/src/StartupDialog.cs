using System.Windows.Forms;

namespace MelmeRen
{
    /// <summary>
    /// Welcome message shown after login when the welcomeDialogShow setting is on.
    /// </summary>
    public partial class StartupDialog : Form
    {
        public StartupDialog()
        {
            InitializeComponent();
        }
    }
}
