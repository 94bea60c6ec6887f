using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using MelmeRen;
using Xunit;

namespace Tests
{
    /// <summary>The uploaders run as MelmeRen starts them, against the services of stubs/services.sh.</summary>
    public class UploaderTests
    {
        private static readonly string ftpResults = Path.Combine(Environment.GetEnvironmentVariable("MELMEREN_FTP_ROOT") ?? "/tmp/melmeren-ftp", "results", "tester");

        /// <summary>A working folder with lame.exe beside the programs, as where they are installed.</summary>
        private static string workDir()
        {
            string dir = Run.TempDir();
            File.Copy(Path.Combine(Run.Root, "stubs", "bin", "lame.exe"), Path.Combine(dir, "lame.exe"));
            return dir;
        }

        private static string resultsFolder(string testName, int testId)
        {
            string dir = Path.Combine(ftpResults, testName + "_" + testId);
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            return dir;
        }

        private static void writeWav(string path)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + 16000);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(8000);
                w.Write(16000);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(16000);
                w.Write(new byte[16000]);
            }
        }

        [Fact]
        public void TaskUploaderSendsTheZippedFolderOrEachFileWithMp3InPlaceOfWav()
        {
            string task = Path.Combine(Run.TempDir(), "task1");
            Directory.CreateDirectory(task);
            File.WriteAllText(Path.Combine(task, "gaze.csv"), "1;2");
            writeWav(Path.Combine(task, "voice.wav"));

            string zipped = resultsFolder("Zipped", 1);
            Assert.True(Run.Start("TaskUploader.exe", workDir(), "ftp://127.0.0.1:2121/", task, "tester", "Zipped", "1", "1").WaitForExit(60000));
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(zipped, "task1.zip")))
            {
                Assert.Equal(new[] { "gaze.csv", "voice.wav" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
            }

            string files = resultsFolder("Files", 1);
            Assert.True(Run.Start("TaskUploader.exe", workDir(), "ftp://127.0.0.1:2121/", task, "tester", "Files", "1", "0").WaitForExit(60000));
            Assert.Equal(new[] { "gaze.csv", "voice.mp3" }, Directory.GetFiles(files).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void SyncUploaderKeepsTheFolderUploadedUntilTheTestIsDone()
        {
            string video = Path.Combine(Run.TempDir(), "video");
            Directory.CreateDirectory(Path.Combine(video, "task1"));
            File.WriteAllText(Path.Combine(video, "main.log"), "started");
            File.WriteAllText(Path.Combine(video, "task1", "gaze.csv"), "1;2");
            string results = resultsFolder("Ready", 2);
            DatabaseConnector db = new DatabaseConnector();
            try
            {
                Process sync = Run.Start("SyncUploader.exe", workDir(), "ftp://127.0.0.1:2121/", video, "tester", "Ready", "2");
                string[] firstUpload = { Path.Combine(results, "main.log"), Path.Combine(results, "task1.zip") };
                for (int i = 0; i < 60 && !firstUpload.All(File.Exists); i++)
                {
                    Thread.Sleep(500);
                }
                Assert.True(firstUpload.All(File.Exists));
                Assert.False(sync.HasExited);

                File.WriteAllText(Path.Combine(video, "sequence.txt"), "last");
                db.setStatus("tester", 2, 3);
                Assert.True(sync.WaitForExit(30000));
                Assert.Equal(new[] { "main.log", "sequence.txt", "task1.zip" }, Directory.GetFiles(results).Select(Path.GetFileName).OrderBy(n => n));
            }
            finally
            {
                db.setStatus("tester", 2, 1);
            }
        }
    }
}
