using System;
using System.IO;
using System.Windows.Forms;

namespace MelmeRen
{
    /// <summary>
    /// Asks for the user name and password. OK closes the dialog only after a UniversalTestReader
    /// was built for them; a wrong password keeps it open, and any other failure closes it with
    /// Abort, which Form1 reports as a login error.
    /// </summary>
    public partial class LoginDialog : Form
    {
        /// <summary>
        /// User names that logged in successfully, one a line, in the working directory. They are
        /// offered by the user-name box.
        /// </summary>
        private const string USERS_FILE = "users.txt";

        private bool autoStart;

        public UniversalTestReader universalTestReader;

        public LoginDialog(bool autoStart)
        {
            InitializeComponent();
            this.autoStart = autoStart;

            if (File.Exists(USERS_FILE))
            {
                userTextBox.AutoCompleteCustomSource.AddRange(File.ReadAllLines(USERS_FILE));
            }
        }

        /// <summary>
        /// Saves the user name for autocomplete in later runs, once per name.
        /// </summary>
        public void addUserToAutoCompleteList()
        {
            string user = userTextBox.Text.Trim();

            if (user.Length > 0 && !userTextBox.AutoCompleteCustomSource.Contains(user))
            {
                userTextBox.AutoCompleteCustomSource.Add(user);
                File.AppendAllText(USERS_FILE, user + Environment.NewLine);
            }
        }

        void okButton_Click(object sender, EventArgs e)
        {
            try
            {
                universalTestReader = new UniversalTestReader(userTextBox.Text.Trim(), passwordTextBox.Text);
                DialogResult = DialogResult.OK;
            }
            catch (LoginException ex)
            {
                // Wrong password: the failure is already counted on the server, the tester may
                // try again.
                MessageBox.Show(this, ex.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                passwordTextBox.SelectAll();
                passwordTextBox.Focus();
            }
            catch (Exception ex)
            {
                File.AppendAllText(Properties.Settings.Default.errorsLogFileName,
                                   DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + ex.Message + Environment.NewLine);
                DialogResult = DialogResult.Abort;
            }
        }
    }
}
