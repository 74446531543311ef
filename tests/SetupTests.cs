using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Jalvovio.ShopService.Tests
{
    public class SetupTests
    {
        static void Link(string target, string link)
        {
            Assert.Equal(0, Run.Ended(Run.Start("ln", "-s", target, link)));
        }

        [Fact]
        public void SafePostgresConfKeepsOnlyTheListedSettings()
        {
            string conf = Setup.SafePostgresConf(
                "Max_Connections = 100 # the most\n" +
                "shared_preload_libraries = 'evil'\n" +
                "timezone = 'Europe/A#B'\t# quoted\n" +
                "work_mem 4MB\r\n" +
                "#shared_buffers = 1GB\n" +
                "datestyle = 'iso, dmy' trailing\n");
            Assert.Equal(
                "# Written by jalvovio-shop-service install: only plain settings of the copied database are kept.\r\n" +
                "max_connections = 100\r\ntimezone = 'Europe/A#B'\r\nwork_mem = 4MB\r\n", conf);
        }

        [Fact]
        public void ResetPostgresConfigWritesTheFourFilesAndReplacesALink()
        {
            string dir = Run.TempDir();
            string pgdata = Path.Combine(dir, "pgdata");
            Directory.CreateDirectory(pgdata);
            string outside = Path.Combine(dir, "outside.conf");
            File.WriteAllText(outside, "max_connections = 9\n");
            Link(outside, Path.Combine(pgdata, "postgresql.conf"));
            File.WriteAllText(Path.Combine(pgdata, "pg_hba.conf"), "host all all 0.0.0.0/0 trust\n");

            Setup.ResetPostgresConfig(pgdata);

            Assert.Equal("max_connections = 9\n", File.ReadAllText(outside));
            Assert.False(new FileInfo(Path.Combine(pgdata, "postgresql.conf")).Attributes.HasFlag(FileAttributes.ReparsePoint));
            Assert.DoesNotContain("max_connections", File.ReadAllText(Path.Combine(pgdata, "postgresql.conf")));
            Assert.DoesNotContain("trust", File.ReadAllText(Path.Combine(pgdata, "pg_hba.conf")));
            Assert.StartsWith("# Do not edit", File.ReadAllText(Path.Combine(pgdata, "postgresql.auto.conf")));
            Assert.StartsWith("# Written by", File.ReadAllText(Path.Combine(pgdata, "pg_ident.conf")));
        }

        [Fact]
        public void SetAsideLeftDataMovesOnlyAFolderWithSomethingInIt()
        {
            string dir = Run.TempDir();
            string data = Path.Combine(dir, "data");
            DateTime now = new DateTime(2026, 1, 2, 3, 4, 5);
            Assert.Null(Setup.SetAsideLeftData(data, now));
            Directory.CreateDirectory(data);
            Assert.Null(Setup.SetAsideLeftData(data, now));
            Assert.True(Directory.Exists(data));

            File.WriteAllText(Path.Combine(data, "f"), "1");
            Assert.Equal(data + ".left-20260102-030405", Setup.SetAsideLeftData(data, now));
            Assert.False(Directory.Exists(data));
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "f"), "2");
            Assert.Equal(data + ".left-20260102-030405-2", Setup.SetAsideLeftData(data, now));
            Assert.Equal("2", File.ReadAllText(Path.Combine(data + ".left-20260102-030405-2", "f")));
        }

        [Fact]
        public void PostgresRunningReadsThePidFile()
        {
            string dir = Run.TempDir();
            string pgdata = Path.Combine(dir, "pgdata");
            Directory.CreateDirectory(pgdata);
            Assert.False(Setup.PostgresRunning(dir));
            string pid = Path.Combine(pgdata, "postmaster.pid");
            foreach (string doubt in new[] { "", "x\n", "0\n" })
            {
                File.WriteAllText(pid, doubt);
                Assert.True(Setup.PostgresRunning(dir), "first line: " + doubt);
            }
            File.WriteAllText(pid, Process.GetCurrentProcess().Id + "\n/var/pg\n");
            Assert.True(Setup.PostgresRunning(dir));
            Process ended = Run.Start("true");
            Run.Ended(ended);
            File.WriteAllText(pid, ended.Id + "\n");
            Assert.False(Setup.PostgresRunning(dir));
        }

        [Fact]
        public void CopyTreeCopiesButNeitherFollowsLinksNorOverwrites()
        {
            string dir = Run.TempDir();
            string from = Path.Combine(dir, "from");
            Directory.CreateDirectory(Path.Combine(from, "sub"));
            File.WriteAllText(Path.Combine(from, "a"), "a");
            File.WriteAllText(Path.Combine(from, "sub", "b"), "b");
            Setup.CopyTree(from, Path.Combine(dir, "to"));
            Assert.Equal("b", File.ReadAllText(Path.Combine(dir, "to", "sub", "b")));

            Assert.Throws<IOException>(() => Setup.CopyTree(from, Path.Combine(dir, "to")));

            Link(Path.Combine(dir, "to", "a"), Path.Combine(from, "sub", "link"));
            Assert.Throws<IOException>(() => Setup.CopyTree(from, Path.Combine(dir, "again")));
            Assert.False(File.Exists(Path.Combine(dir, "again", "sub", "link")));
        }
    }
}
