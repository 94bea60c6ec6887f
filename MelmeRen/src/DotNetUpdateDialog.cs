using System.Windows.Forms;

namespace MelmeRen
{
    /// <summary>
    /// Shown at start when the installed .NET Framework is older than 3.5; the program then quits.
    /// </summary>
    public partial class DotNetUpdateDialog : Form
    {
        public DotNetUpdateDialog()
        {
            InitializeComponent();
        }
    }
}
