using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MelmeRen;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>A tester opens the sample test, runs its every step, and the test is finished (jobs 7, 8, 9).</summary>
    public class SessionTests
    {
        [Fact]
        public void NewTestIsDownloadedThenRunThroughEveryStepAndFinished()
        {
            Ui.ResetSampleTest();
            var app = Ui.Start();
            Form1 main = Ui.LoginToList();

            // A larger archive left by an earlier download is replaced whole.
            string ftpRoot = Environment.GetEnvironmentVariable("MELMEREN_FTP_ROOT") ?? "/tmp/melmeren-ftp";
            string zip = Path.Combine(Ui.Dir, "repository", "tester", "Sample_1.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            File.WriteAllBytes(zip, new byte[1 << 20]);
            Ui.Open(main, 0);
            Ui.WaitReady();
            Assert.Equal(new FileInfo(Path.Combine(ftpRoot, "tests", "sample.zip")).Length, new FileInfo(zip).Length);
            JObject opened = Ui.Row("SELECT aux_test_status_id, start_date FROM tester_has_test WHERE test_id = 1");
            Assert.Equal(1, (int)opened["aux_test_status_id"]);
            Assert.Equal(DateTime.Today, ((DateTime)opened["start_date"]).Date);
            string testFolder = Path.Combine(Ui.Dir, "repository", "tester", "Sample_1");
            Assert.True(File.Exists(Path.Combine(testFolder, "test.xml")));

            Ui.LookAtPoints();
            Ui.Open(main, 0);
            InfoMediaDialog session = Ui.WaitFor<InfoMediaDialog>();
            string done = null;
            Thread answer = new Thread(() => done = Ui.Answer("done", 600));
            answer.IsBackground = true;
            answer.Start();
            // In the web task, a sticker whose link the script doesn't allow is refused; the green
            // one leads to the next page.
            Ui.RunSession(session, () => Ui.Forms().OfType<WebTaskMediaDialog>().Any(w => w.Visible));
            WebTaskMediaDialog web = Ui.WaitFor<WebTaskMediaDialog>();
            PictureBox[] stickers = Ui.Get(web, () => web.Controls.OfType<PictureBox>().Where(p => p.Cursor == Cursors.Hand).OrderBy(p => p.Top).ToArray());
            Assert.Equal(2, stickers.Length);
            MethodInfo click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
            Ui.Do(web, () => click.Invoke(stickers[1], new object[] { EventArgs.Empty }));
            LightMessageBox forbidden = Ui.WaitFor<LightMessageBox>();
            Assert.Contains("can't be opened", Ui.Get(forbidden, () => Ui.Field<Label>(forbidden, "messageLabel").Text));
            Ui.Click(forbidden, "okButton");
            Assert.EndsWith("page1.html", Ui.Get(web, () => Ui.Field<PtWebBrowser>(web, "activeBrowser").browser.Address));
            Ui.Do(web, () => click.Invoke(stickers[0], new object[] { EventArgs.Empty }));
            Ui.RunSession(session, () => done != null);
            Assert.True(answer.Join(60000));

            string rec = Path.Combine(testFolder, "rec");
            Assert.Equal(new[] { "CALIBRATION", "/watch_1", "/click_1", "/click_2", "/video_1", "/web_2", "/webrec_1" }, File.ReadAllLines(Path.Combine(rec, "sequence.csv")).Where(l => l.Length > 0));
            foreach (string task in new[] { "CALIBRATION", "TEST CALIBRATION", "WATCHTASK", "CLICKTASK", "VIDEOTASK", "WEBTASK", "WEBRECORDERTASK", "SURVEYTASK" })
            {
                Assert.Contains(task + ":", File.ReadAllText(Path.Combine(rec, "main.log")));
            }
            // The survey is a page of the test's own, opened with the tester's survey arguments.
            Assert.Contains("survey.html?webtaskRecUser=recorder&webtaskRecPass=recorder&pt_user=tester", File.ReadAllText(Path.Combine(rec, "survey.csv")));
            foreach (string f in new[] { "web_1_urls.csv", "web_1_click.csv", "web_1.csv", "web_2.csv" })
            {
                Assert.True(File.Exists(Path.Combine(rec, "web", f)), f);
            }
            JObject finished = Ui.Row("SELECT aux_test_status_id, end_date FROM tester_has_test WHERE test_id = 1");
            Assert.Equal(3, (int)finished["aux_test_status_id"]);
            Assert.Equal(DateTime.Today, ((DateTime)finished["end_date"]).Date);
            Assert.Equal(6, (int)Ui.Row("SELECT ordinal_no FROM tester_has_stimuli WHERE stimuli_id = 7")["ordinal_no"]);

            // The link is handed to the tester's browser, and the uploads reach the FTP server.
            Thread.Sleep(15000);
            Assert.Contains("speedster.html?pt_user=tester", File.ReadAllText(Path.Combine(Ui.Dir, "browser-calls.log")));
            string results = Path.Combine(ftpRoot, "results", "tester", "Sample_1");
            foreach (string f in new[] { "watch.zip", "watch_1_audio.mp3", "click_1_click.csv", "video_1_emotions.csv", "web_1_urls.csv", "webrec_1.avi", "survey.csv", "main.log", "sequence.csv" })
            {
                Assert.True(File.Exists(Path.Combine(results, f)), f);
            }
            Ui.Exit(app);
        }
    }
}
