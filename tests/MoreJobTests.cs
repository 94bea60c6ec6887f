using System;
using System.Configuration;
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
    /// <summary>Deadlines, and an interrupted test that resumes at its start task (job 9).</summary>
    public class MoreJobTests
    {
        internal static ApplicationSettingsBase settings()
        {
            return (ApplicationSettingsBase)typeof(Form1).Assembly.GetType("MelmeRen.Properties.Settings").GetProperty("Default").GetValue(null);
        }

        private static bool idle()
        {
            return Ui.Forms().All(f => f is Form1 || f is InfoMediaDialog || !f.Visible);
        }

        [Fact]
        public void ExpiredTestShowsTheDeadlineAndDoneTestTheDoneMessage()
        {
            var app = Ui.Start();
            Form1 main = Ui.LoginToList();
            Ui.Open(main, 3);
            Assert.Contains("deadline", Ui.Answer());
            Ui.Settled();
            Ui.Open(main, 2);
            Assert.Contains("done", Ui.Answer());
            Ui.Exit(app);
        }

        [Fact]
        public void InterruptedTestKeepsItsStatusStartTaskAndStimuliAndResumesThere()
        {
            Ui.ResetSampleTest();
            var app = Ui.Start();
            Form1 main = Ui.LoginToList();
            Ui.Open(main, 0);
            Ui.WaitReady();
            Ui.LookAtPoints();

            // Run up to the pause after the click and video tasks, then close the window.
            Ui.Open(main, 0);
            InfoMediaDialog session = Ui.WaitFor<InfoMediaDialog>();
            Ui.RunSession(session, () => Ui.Get(session, () => session.StartTaskName) == "video" && idle());
            Ui.Do(session, session.Close);
            Ui.Answer("stop the test", button: "Yes");
            Assert.Contains("interrupted", Ui.Answer("interrupted"));
            Ui.Settled();
            JObject kept = Ui.Row("SELECT aux_test_status_id, current_task FROM tester_has_test WHERE test_id = 1");
            Assert.Equal(1, (int)kept["aux_test_status_id"]);
            Assert.Equal("video", (string)kept["current_task"]);
            Assert.True(File.Exists(Path.Combine(Ui.Dir, "stimuliIds_1.bin")));

            // Reopened, it calibrates again and goes on at the video task: no earlier task runs again.
            Ui.Open(main, 0);
            session = Ui.WaitFor<InfoMediaDialog>();
            Ui.RunSession(session, () => Ui.Get(session, () => session.StartTaskName) == "web" && idle());
            Assert.Equal(new[] { "/video_1" }, File.ReadAllLines(Path.Combine(Ui.Dir, "repository", "tester", "Sample_1", "rec", "sequence.csv")).Where(l => l.StartsWith("/")));
            Ui.Do(session, session.Close);
            Ui.Answer("stop the test", button: "Yes");
            Ui.Answer("interrupted");
            Ui.Exit(app);
        }

        [Fact]
        public void AutostartOpensTheFirstTestAndAsksBeforeClosing()
        {
            Ui.ResetSampleTest();
            var app = Ui.Start(autostart: true);
            Ui.Login("tester", "tester");
            for (int i = 0; i < 60 && (int)Ui.Row("SELECT aux_test_status_id FROM tester_has_test WHERE test_id = 1")["aux_test_status_id"] != 1; i++)
            {
                Thread.Sleep(1000);
            }
            Form1 main = Ui.WaitFor<Form1>();
            Ui.Settled();
            Assert.Equal(1, (int)Ui.Row("SELECT aux_test_status_id FROM tester_has_test WHERE test_id = 1")["aux_test_status_id"]);
            Ui.Menu(main, "exitToolStripMenuItem");
            Ui.Answer("", button: "No");
            Assert.False(app.WaitOne(2000));
            Ui.Menu(main, "exitToolStripMenuItem");
            Ui.Answer("", button: "Yes");
            Assert.True(app.WaitOne(30000));
        }
    }

    /// <summary>
    /// The port check (job 4). Its Abort ends WinForms for the rest of the process under Mono, so
    /// the orderer in AssemblyInfo.cs runs it last.
    /// </summary>
    public class PortCheckTests
    {
        [Fact]
        public void UnreachablePortTestPageShowsThePortCheckAndAbortQuits()
        {
            object url = MoreJobTests.settings()["port_test_url"];
            try
            {
                MoreJobTests.settings()["port_test_url"] = "http://127.0.0.1:1/none";
                var app = Ui.Start();
                PortCheckMessageDialog check = Ui.WaitFor<PortCheckMessageDialog>();
                Ui.Click(check, "abortButton");
                Assert.True(app.WaitOne(30000));
                Assert.DoesNotContain(Ui.Forms(), f => f is LoginDialog && f.Visible);
            }
            finally
            {
                MoreJobTests.settings()["port_test_url"] = url;
            }
        }
    }
}
