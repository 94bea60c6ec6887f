using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MelmeRen;
using Xunit;

namespace Tests
{
    /// <summary>MelmeRen's start, login, test list, options and help (jobs 4, 5, 6, 10, 11).</summary>
    public class MainWindowTests
    {
        private static int loginFailures()
        {
            return Convert.ToInt32(Newtonsoft.Json.Linq.JArray.Parse(new DatabaseConnector().responseTo("SELECT pt_login_failed_count FROM tester WHERE username = 'tester'"))[0]["pt_login_failed_count"]);
        }

        [Fact]
        public void WrongPasswordIsCountedThenTheRightOneShowsTheTestersTests()
        {
            int failures = loginFailures();
            Ui.ResetSampleTest();
            var app = Ui.Start();
            Ui.Login("tester", "wrong");
            Assert.Contains("password", Ui.Answer());
            Assert.Equal(failures + 1, loginFailures());

            Form1 main = Ui.LoginToList();
            ListView list = Ui.Field<ListView>(main, "testListView");
            string[][] rows = Ui.Get(main, () => list.Items.Cast<ListViewItem>().Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).Concat(new[] { i.ImageIndex.ToString() }).ToArray()).ToArray());
            Assert.Equal(new[] { "Sample", "new", "mixed", "15 min", DateTime.Today.AddYears(1).ToShortDateString(), "0" }, rows[0]);
            Assert.Equal(new[] { "Done", "done", "click", "2" }, new[] { rows[2][0], rows[2][1], rows[2][2], rows[2][5] });
            Assert.Contains("tester", File.ReadAllText(Path.Combine(Ui.Dir, "users.txt")));

            // Right-click > Info shows the test's description.
            Ui.Do(main, () =>
            {
                list.Items[0].Selected = true;
                Ui.Field<ToolStripMenuItem>(main, "popupMenuInfoItem").PerformClick();
            });
            Assert.Contains("sample test", Ui.Answer().ToLower());

            Ui.Menu(main, "aboutToolStripMenuItem");
            AboutBox1 about = Ui.WaitFor<AboutBox1>();
            Assert.Equal("MelmeRen", Ui.Get(about, () => Ui.Field<Label>(about, "labelProductName").Text));
            Ui.Click(about, "okButton");
            Ui.Exit(app);
        }

        [Fact]
        public void WebcamIsSelectedThenRecordedAndTheRecordingPlayed()
        {
            var app = Ui.Start();
            Form1 main = Ui.LoginToList();

            // Options > Select webcam keeps the chosen camera's id across runs.
            var settings = MoreJobTests.settings();
            settings["webCamId"] = 3;
            settings.Save();
            Ui.Menu(main, "selectWebcamManualyToolStripMenuItem");
            Ui.Click(Ui.WaitFor<WebCamSelectDialog>(), "okButton");
            Ui.Settled();
            settings.Reload();
            Assert.Equal(0, (int)settings["webCamId"]);

            // Options > Test webcam: Play, Rec into a file, Stop.
            string video = Path.Combine(Ui.Dir, "check.avi");
            Ui.Menu(main, "testWebcamToolStripMenuItem");
            WebCamTestDialog test = Ui.WaitFor<WebCamTestDialog>();
            Ui.Click(test, "playButton");
            Ui.WaitFor<WebCamTestDialog>(d => Ui.Get(d, () => Ui.Field<bool>(d, "isWebCameraStreaming")));
            Ui.Click(test, "recButton");
            Ui.ChooseFile(video);
            Thread.Sleep(3000);
            Ui.Click(test, "stopButton");
            // Stop releases the camera; Play would open it again.
            Ui.WaitFor<WebCamTestDialog>(d => !Ui.Get(d, () => Ui.Field<WebCamReader>(d, "webCamReader").WebCamStarted), 10);
            Ui.Do(test, test.Close);
            Ui.Settled();
            Assert.True(new FileInfo(video).Length > 0);

            // Options > Play recorded video shows its frames, and closes at its end.
            Ui.Menu(main, "playRecordedVideoToolStripMenuItem");
            Ui.ChooseFile(video);
            Ui.WaitFor<PlayRecordedVideoDialog>(d => Ui.Get(d, () => Ui.Field<PictureBox>(d, "recVideoPictureBox").Image != null));
            Ui.Settled();
            Ui.Exit(app);
        }

        [Fact]
        public void TesterWithoutTestsSeesAnEmptyListAndExits()
        {
            var app = Ui.Start();
            Ui.Login("newcomer", "tester");
            Ui.Click(Ui.WaitFor<StartupDialog>(), "okButton");
            Form1 main = Ui.WaitFor<Form1>(f => !Ui.Forms().OfType<StartupDialog>().Any());
            Assert.Equal(0, Ui.Get(main, () => Ui.Field<ListView>(main, "testListView").Items.Count));
            // One File > Exit is enough.
            Ui.Menu(main, "exitToolStripMenuItem");
            Assert.True(app.WaitOne(30000));
        }

        [Fact]
        public void CancelAtLoginQuits()
        {
            var app = Ui.Start();
            LoginDialog login = Ui.WaitFor<LoginDialog>();
            Ui.Click(login, "cancelButton");
            Assert.True(app.WaitOne(30000));
            Assert.Empty(Ui.Forms().OfType<Form1>().Where(f => f.Visible));
        }
    }
}
