/*
 * Starts the exe under mono-service with its own lock file, waits until the supervisor has started
 * the app, then kills the host.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Jalvovio.ShopService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void RunUnderMonoServiceStartsTheAppAndItEndsWithTheHost()
        {
            string dir = Run.TempDir();
            string conf = Run.Conf(dir, "appExe=" + Path.Combine(Run.Stubs(), "shop-server"), "arg=--service-data=" + dir);
            Process host = Run.Start("mono-service", "--debug", "-l:" + Path.Combine(dir, "lock"), Run.Exe, "run", "--config=" + conf);
            string log = Run.WaitForStart(dir, "app: shop server stand-in up");
            host.Kill();
            Run.Ended(host);
            // The app's pid is read from the log taken at start, and an ended but unreaped process
            // counts as gone.
            Assert.True(Run.Gone(Run.Pid(log, "app started, process ")));
        }
    }
}
