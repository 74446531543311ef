using System;
using System.Diagnostics;
using System.IO;

// Setting aside what a removed service left, and telling whether the database still runs.
namespace Jalvovio.ShopService {
    internal static partial class Setup {
    // Moves a folder that is not empty out of the way under a stamped name. Returns the name it was
    // kept under, or null if there was nothing there. A name that is already taken is not reused.
    internal static string SetAsideLeftData(string data, DateTime now) {
        // A missing folder and an empty one are both left where they are.
        if (!Directory.Exists(data) || Directory.GetFileSystemEntries(data).Length == 0) return null;
        string dest = data + ".left-" + now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        string d = dest; int n = 2;
        // A taken stamped name gets "-2", then "-3" and so on, until a free one is found.
        while (Directory.Exists(d) || File.Exists(d)) { d = dest + "-" + n; n++; }
        Directory.Move(data, d);
        return d;
    }

    // Whether the database's own record says it is running. The record is opened with shared
    // rights, so it can be read while the database holds it. A record that cannot be read, or that
    // names no process, is treated as running, so a leftover is never given up on over a doubt.
    internal static bool PostgresRunning(string dataRoot) {
        // The first line of this file is the database's process id.
        string pid = Path.Combine(Path.Combine(dataRoot, "pgdata"), "postmaster.pid");
        if (!File.Exists(pid)) return false;
        string first;
        try {
            using (var s = new FileStream(pid, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(s)) first = r.ReadLine();
        } catch (IOException) { return true; } catch (UnauthorizedAccessException) { return true; }
        int id;
        // A line that is empty or is not a positive number is taken as a doubt, so it counts as
        // running.
        if (first == null || !int.TryParse(first.Trim(), out id) || id <= 0) return true;
        try {
            using (Process p = Process.GetProcessById(id)) return !p.HasExited;
        } catch (ArgumentException) {
            // No process has that id.
            return false; // the database run is over
        } catch (InvalidOperationException) {
            return false;
        } catch (System.ComponentModel.Win32Exception) {
            return true; // can be there but not be allowed to look at
        }
    }

    // The database shuts down a moment after the service. Waits for it to go, and says so if it
    // does not go in time.
    static bool WaitPostgresGone(string dataRoot, TimeSpan wait) {
        DateTime stop = DateTime.UtcNow + wait;
        while (PostgresRunning(dataRoot)) {
            // Gives up after the wait. Each try is half a second apart, so a 60 second wait makes
            // about 120 tries.
            if (DateTime.UtcNow > stop) return false;
            System.Threading.Thread.Sleep(500);
        }
        return true;
    }
    }
}
