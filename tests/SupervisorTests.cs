/*
 * Drives the supervisor through the console verb, with appExe set to the shop-server from stubs/
 * or to /bin/sh scripts, and checks log lines and exit codes for a quit, an app that keeps
 * exiting, an app that only watches the stop file and a hung app. HostConfig.Load, Quoting.Quote
 * and Log rollover are checked directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Jalvovio.ShopService.Tests
{
    public class SupervisorTests
    {
        [Fact]
        public void ConsoleRunsTheAppAndStopsItOnQuit()
        {
            string dir = Run.TempDir();
            Process p = Run.Mono("console", "--config=" + Run.Conf(dir,
                "appExe=" + Path.Combine(Run.Stubs(), "shop-server"), "arg=--agent", "arg=--shop-service", "arg=--service-data=" + dir));
            // The app echoes its arguments, so this line shows that every arg line reaches it
            // whole and in order.
            Run.WaitForStart(dir, "app: shop server stand-in up: --agent --shop-service --service-data=" + dir);
            p.StandardInput.WriteLine("quit");
            Assert.Equal(0, Run.Ended(p));
            // The app's last lines can reach the log after its exit, or not at all once console ends.
            Run.WaitForLog(dir, "app: shop server stand-in up", "asking the app to stop", "the app stopped");
        }

        [Fact]
        public void AnAppThatEndsByItselfIsStartedAgainAfterTheDelays()
        {
            string dir = Run.TempDir();
            Process p = Run.Mono("console", "--config=" + Run.Conf(dir,
                "appExe=/bin/sh", "arg=-c", "arg=exit 3", "restartDelaysMs=100,200"));
            // With delays 100,200 and an app that exits with 3 each time, the first restart waits
            // 100 ms and the later ones keep reusing the last delay, 200 ms.
            Run.WaitForLog(dir, "app stopped by itself, exit code 3", "starting it again in 100 ms",
                "starting it again in 200 ms", "starting it again in 200 ms");
            p.StandardInput.Close();
            Assert.Equal(0, Run.Ended(p));
        }

        [Fact]
        public void TheStopFileAloneStopsAnAppThatIgnoresItsInput()
        {
            string dir = Run.TempDir();
            // The script ignores its input and loops until the stopFile that Run.Conf set exists,
            // so the stop must come through that file; 30000 ms keeps the wait from running out
            // first.
            Process p = Run.Mono("console", "--config=" + Run.Conf(dir, "appExe=/bin/sh", "arg=-c",
                "arg=echo up; until [ -e " + dir + "/stop-requested ]; do sleep 0.1; done",
                "stopWaitMs=30000"));
            Run.WaitForStart(dir, "app: up");
            p.StandardInput.WriteLine("quit");
            Assert.Equal(0, Run.Ended(p));
            Run.WaitForLog(dir, "asking the app to stop", "the app stopped");
        }

        [Fact]
        public void AHungAppHasItsProcessTreeEnded()
        {
            string dir = Run.TempDir();
            // The shell backgrounds a sleep, prints its pid and waits; 300 ms of stopWaitMs forces
            // the tree to be ended, so both pids must disappear.
            Process p = Run.Mono("console", "--config=" + Run.Conf(dir,
                "appExe=/bin/sh", "arg=-c", "arg=sleep 1000 & echo child $!; wait", "stopWaitMs=300"));
            string log = Run.WaitForStart(dir, "app: child ");
            int child = Run.Pid(log, "app: child ");
            p.StandardInput.WriteLine("quit");
            Assert.Equal(0, Run.Ended(p));
            log = Run.WaitForLog(dir, "asking the app to stop", "the app did not stop in time; ending its process tree");
            Assert.True(Run.Gone(Run.Pid(log, "app started, process ")));
            Assert.True(Run.Gone(child));
        }

        [Fact]
        public void LoadSkipsWhatIsNoSettingAndKeepsDefaultsForBadNumbers()
        {
            string dir = Run.TempDir();
            string conf = Path.Combine(dir, "service.conf");
            File.WriteAllLines(conf, new[] { "# appExe=/no", "", "appExe=/bin/app", "arg", "=x", "arg= a b",
                "stopWaitMs=soon", "stableMs=-1", "restartDelaysMs=1, 2", "restartDelaysMs=5,x,7" });
            // Comments, blanks, a line without '=' and an empty key are skipped; the arg keeps its
            // leading space; bad numbers keep 45000 and 600000; a delay list holding a non-number
            // leaves 1, 2.
            HostConfig c = HostConfig.Load(conf);
            Assert.Equal("/bin/app", c.AppExe);
            Assert.Equal(new[] { " a b" }, c.Args.ToArray());
            Assert.Equal(45000, c.StopWaitMs);
            Assert.Equal(600000, c.StableMs);
            Assert.Equal(new[] { 1, 2 }, c.RestartDelaysMs);
        }

        [Fact]
        public void QuoteKeepsEachArgumentWholeForTheStartedProcess()
        {
            Assert.Equal("plain", Quoting.Quote("plain"));
            Assert.Equal("\"\"", Quoting.Quote(""));
            Assert.Equal("\"a b\"", Quoting.Quote("a b"));
            // Backslashes before a quote, or before the closing quote, are doubled, so the started
            // process reads back the same string.
            Assert.Equal("\"a\\\\\\\"b\"", Quoting.Quote("a\\\"b"));
            Assert.Equal("\"C:\\my dir\\\\\\\\\"", Quoting.Quote("C:\\my dir\\\\"));
        }

        [Fact]
        public void TheLogRollsOverPastFiveMiB()
        {
            string file = Path.Combine(Run.TempDir(), "host.log");
            File.WriteAllText(file, new string('x', 5 * 1024 * 1024 + 1));
            new Log(file).Line("next");
            Assert.Equal(5 * 1024 * 1024 + 1, new FileInfo(file + ".1").Length);
            Assert.EndsWith(" next" + Environment.NewLine, File.ReadAllText(file));
        }
    }
}
