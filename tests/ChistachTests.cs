using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class ChistachTests
    {
        [Fact]
        public void WaitsForTheUploaderThenDeletesTheDecryptedFilesAndStartsTheUninstaller()
        {
            string dir = Run.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "opencvTmp"));
            string[] files = { "opencvTmp/insight.dll", "opencvTmp/MelmeRenAlgo.dll", "opencvTmp/Algo.yaml", "inSightSettings.ini" };
            foreach (string f in files)
            {
                File.WriteAllText(Path.Combine(dir, f), "x");
            }
            File.WriteAllText(Path.Combine(dir, "autostart.pt"), "true\n");
            // A process whose name is one that ctc waits for.
            File.Copy("/bin/sleep", Path.Combine(dir, "TaskUploader"));
            Process.Start("chmod", "+x " + Path.Combine(dir, "TaskUploader")).WaitForExit();
            Process uploader = Process.Start(Path.Combine(dir, "TaskUploader"), "8");

            Process ctc = Run.Start("ctc.exe", dir);
            Assert.False(ctc.WaitForExit(6000));
            Assert.True(File.Exists(Path.Combine(dir, "inSightSettings.ini")));

            uploader.WaitForExit();
            Assert.True(ctc.WaitForExit(15000));
            foreach (string f in files)
            {
                Assert.False(File.Exists(Path.Combine(dir, f)), f);
            }
            Assert.Equal("unins000.exe /VERYSILENT /NORESTART", File.ReadAllText(Path.Combine(dir, "uninstall-calls.log")).Trim());
        }
    }
}
