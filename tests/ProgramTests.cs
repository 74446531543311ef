/*
 * Runs the built exe under mono with missing or unusable arguments and checks the exit code of
 * each case: 2 with usage on stderr, 10 and 70.
 */
using System.Diagnostics;
using Xunit;

namespace Jalvovio.ShopService.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void NoVerbPrintsTheUsageLineAndEndsWith2()
        {
            Process p = Run.Mono();
            string err = p.StandardError.ReadToEnd();
            Assert.Equal(2, Run.Ended(p));
            Assert.StartsWith("jalvovio-shop-service run | console [--config=<file>] | install --app-exe=", err);
        }

        [Fact]
        public void InstallRefusesAnAppThatIsNotInstalledMachineWide()
        {
            Assert.Equal(10, Run.Ended(Run.Mono("install", "--app-exe=/bin/true", "--handover=/tmp")));
        }

        [Fact]
        public void ConsoleWithoutAppExeEndsWith70()
        {
            string dir = Run.TempDir();
            // The config has no appExe line, only an arg plus the log and stopFile lines that
            // Run.Conf appends, so console must give up with 70.
            Assert.Equal(70, Run.Ended(Run.Mono("console", "--config=" + Run.Conf(dir, "arg=x"))));
        }
    }
}
