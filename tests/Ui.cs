using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MelmeRen;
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

        /// <summary>Puts the sample test back as new, as the sample data has it.</summary>
        public static void ResetSampleTest()
        {
            new DatabaseConnector().responseTo("UPDATE tester_has_test SET aux_test_status_id = 0, start_date = NULL, end_date = NULL, current_task = '' WHERE test_id = 1");
        }

        /// <summary>Copies the output folder to a fresh install folder and starts Program.Main there.</summary>
        public static ManualResetEvent Start(bool autostart = false)
        {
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
            ManualResetEvent ended = new ManualResetEvent(false);
            runs.Add(() =>
            {
                main.Invoke(null, null);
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

        /// <summary>Waits for a message box and answers it with its first button; returns its text.</summary>
        public static string Answer(string contains = "", int seconds = 60)
        {
            Form box = WaitFor<Form>(x => x.GetType().Name == "MessageBoxForm" && Text(x).Contains(contains), seconds);
            string text = Text(box);
            Do(box, () => box.Controls.OfType<Button>().OrderBy(b => b.Left).First().PerformClick());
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
            WaitFor<Form1>(f => Forms().All(x => x is Form1 || !x.Visible));
            foreach (Form1 f in Forms().OfType<Form1>())
            {
                Menu(f, "exitToolStripMenuItem");
            }
            Assert.True(app.WaitOne(30000), "MelmeRen did not end");
        }
    }
}
