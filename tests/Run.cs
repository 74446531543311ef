using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Jalvovio.ShopService.Tests
{
    // Runs the built exe as a user does: under mono, with the stand-ins of stubs/ on PATH.
    internal static class Run
    {
        // Built beside the tests; the assembly itself may be loaded from a shadow copy.
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jalvovio-shop-service.exe");

        public static string Stubs()
        {
            string dir = Path.GetDirectoryName(Exe);
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs");
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "shop-service-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // A service.conf in its own folder, logging to host.log there; lines add to or override it.
        public static string Conf(string dir, params string[] lines)
        {
            string conf = Path.Combine(dir, "service.conf");
            File.WriteAllLines(conf, lines);
            File.AppendAllText(conf, "log=" + Path.Combine(dir, "host.log") + "\nstopFile=" + Path.Combine(dir, "stop-requested") + "\n");
            return conf;
        }

        public static Process Start(string file, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, Quoting.Join(args));
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["PATH"] = Stubs() + ":" + Environment.GetEnvironmentVariable("PATH");
            // What it prints is small and fits the pipes, so it is only read where a test looks at it.
            return Process.Start(info);
        }

        public static Process Mono(params string[] args)
        {
            string[] all = new string[args.Length + 1];
            all[0] = Exe;
            args.CopyTo(all, 1);
            return Start("mono", all);
        }

        public static int Ended(Process p)
        {
            Assert.True(p.WaitForExit(60000), "the process did not end");
            return p.ExitCode;
        }

        // Waits until the log holds the given lines in this order, and returns it.
        public static string WaitForLog(string dir, params string[] lines)
        {
            string file = Path.Combine(dir, "host.log");
            string text = "";
            for (DateTime until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; Thread.Sleep(100))
            {
                text = File.Exists(file) ? File.ReadAllText(file) : "";
                if (InOrder(text, lines)) return text;
            }
            Assert.True(false, "the log lacks what was awaited:\n" + text);
            return text;
        }

        // The app's first line can reach the log before "app started" does, and a stop asked for
        // before the supervisor logs that the app started finds no app to stop.
        public static string WaitForStart(string dir, string appLine)
        {
            WaitForLog(dir, appLine);
            return WaitForLog(dir, "app started, process");
        }

        static bool InOrder(string text, string[] lines)
        {
            int at = 0;
            foreach (string line in lines)
            {
                at = text.IndexOf(line, at, StringComparison.Ordinal);
                if (at < 0) return false;
                at += line.Length;
            }
            return true;
        }

        // The process id that follows the given words in the log.
        public static int Pid(string log, string before)
        {
            return int.Parse(Regex.Match(log, Regex.Escape(before) + "(\\d+)").Groups[1].Value);
        }

        // A process that has ended but that nobody has reaped yet counts as gone.
        public static bool Gone(int pid)
        {
            for (DateTime until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(100))
            {
                string stat = "/proc/" + pid + "/stat";
                try
                {
                    if (!File.Exists(stat)) return true;
                    string text = File.ReadAllText(stat);
                    if (text.Substring(text.LastIndexOf(')') + 2, 1) == "Z") return true;
                }
                catch (IOException) { return true; }
            }
            return false;
        }
    }
}
