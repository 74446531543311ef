/*
 * Installs and removes the Windows service by running sc.exe and copying folders in a fixed order.
 * Install checks the caller, app, hand-over and optional database before touching anything, then
 * prepares the root, sets aside leftovers, copies data in, writes the host configuration and
 * marker, and creates and starts the service; a failure after that point goes through RollBack.
 * Uninstall asks for a hand-back through a marker file, stops the service, waits for the database
 * to go, copies the hand-back and optional data out into held folders, and deletes the service
 * only then; on failure after the stop it starts the service again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32.SafeHandles;

// Service control, the install and removal.
namespace Jalvovio.ShopService {
    internal static partial class Setup {
        /// <summary>
        /// Carries the exit code that Install returns once it has rolled back.
        /// </summary>
        sealed class SetupError : Exception {
            public readonly int Code;
            public SetupError(int code, string message) : base(message) { Code = code; }
        }

        static string Sc() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"); }

        /// <summary>
        /// Both outputs are read to the end and thrown away; callers see only the exit code.
        /// </summary>
        static int Run(string file, params string[] args) {
            var psi = new ProcessStartInfo(file, Quoting.Join(args));
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi)) {
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static bool ServiceExists() {
            foreach (ServiceController s in ServiceController.GetServices())
                if (string.Equals(s.ServiceName, Program.ServiceName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static int Install(Dictionary<string, string> opts) {
            if (!IsAdmin()) return Exit.NotAdmin;
            string app = Opt(opts, "app-exe");
            string handover = Opt(opts, "handover");
            string data = Opt(opts, "data-root");
            // Checked in this order, each turning the install away with its own code before
            // anything is written.
            if (!IsMachineWide(app)) return Exit.BadApp;
            if (ServiceExists()) return Exit.Already;
            if (!IsPlainDrivePath(handover) || !Directory.Exists(handover)
                || !File.Exists(Path.Combine(handover, "state.json"))
                || !NoLinksAlong(handover)) return Exit.NoHandOver;
            // An empty or missing data-root means a fresh, empty database rather than an adopted
            // one.
            bool adopt = data != null && data.Length > 0;
            if (adopt) {
                if (!IsPlainDrivePath(data) || !NoLinksAlong(data)) return Exit.NotSafe;
            }
            // A database that is still running is not copied, since the copy would go across files
            // still being written; the whole install is turned away instead.
            adopt = adopt && Directory.Exists(data);
            // By here adopt is false when the given data-root does not exist, so a missing folder
            // quietly means a fresh database.
            if (adopt && PostgresRunning(data)) return Exit.DbRunning;

            Dirs d = ServiceDirs();
            // Set only once sc create has succeeded, so RollBack deletes the service only if this
            // run made it.
            bool createdService = false;
            try {
                PrepareRoot(d);
                // A database left by an earlier service is set aside rather than laid over; one still
                // running, or one that cannot be moved, turns the install away.
                if (PostgresRunning(d.Data)) return Exit.DataThere;
                try {
                    // One stamp for both, so a set-aside database and its app folder carry the
                    // same suffix.
                    DateTime stamp = DateTime.Now;
                    string left = SetAsideLeftData(d.Data, stamp);
                    if (left != null) {
                        Console.Error.WriteLine("a database left by a removed service was set aside: " + left);
                        string set = SetAsideLeftData(d.App, stamp);
                        if (set != null) Console.Error.WriteLine("its app folder was set aside: " + set);
                    }
                } catch (IOException) { return Exit.DataThere; }
                catch (UnauthorizedAccessException) { return Exit.DataThere; }
                DeleteOwn(d.HandOver);
                DeleteOwn(d.App);
                // The running program copies itself into Bin, and that copy is what the service
                // runs.
                string selfFile = Process.GetCurrentProcess().MainModule.FileName;
                string exe = Path.Combine(d.Bin, "jalvovio-shop-service.exe");
                File.Copy(selfFile, exe, true);
                try {
                    CopyTree(handover, d.HandOver);
                    if (adopt) {
                        CopyTree(data, d.Data);
                        ResetPostgresConfig(Path.Combine(d.Data, "pgdata"));
                    } else Directory.CreateDirectory(d.Data);
                    // OwnTree makes the administrators owner of everything below Service, drops
                    // explicit rules and turns inheritance on, so the copies take the Service
                    // folder's rights.
                    OwnTree(d.Service);
                } catch (IOException) { DeleteOwn(d.HandOver); DeleteOwn(d.Data); return Exit.CopyFailed; }
                catch (UnauthorizedAccessException) { DeleteOwn(d.HandOver); DeleteOwn(d.Data); return Exit.CopyFailed; }
                var conf = new StringBuilder();
                conf.AppendLine("# Written by jalvovio-shop-service install. Only SYSTEM and Administrators can change this folder.");
                // Made full so the written path does not depend on the folder setup was run from.
                conf.AppendLine("appExe=" + Path.GetFullPath(app));
                conf.AppendLine("arg=--agent");
                conf.AppendLine("arg=--shop-service");
                conf.AppendLine("arg=--service-data=" + d.Service);
                conf.AppendLine("restartDelaysMs=10000,30000,60000");
                conf.AppendLine("stopWaitMs=45000");
                conf.AppendLine("stableMs=600000");
                conf.AppendLine("log=" + Path.Combine(d.Logs, "host.log"));
                conf.AppendLine("stopFile=" + d.StopFile);
                File.WriteAllText(d.Conf, conf.ToString(), new UTF8Encoding(false));
                File.WriteAllText(d.Mark,
                    "{\"service\":\"" + Program.ServiceName + "\",\"door\":" + Program.Door + ",\"installedAt\":\"" + DateTime.UtcNow.ToString("o") + "\"}",
                    new UTF8Encoding(false));
                // The exe path is quoted so spaces in it stay one argument, with run after it.
                string bin = Quoting.Quote(exe) + " run";
                if (Run(Sc(), "create", Program.ServiceName,
                    "binPath=", bin, "start=", "delayed-auto",
                    "obj=", "LocalSystem", "DisplayName=", "JalvoVio shop server") != 0) throw new SetupError(Exit.ScFailed, "sc create failed");
                createdService = true;
                Run(Sc(), "description", Program.ServiceName, "Runs this shop's JalvoVio server, so tills and tablets work with nobody signed in.");
                // The service is restarted after a minute on each of its first three failures, and
                // the failure count resets after a day of 86400 seconds.
                Run(Sc(), "failure", Program.ServiceName, "reset=", "86400", "actions=", "restart/60000/restart/60000/restart/60000");
                // A start that fails still counts as a failed install, so the service just created
                // is stopped and deleted again.
                if (Run(Sc(), "start", Program.ServiceName) != 0) throw new SetupError(Exit.ScFailed, "sc start failed");
                return Exit.Ok;
            } catch (SetupError e) {
                RollBack(d, createdService);
                return e.Code;
            } catch (Exception e) {
                // Anything unexpected is printed in full, then rolled back the same way.
                Console.Error.WriteLine(e.ToString());
                RollBack(d, createdService);
                return Exit.Other;
            }
        }

        /// <summary>
        /// A missing option comes back as null, which IsPlainDrivePath and the data-root checks
        /// treat as invalid or not given.
        /// </summary>
        static string Opt(Dictionary<string, string> opts, string name) {
            string v; return opts.TryGetValue(name, out v) ? v : null;
        }

        static void RollBack(Dirs dirs, bool created) {
            // Stop is waited on for up to a minute before delete; a database set aside earlier
            // lives under another name and is not removed here.
            if (created) { Run(Sc(), "stop", Program.ServiceName); WaitStopped(TimeSpan.FromSeconds(60)); Run(Sc(), "delete", Program.ServiceName); }
            DeleteOwnFile(dirs.Mark);
            DeleteOwnFile(dirs.Conf);
            DeleteOwn(dirs.HandOver); DeleteOwn(dirs.App); DeleteOwn(dirs.Data);
        }

        /// <summary>
        /// Returns false only on timeout; an InvalidOperationException, such as for a service that
        /// no longer exists, counts as stopped.
        /// </summary>
        static bool WaitStopped(TimeSpan wait) {
            try {
                using (ServiceController sc = new ServiceController(Program.ServiceName)) {
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, wait);
                    return true;
                }
            } catch (System.ServiceProcess.TimeoutException) { return false; }
            catch (System.InvalidOperationException) { return true; }
        }

        public static int Uninstall(Dictionary<string, string> opts) {
            if (!IsAdmin()) return Exit.NotAdmin;
            if (!ServiceExists()) return Exit.NotInstalled;
            string handBackTo = Opt(opts, "handback-to");
            string dataBackTo = Opt(opts, "data-root");
            if (!IsPlainDrivePath(handBackTo) || !Directory.Exists(handBackTo)
                || !NoLinksAlong(handBackTo)) return Exit.NotSafe;
            // The hand-back always goes to this fixed subfolder name, and one already there turns
            // the removal away with HandBackWaiting.
            string handBackTarget = Path.Combine(handBackTo, "shop-service-handback");
            if (Directory.Exists(handBackTarget) || File.Exists(handBackTarget)) return Exit.HandBackWaiting;
            bool takeBackData = dataBackTo != null && dataBackTo.Length > 0;
            if (takeBackData) {
                if (!IsPlainDrivePath(dataBackTo) || !NoLinksAlong(dataBackTo)) return Exit.NotSafe;
            }
            if (takeBackData) {
                // The data target must not exist yet, since MakeAndHold creates it and refuses
                // anything already there.
                if (Directory.Exists(dataBackTo) || File.Exists(dataBackTo)) return Exit.DataBack;
            }

            Dirs d = ServiceDirs();
            // Any old hand-back is cleared and the wanted marker written before the stop; every
            // path that gives up removes that marker again.
            DeleteOwn(d.HandBack);
            File.WriteAllText(d.HandBackWanted, "yes");
            // The server writes the hand-back as it stops; without it the service is started again
            // and nothing is removed.
            Run(Sc(), "stop", Program.ServiceName);
            // After two minutes without stopping, the service is left as it is and not started
            // again.
            if (!WaitStopped(TimeSpan.FromSeconds(120))) {
                DeleteOwnFile(d.HandBackWanted);
                return Exit.NotStopped;
            }
            if (!File.Exists(Path.Combine(d.HandBack, "state.json"))) {
                DeleteOwnFile(d.HandBackWanted);
                Run(Sc(), "start", Program.ServiceName);
                return Exit.NoHandBack;
            }
            // Data goes back only when asked for and when the service has a data folder; otherwise
            // only the hand-back is copied.
            bool handData = takeBackData && Directory.Exists(d.Data);
            // The database shuts down a moment after the service; its folder is only copied or
            // moved aside once it has gone.
            if (!WaitPostgresGone(d.Data, TimeSpan.FromSeconds(60))) {
                DeleteOwnFile(d.HandBackWanted);
                Run(Sc(), "start", Program.ServiceName);
                return Exit.DbRunning;
            }

            // Puts the copy where asked, keeping the folder itself from being swapped, and takes it
            // back apart if anything on the way goes wrong.
            SafeFileHandle held = null;
            SafeFileHandle heldData = null;
            try {
                // Links are checked again right before the folders are made, since the paths were
                // first checked before the long stop.
                if (!NoLinksAlong(handBackTo) || (handData && !NoLinksAlong(dataBackTo)))
                    throw new IOException("a link was found on the way back");
                held = MakeAndHold(handBackTarget);
                if (handData) heldData = MakeAndHold(dataBackTo);
                CopyTree(d.HandBack, handBackTarget);
                if (handData) CopyTree(d.Data, dataBackTo);
                // The folders get their ordinary rights only at the very end, once nothing else is
                // put in, while the held handles still keep them in place.
                OpenToOwner(handBackTarget);
                if (handData) OpenToOwner(dataBackTo);
                held.Dispose();
                if (heldData != null) heldData.Dispose();
            } catch (Exception e) {
                Console.Error.WriteLine(e.ToString());
                // Only folders this run created and still holds are taken apart; a target that
                // MakeAndHold refused is left alone.
                if (held != null) RemoveMade(handBackTarget, held);
                if (heldData != null) RemoveMade(dataBackTo, heldData);
                DeleteOwnFile(d.HandBackWanted);
                DeleteOwn(d.HandBack);
                Run(Sc(), "start", Program.ServiceName);
                return Exit.DataBack;
            }

            // The service is deleted only after every copy and rights change has succeeded.
            Run(Sc(), "delete", Program.ServiceName);
            DeleteOwnFile(d.Mark);
            DeleteOwnFile(d.HandBackWanted);
            DeleteOwnFile(d.Conf);
            DeleteOwn(d.HandBack);
            DeleteOwn(d.HandOver);
            DeleteOwn(d.App);
            // What the service kept is moved out of the way, never deleted.
            if (Directory.Exists(d.Data))
                Directory.Move(d.Data, d.Data + ".returned-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            return Exit.Ok;
        }

    }
}
