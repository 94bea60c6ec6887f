using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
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
        private static JObject row(string sql)
        {
            return (JObject)JArray.Parse(new DatabaseConnector().responseTo(sql))[0];
        }

        /// <summary>The tester's eyes: the pointer follows the red calibration point on the screen.</summary>
        private static Thread lookAtPoints()
        {
            Thread t = new Thread(() =>
            {
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                using (Bitmap shot = new Bitmap(screen.Width, screen.Height, PixelFormat.Format32bppArgb))
                using (Graphics g = Graphics.FromImage(shot))
                {
                    int[] pixels = new int[screen.Width * screen.Height];
                    while (true)
                    {
                        g.CopyFromScreen(0, 0, 0, 0, screen.Size);
                        BitmapData data = shot.LockBits(screen, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                        shot.UnlockBits(data);
                        long x = 0, y = 0, n = 0;
                        for (int p = 0; p < pixels.Length; p += 3)
                        {
                            Color c = Color.FromArgb(pixels[p]);
                            if (c.R > 200 && c.G < 60 && c.B < 60) { x += p % screen.Width; y += p / screen.Width; n++; }
                        }
                        if (n > 0) Cursor.Position = new Point((int)(x / n), (int)(y / n));
                        Thread.Sleep(20);
                    }
                }
            });
            t.IsBackground = true;
            t.Start();
            return t;
        }

        /// <summary>Clicks Continue whenever the session waits for it, Done in the webcam check,
        /// Finish in the survey, and answers messages, until the session ends.</summary>
        private static void runSession(InfoMediaDialog session, Func<bool> stop)
        {
            DateTime idleSince = DateTime.Now, start = DateTime.Now;
            while (!session.IsDisposed && !stop())
            {
                Assert.True((DateTime.Now - start).TotalMinutes < 5, "the session did not end: " + string.Join(", ", Ui.Forms().Select(f => f.GetType().Name + (f.Visible ? "+" : "-") + (f.GetType().Name == "MessageBoxForm" ? Ui.Text(f) : ""))));
                Form[] open = Ui.Forms().Where(f => f.Visible && !f.IsDisposed).ToArray();
                WebCamCheckDialog check = open.OfType<WebCamCheckDialog>().FirstOrDefault();
                SurveyDialog survey = open.OfType<SurveyDialog>().FirstOrDefault();
                if (check != null && Ui.Get(check, () => Ui.Field<Button>(check, "button1").Enabled))
                {
                    Ui.Click(check, "button1");
                }
                else if (survey != null && (DateTime.Now - survey.start_time).TotalSeconds > 2)
                {
                    Ui.Click(survey, "finishButton");
                }
                else if (open.Any(f => f.GetType().Name == "MessageBoxForm" && !Ui.Text(f).Contains("done")))
                {
                    Ui.Answer();
                }
                if (open.All(f => f is Form1 || f is InfoMediaDialog))
                {
                    if ((DateTime.Now - idleSince).TotalSeconds > 2)
                    {
                        Ui.Click(session, "nextButton");
                        idleSince = DateTime.Now;
                    }
                }
                else
                {
                    idleSince = DateTime.Now;
                }
                Thread.Sleep(500);
            }
        }

        [Fact]
        public void NewTestIsDownloadedThenRunThroughEveryStepAndFinished()
        {
            Ui.ResetSampleTest();
            var app = Ui.Start();
            Form1 main = Ui.LoginToList();

            Ui.Open(main, 0);
            Ui.WaitFor<Form1>(f => Ui.Get(f, () => Ui.Field<ListView>(f, "testListView").Items[0].SubItems[1].Text) == "ready");
            JObject opened = row("SELECT aux_test_status_id, start_date FROM tester_has_test WHERE test_id = 1");
            Assert.Equal(1, (int)opened["aux_test_status_id"]);
            Assert.Equal(DateTime.Today, ((DateTime)opened["start_date"]).Date);
            string testFolder = Path.Combine(Ui.Dir, "repository", "tester", "Sample_1");
            Assert.True(File.Exists(Path.Combine(testFolder, "test.xml")));

            Thread eyes = lookAtPoints();
            Ui.Open(main, 0);
            InfoMediaDialog session = Ui.WaitFor<InfoMediaDialog>();
            string done = null;
            Thread answer = new Thread(() => done = Ui.Answer("done", 600));
            answer.IsBackground = true;
            answer.Start();
            runSession(session, () => done != null);
            Assert.True(answer.Join(60000));

            string rec = Path.Combine(testFolder, "rec");
            Assert.Equal(new[] { "CALIBRATION", "/watch_1", "/click_1", "/click_2", "/video_1", "/webrec_1" }, File.ReadAllLines(Path.Combine(rec, "sequence.csv")).Where(l => l.Length > 0));
            foreach (string task in new[] { "CALIBRATION", "TEST CALIBRATION", "WATCHTASK", "CLICKTASK", "VIDEOTASK", "WEBTASK", "WEBRECORDERTASK", "SURVEYTASK" })
            {
                Assert.Contains(task + ":", File.ReadAllText(Path.Combine(rec, "main.log")));
            }
            JObject finished = row("SELECT aux_test_status_id, end_date FROM tester_has_test WHERE test_id = 1");
            Assert.Equal(3, (int)finished["aux_test_status_id"]);
            Assert.Equal(DateTime.Today, ((DateTime)finished["end_date"]).Date);
            Assert.Equal(5, (int)row("SELECT ordinal_no FROM tester_has_stimuli WHERE stimuli_id = 7")["ordinal_no"]);

            // The link is handed to the tester's browser, and the uploads reach the FTP server.
            Thread.Sleep(15000);
            Assert.Contains("speedster.html?pt_user=tester", File.ReadAllText(Path.Combine(Ui.Dir, "browser-calls.log")));
            string results = Path.Combine(Environment.GetEnvironmentVariable("MELMEREN_FTP_ROOT") ?? "/tmp/melmeren-ftp", "results", "tester", "Sample_1");
            foreach (string f in new[] { "watch.zip", "watch_1_audio.mp3", "click_1_click.csv", "video_1_emotions.csv", "web_1_urls.csv", "webrec_1.avi", "survey.csv", "main.log", "sequence.csv" })
            {
                Assert.True(File.Exists(Path.Combine(results, f)), f);
            }
            Ui.Exit(app);
        }
    }
}
