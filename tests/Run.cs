using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>Starts the product's programs as their users do: from the output folder, under Mono.</summary>
    static class Run
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        public static readonly string Bin = Path.Combine(Root, "bin");

        public static Process Start(string program, string workDir, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, program) + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
            info.WorkingDirectory = workDir;
            info.UseShellExecute = false;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Bin, "winpaths.so");
            info.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(info);
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "melmeren-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
