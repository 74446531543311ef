/*
 * Hosts a configured app as a Windows service or from a console. It starts the app, copies its
 * output to a log, restarts it with growing delays when it exits, and stops it first by request
 * and then by force. Main picks a verb: "run" hands a ShopService to the service control manager,
 * "console" drives a Supervisor directly, and install and uninstall go to Setup. HostConfig.Load
 * reads service.conf before any Supervisor exists. Supervisor's background loop and its Stop
 * method share the stopping event and the current child process, which is guarded by gate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace Jalvovio.ShopService
{
    internal static class Program
    {
        public const string ServiceName = "JalvovioShopServer";
        public const int Door = 28471;
        public const string Folder = "JalvoVio Shop Service";

        /// <summary>
        /// The verb is the first argument; no arguments fall through to the usage text. Any
        /// exception, including a missing or invalid service.conf, is printed and turned into
        /// Exit.Other.
        /// </summary>
        private static int Main(string[] args)
        {
            string verb = args.Length > 0 ? args[0] : "";
            Dictionary<string, string> opts = Options(args);

            try
            {
                switch (verb)
                {
                    case "run":
                        // ServiceBase.Run blocks until the service ends, so Exit.Ok is returned
                        // only after that.
                        ServiceBase.Run(new ShopService(HostConfig.Load(ConfigPath(opts))));
                        return Exit.Ok;
                    case "console":
                        return RunConsole(HostConfig.Load(ConfigPath(opts)));
                    case "install":
                        return Setup.Install(opts);
                    case "uninstall":
                        return Setup.Uninstall(opts);
                    default:
                        Console.Error.WriteLine(
                            "jalvovio-shop-service run | console [--config=<file>] | " +
                            "install --app-exe= --handover= [--data-root=] | " +
                            "uninstall --handback-to= [--data-root=]");
                        return Exit.Usage;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.ToString());
                return Exit.Other;
            }
        }

        /// <summary>
        /// Index 0 is skipped because it holds the verb. Only "--" arguments count, keys are
        /// case-sensitive, a later duplicate overwrites an earlier one, and a key with no '=' maps
        /// to "". The split is at the first '=', so "--config=a=b" gives key "config" and value
        /// "a=b".
        /// </summary>
        private static Dictionary<string, string> Options(string[] args)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 1; i < args.Length; i++)
            {
                string a = args[i];
                if (!a.StartsWith("--")) continue;
                int equal = a.IndexOf('=');
                if (equal < 0) map[a.Substring(2)] = "";
                else map[a.Substring(2, equal - 2)] = a.Substring(equal + 1);
            }
            return map;
        }

        public static string SelfDir()
        {
            return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        }

        /// <summary>
        /// An empty --config also falls back to the default path. For an exe in C:\x\bin the
        /// default is C:\x\service\service.conf.
        /// </summary>
        private static string ConfigPath(Dictionary<string, string> opts)
        {
            string given;
            if (opts.TryGetValue("config", out given) && given.Length > 0) return Path.GetFullPath(given);
            return Path.GetFullPath(Path.Combine(SelfDir(), "..", "service", "service.conf"));
        }

        private static int RunConsole(HostConfig config)
        {
            Supervisor supervisor = new Supervisor(config);
            supervisor.Start();
            // Held open until "quit" or the end of input.
            string line;
            // Input that ends (ReadLine returns null) stops the app just like "quit".
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
            }
            supervisor.Stop();
            return Exit.Ok;
        }
    }

    // service.conf names what is watched and how to restart it. key=value,
    // repeatable for arg.
    internal sealed class HostConfig
    {
        public string AppExe;
        public List<string> Args = new List<string>();
        /// <summary>
        /// Defaults apply when service.conf omits a key or gives an unusable value: 10 s, 30 s,
        /// then 60 s between restarts, 45 s to stop, and 10 min of running to count as stable.
        /// </summary>
        public int[] RestartDelaysMs = { 10000, 30000, 60000 };
        public int StopWaitMs = 45000;
        public int StableMs = 600000;
        public string LogFile;
        public string StopFile;

        /// <summary>
        /// Lines are trimmed, and blank lines, '#' lines and lines with no key before '=' are
        /// skipped. Unknown keys are ignored. Each repeated key overwrites the last, except arg,
        /// which appends in file order. The value keeps any spaces just after '='.
        /// </summary>
        public static HostConfig Load(string file)
        {
            HostConfig c = new HostConfig();
            foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int equal = line.IndexOf('=');
                if (equal <= 0) continue;
                string key = line.Substring(0, equal).Trim();
                string value = line.Substring(equal + 1);
                switch (key)
                {
                    case "appExe": c.AppExe = value; break;
                    case "arg": c.Args.Add(value); break;
                    case "restartDelaysMs": c.RestartDelaysMs = Ints(value, c.RestartDelaysMs); break;
                    case "stopWaitMs": c.StopWaitMs = Int(value, c.StopWaitMs); break;
                    case "stableMs": c.StableMs = Int(value, c.StableMs); break;
                    case "log": c.LogFile = value; break;
                    case "stopFile": c.StopFile = value; break;
                }
            }
            if (string.IsNullOrEmpty(c.AppExe))
                throw new InvalidDataException("service.conf names no appExe.");
            return c;
        }

        /// <summary>
        /// Negative or unparsable text keeps the fallback instead of failing the load.
        /// </summary>
        static int Int(string text, int fallback)
        {
            int n;
            return int.TryParse(text.Trim(), out n) && n >= 0 ? n : fallback;
        }

        /// <summary>
        /// One bad field discards the whole list, so "10,,20" or "10,-5" keeps the fallback, while
        /// "10, 20" gives {10, 20}.
        /// </summary>
        static int[] Ints(string text, int[] fallback)
        {
            List<int> numbers = new List<int>();
            foreach (string field in text.Split(','))
            {
                int n;
                if (!int.TryParse(field.Trim(), out n) || n < 0) return fallback;
                numbers.Add(n);
            }
            return numbers.Count > 0 ? numbers.ToArray() : fallback;
        }
    }

    internal sealed class Log
    {
        private readonly string file;
        private readonly object gate = new object();
        private const long Cap = 5L * 1024 * 1024;

        public Log(string file) { this.file = file; }

        /// <summary>
        /// An empty log path turns logging off. The lock serialises writes from the supervisor
        /// thread and the output callbacks, which arrive on other threads. Once the file passes 5
        /// MiB it becomes file.1, replacing an older .1, so at most about two files' worth is kept.
        /// </summary>
        public void Line(string text)
        {
            if (string.IsNullOrEmpty(file)) return;
            lock (gate)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    FileInfo info = new FileInfo(file);
                    if (info.Exists && info.Length > Cap)
                    {
                        string previous = file + ".1";
                        if (File.Exists(previous)) File.Delete(previous);
                        File.Move(file, previous);
                    }
                    File.AppendAllText(
                        file, DateTime.UtcNow.ToString("o") + " " + text + Environment.NewLine,
                        Encoding.UTF8);
                }
                catch
                {
                    // No log file or a locked one never stops the supervising.
                }
            }
        }
    }

    // Starts the app, restarts it when it dies, and ends it under SCM's clock.
    internal sealed class Supervisor
    {
        private readonly HostConfig config;
        private readonly Log log;
        /// <summary>
        /// One event both breaks the loop's waits and tells it not to restart after an exit.
        /// </summary>
        private readonly ManualResetEvent stopping = new ManualResetEvent(false);
        private readonly object gate = new object();
        /// <summary>
        /// Written by the loop thread and read by Stop on another thread, so it is only touched
        /// under gate.
        /// </summary>
        private Process child;
        private Thread thread;

        public Supervisor(HostConfig config)
        {
            this.config = config;
            log = new Log(config.LogFile);
        }

        public void Start()
        {
            thread = new Thread(Loop);
            thread.IsBackground = true;
            thread.Name = "supervisor";
            thread.Start();
        }

        /// <summary>
        /// attempt indexes RestartDelaysMs. With the defaults, three quick exits wait 10 s, 30 s
        /// and then 60 s, and every later one waits 60 s. A failed launch also takes the next
        /// delay.
        /// </summary>
        private void Loop()
        {
            int attempt = 0;
            while (!stopping.WaitOne(0))
            {
                DateTime started = DateTime.UtcNow;
                Process process = null;
                try
                {
                    // A stop file left from an earlier stop is removed before each launch.
                    TryDelete(config.StopFile);
                    process = Launch();
                    lock (gate) child = process;
                    log.Line("app started, process " + process.Id);
                }
                catch (Exception e)
                {
                    log.Line("the app could not be started: " + e.Message);
                }

                if (process != null)
                {
                    // Polls every 500 ms so a stop is noticed. On a stop it returns with child
                    // still set, which lets Stop find and end the process.
                    while (!process.WaitForExit(500))
                    {
                        if (stopping.WaitOne(0)) return;
                    }
                    lock (gate) child = null;
                    // An exit caused by Stop is neither logged as a crash nor restarted.
                    if (stopping.WaitOne(0)) return;
                    log.Line("app stopped by itself, exit code " + SafeExitCode(process));
                }

                // started is taken before the launch. A run of 10 min or more resets the backoff,
                // so the next delay is the first one again (10 s).
                if ((DateTime.UtcNow - started).TotalMilliseconds >= config.StableMs) attempt = 0;
                int delay = config.RestartDelaysMs[Math.Min(attempt, config.RestartDelaysMs.Length - 1)];
                attempt++;
                log.Line("starting it again in " + delay + " ms");
                if (stopping.WaitOne(delay)) return;
            }
        }

        private static string SafeExitCode(Process process)
        {
            try { return process.ExitCode.ToString(); }
            catch { return "unknown"; }
        }

        private Process Launch()
        {
            ProcessStartInfo info = new ProcessStartInfo(config.AppExe, Quoting.Join(config.Args));
            info.UseShellExecute = false;
            // stdin is redirected so that Stop can send the "stop" line.
            info.RedirectStandardInput = true;
            // Read as it comes and written to the log - otherwise a full pipe buffer would stall
            // the app.
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.CreateNoWindow = true;
            // The app runs with its own folder as the working directory.
            info.WorkingDirectory = Path.GetDirectoryName(config.AppExe);

            Process process = new Process();
            process.StartInfo = info;
            process.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null) log.Line("app: " + e.Data);
            };
            process.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null) log.Line("app: " + e.Data);
            };
            process.Start();
            // Asynchronous reading can only begin after Start. Each line fires one of the handlers
            // above.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// The event is set first so the loop cannot launch a new process while this one is being
        /// stopped. The app is asked twice, by a stop file and by a "stop" line on stdin; each way
        /// may fail on its own without blocking the other.
        /// </summary>
        public void Stop()
        {
            stopping.Set();
            Process process;
            lock (gate) process = child;
            // Between restarts there is no child, so only the loop thread is awaited.
            if (process != null && !HasExited(process))
            {
                log.Line("asking the app to stop");
                try
                {
                    if (!string.IsNullOrEmpty(config.StopFile)) File.WriteAllText(config.StopFile, "stop");
                }
                catch (Exception e) { log.Line("stop file: " + e.Message); }
                try
                {
                    process.StandardInput.WriteLine("stop");
                    process.StandardInput.Flush();
                }
                catch (Exception e) { log.Line("stop line: " + e.Message); }

                // With the default 45000 ms, an app still running after 45 s has its tree killed,
                // followed by up to 10 s more waiting.
                if (!process.WaitForExit(config.StopWaitMs))
                {
                    log.Line("the app did not stop in time; ending its process tree");
                    KillTree(process.Id);
                    process.WaitForExit(10000);
                }
                else
                {
                    log.Line("the app stopped");
                }
            }
            // The join is bounded; the thread is a background thread, so one that does not finish
            // in 5 s does not keep the process alive.
            if (thread != null) thread.Join(5000);
            TryDelete(config.StopFile);
        }

        private static bool HasExited(Process process)
        {
            // A process whose state cannot be read is treated as ended, so Stop skips it.
            try { return process.HasExited; } catch { return true; }
        }

        // Ends the app together with every process started under it.
        private static void KillTree(int pid)
        {
            try
            {
                // taskkill is taken from the system folder. /T includes child processes and /F
                // forces the end. The wait is capped at 15 s, and any failure is ignored because
                // Stop still waits on the process afterwards.
                string taskkill = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System), "taskkill.exe");
                ProcessStartInfo info = new ProcessStartInfo(
                    taskkill, "/PID " + pid + " /T /F");
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                using (Process tk = Process.Start(info))
                {
                    tk.WaitForExit(15000);
                }
            }
            catch
            {
            }
        }

        private static void TryDelete(string file)
        {
            // A null or empty path does nothing, and delete errors are swallowed.
            try { if (!string.IsNullOrEmpty(file) && File.Exists(file)) File.Delete(file); }
            catch { }
        }
    }

    internal sealed class ShopService : ServiceBase
    {
        private readonly HostConfig config;
        private Supervisor supervisor;

        public ShopService(HostConfig config)
        {
            this.config = config;
            ServiceName = Program.ServiceName;
            CanStop = true;
            CanShutdown = true;
            AutoLog = true;
        }

        /// <summary>
        /// Returns at once because Supervisor runs on its own thread.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            supervisor = new Supervisor(config);
            supervisor.Start();
        }

        /// <summary>
        /// With the default StopWaitMs, the extra time asked for is 45000 + 20000 = 65000 ms.
        /// </summary>
        protected override void OnStop()
        {
            // Ending the app is not instant; tell SCM before it can give up on the stop.
            RequestAdditionalTime(config.StopWaitMs + 20000);
            if (supervisor != null) supervisor.Stop();
        }

        protected override void OnShutdown()
        {
            // Shutdown runs the same stop sequence but asks the service manager for no extra time.
            if (supervisor != null) supervisor.Stop();
        }
    }

    internal static class Quoting
    {
        // Quotes each argument so that the Windows command-line parsing of the started
        // process reads it back unchanged.
        public static string Quote(string arg)
        {
            // Non-empty arguments without a space, tab or quote pass unchanged. An empty one
            // becomes "" so it is still passed as an argument.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
            StringBuilder b = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                // Backslashes are counted, not written, because how many are needed depends on
                // what follows them.
                if (c == '\\') { backslashes++; continue; }
                // Before a quote, each backslash is doubled and one more escapes the quote, so a"b
                // becomes "a\"b".
                if (c == '"') { b.Append('\\', backslashes * 2 + 1); b.Append('"'); backslashes = 0; continue; }
                b.Append('\\', backslashes);
                backslashes = 0;
                b.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: C:\my dir\
            // becomes "C:\my dir\\".
            b.Append('\\', backslashes * 2);
            b.Append('"');
            return b.ToString();
        }

        /// <summary>
        /// Arguments are quoted one by one and joined with single spaces, in order.
        /// </summary>
        public static string Join(IEnumerable<string> args)
        {
            List<string> quoted = new List<string>();
            foreach (string a in args) quoted.Add(Quote(a));
            return string.Join(" ", quoted.ToArray());
        }
    }
}
