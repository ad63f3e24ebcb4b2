using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace RainCycler.Tests
{
    // Runs the host (the game and loader stand-in) on a script, in its own process, so every test
    // starts from a fresh game with its own settings folder.
    internal static class HostRun
    {
        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "raincycler-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Run(string script, string dir = null, params string[] with)
        {
            dir = dir ?? NewDir();
            string file = Path.Combine(dir, "script.txt");
            File.WriteAllText(file, script);
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            foreach (string plugin in with)
            {
                start.ArgumentList.Add("--with");
                start.ArgumentList.Add(plugin);
            }
            start.ArgumentList.Add("--dir");
            start.ArgumentList.Add(dir);
            start.ArgumentList.Add(file);
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception("host failed (" + process.ExitCode + "):\n" + output);
                }
                return output;
            }
        }

        public static string Config(string dir)
        {
            return File.ReadAllText(Path.Combine(dir, "config", "local.garletia.cfg"));
        }

        // A fresh folder whose settings file already holds these lines.
        public static string DirWithConfig(string text)
        {
            string dir = NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            File.WriteAllText(Path.Combine(dir, "config", "local.garletia.cfg"), text);
            return dir;
        }

        // The lines that start with a prefix, such as "hud: RainCyclerSkin".
        public static string[] Lines(string output, string prefix)
        {
            return output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith(prefix)).ToArray();
        }
    }
}
