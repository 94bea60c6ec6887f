using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using MelmeRen;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs MelmeRen's start in this process, in an install folder of its own, and works its
    /// windows as a tester does: through their buttons, boxes and menus, on the UI thread.
    /// </summary>
    static class Ui
    {
        public static string Dir;
        // Every run shares one UI thread: Mono's WinForms keeps its thread for good.
        private static readonly BlockingCollection<Action> runs = new BlockingCollection<Action>();
        private static Thread uiThread;
        private static ManualResetEvent last;
        private static Thread eyes;

        /// <summary>Puts the sample test back as new, as the sample data has it.</summary>
        public static void ResetSampleTest()
        {
            new DatabaseConnector().responseTo("UPDATE tester_has_test SET aux_test_status_id = 0, start_date = NULL, end_date = NULL, current_task = '', attempt_count = 0 WHERE test_id = 1");
        }

        /// <summary>The first row of a query's answer.</summary>
        public static JObject Row(string sql)
        {
            return (JObject)JArray.Parse(new DatabaseConnector().responseTo(sql))[0];
        }

        /// <summary>Waits until the first test of the list reads "ready" (downloaded).</summary>
        public static void WaitReady()
        {
            WaitFor<Form1>(f => Get(f, () => Field<ListView>(f, "testListView").Items[0].SubItems[1].Text) == "ready");
        }

        /// <summary>Waits until only the main window is shown, and still is a moment later (a
        /// message may be followed by the upload's progress).</summary>
        public static void Settled()
        {
            WaitFor<Form1>(f => Forms().All(x => x is Form1 || !x.Visible));
            Thread.Sleep(2000);
            WaitFor<Form1>(f => Forms().All(x => x is Form1 || !x.Visible));
        }

        /// <summary>Copies the output folder to a fresh install folder and starts Program.Main there.</summary>
        public static ManualResetEvent Start(bool autostart = false)
        {
            // What a failed test left open is closed first, so that the next one starts clean.
            for (int i = 0; i < 20 && last != null && !last.WaitOne(1000); i++)
            {
                foreach (Form f in Forms().Where(x => x.Visible))
                {
                    Do(f, f.Close);
                }
            }
            Dir = Run.TempDir();
            foreach (string f in Directory.GetFiles(Run.Bin))
            {
                File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
            }
            if (autostart)
            {
                File.WriteAllText(Path.Combine(Dir, "autostart.pt"), "true");
            }
            Environment.CurrentDirectory = Dir;
            MethodInfo main = typeof(Form1).Assembly.GetType("MelmeRen.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            if (uiThread == null)
            {
                uiThread = new Thread(() =>
                {
                    foreach (Action run in runs.GetConsumingEnumerable())
                    {
                        run();
                    }
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.IsBackground = true;
                uiThread.Start();
            }
            ManualResetEvent ended = last = new ManualResetEvent(false);
            runs.Add(() =>
            {
                main.Invoke(null, null);
                // A quit asked with no loop running (Abort at the port check) would end the next
                // run's first window: a short loop takes it.
                Form drain = new Form();
                drain.Shown += delegate { drain.Close(); };
                Application.Run(drain);
                ended.Set();
            });
            return ended;
        }

        public static Form[] Forms()
        {
            while (true)
            {
                try
                {
                    return Application.OpenForms.Cast<Form>().ToArray();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        public static T WaitFor<T>(Func<T, bool> ready = null, int seconds = 60) where T : Form
        {
            Stopwatch w = Stopwatch.StartNew();
            while (w.Elapsed.TotalSeconds < seconds)
            {
                T f = Forms().OfType<T>().FirstOrDefault(x => x.Visible && !x.IsDisposed && (ready == null || ready(x)));
                if (f != null)
                {
                    return f;
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException(typeof(T).Name + " did not show; open: " + string.Join(", ", Forms().Select(x => x.GetType().Name)));
        }

        /// <summary>Waits for a message box and answers it with its first button, or the one
        /// reading button; returns its text.</summary>
        public static string Answer(string contains = "", int seconds = 60, string button = null)
        {
            Form box = WaitFor<Form>(x => x.GetType().Name == "MessageBoxForm" && Text(x).Contains(contains), seconds);
            string text = Text(box);
            Do(box, () => box.Controls.OfType<Button>().OrderBy(b => b.Left).First(b => button == null || b.Text.Replace("&", "") == button).PerformClick());
            return text;
        }

        public static string Text(Form box)
        {
            return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>Runs on the UI thread without waiting, as a click does: a click may open a modal window.</summary>
        public static void Do(Control c, Action a)
        {
            c.BeginInvoke(a);
        }

        public static R Get<R>(Control c, Func<R> f)
        {
            return (R)c.Invoke(f);
        }

        public static void Click(Form f, string button)
        {
            Do(f, () => Field<Button>(f, button).PerformClick());
        }

        /// <summary>Waits for a file dialog, types the path as its file name and presses Open or Save.</summary>
        public static void ChooseFile(string path)
        {
            Form form = WaitFor<Form>(x => x.GetType().Name == "DialogForm");
            object dialog = form.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Do(form, () =>
            {
                ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)).Text = path;
                ((Button)typeof(FileDialog).GetField("openSaveButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)).PerformClick();
            });
        }

        public static void Login(string user, string password)
        {
            LoginDialog d = WaitFor<LoginDialog>();
            Do(d, () =>
            {
                Field<TextBox>(d, "userTextBox").Text = user;
                Field<TextBox>(d, "passwordTextBox").Text = password;
                Field<Button>(d, "okButton").PerformClick();
            });
        }

        /// <summary>Logs the sample tester in and closes the welcome dialog; returns the main window.</summary>
        public static Form1 LoginToList()
        {
            Login("tester", "tester");
            StartupDialog welcome = WaitFor<StartupDialog>();
            Click(welcome, "okButton");
            return WaitFor<Form1>(f => !Forms().OfType<StartupDialog>().Any());
        }

        public static void Menu(Form1 f, string item)
        {
            Do(f, () => Field<ToolStripMenuItem>(f, item).PerformClick());
        }

        /// <summary>Double-clicks the test list's row, as a tester opens a test.</summary>
        public static void Open(Form1 f, int row)
        {
            Do(f, () =>
            {
                ListView list = Field<ListView>(f, "testListView");
                list.Items[row].Selected = true;
                f.GetType().GetMethod("testListView_DoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { list, EventArgs.Empty });
            });
        }

        public static void Exit(ManualResetEvent app)
        {
            Settled();
            for (int i = 0; i < 6 && !app.WaitOne(0); i++)
            {
                foreach (Form1 f in Forms().OfType<Form1>().Where(x => x.Visible))
                {
                    Menu(f, "exitToolStripMenuItem");
                }
                app.WaitOne(5000);
            }
            Assert.True(app.WaitOne(0), "MelmeRen did not end; open: " + string.Join(", ", Forms().Select(f => f.GetType().Name + (f.Visible ? "+" : "-") + (f.GetType().Name == "MessageBoxForm" ? Text(f) : ""))));
        }

        /// <summary>The tester's eyes: the pointer follows the red calibration point on the screen.
        /// One thread serves every test: two would fight for the machine and fall behind.</summary>
        public static void LookAtPoints()
        {
            if (eyes != null)
            {
                return;
            }
            Thread t = eyes = new Thread(() =>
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
        }

        /// <summary>Clicks Continue whenever the session waits for it, Done in the webcam check,
        /// Finish in the survey, and answers messages, until the session ends.</summary>
        public static void RunSession(InfoMediaDialog session, Func<bool> stop)
        {
            DateTime idleSince = DateTime.Now, start = DateTime.Now;
            while (!session.IsDisposed && !stop())
            {
                Assert.True((DateTime.Now - start).TotalMinutes < 5, "the session did not end: " + string.Join(", ", Forms().Select(f => f.GetType().Name + (f.Visible ? "+" : "-") + (f.GetType().Name == "MessageBoxForm" ? Text(f) : ""))));
                Form[] open = Forms().Where(f => f.Visible && !f.IsDisposed).ToArray();
                WebCamCheckDialog check = open.OfType<WebCamCheckDialog>().FirstOrDefault();
                SurveyDialog survey = open.OfType<SurveyDialog>().FirstOrDefault();
                if (check != null && Get(check, () => Field<Button>(check, "button1").Enabled))
                {
                    Click(check, "button1");
                }
                else if (survey != null && (DateTime.Now - survey.start_time).TotalSeconds > 2)
                {
                    Click(survey, "finishButton");
                }
                else if (open.Any(f => f.GetType().Name == "MessageBoxForm" && !Text(f).Contains("done")))
                {
                    Answer();
                }
                if (open.All(f => f is Form1 || f is InfoMediaDialog))
                {
                    if ((DateTime.Now - idleSince).TotalSeconds > 2)
                    {
                        Click(session, "nextButton");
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
    }
}
