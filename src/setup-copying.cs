using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

// Copying folders, giving them their rights, and holding the folders that things are handed back into.
namespace Jalvovio.ShopService {
    internal static partial class Setup {
        // The plain settings that are kept from a copied database's configuration. Anything else,
        // such as what loads code or points to other files, is dropped.
        static readonly string[] SafeSettings = { "max_connections", "shared_buffers",
            "dynamic_shared_memory_type", "max_wal_size", "min_wal_size", "datestyle",
            "intervalstyle", "timezone", "log_timezone", "lc_messages", "lc_monetary", "lc_numeric",
            "lc_time", "default_text_search_config", "work_mem", "maintenance_work_mem",
            "effective_cache_size" };
        static readonly Regex SettingLine = new Regex(
            "^([A-Za-z_][A-Za-z0-9_.]*)\\s*=?\\s*('(?:[^'\\\\]|'')*'|[A-Za-z0-9_.\\-]+)$");

        // A link stops the walk.
        internal static void CopyTree(string from, string to) {
            // The source is checked before anything is made, so a link at the top is never
            // followed into the copy.
            if (IsLink(from)) throw new IOException("a link was found at " + from);
            Directory.CreateDirectory(to);
            // Checked again after creating, since an existing link at the target would let files
            // land outside it.
            if (IsLink(to)) throw new IOException("a link was found at " + to);
            foreach (string f in Directory.GetFiles(from)) {
                if (IsLink(f)) throw new IOException("a link was found at " + f);
                // Overwrite is off, so a file already at the target makes the copy fail rather
                // than replace it.
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)), false);
            }
            foreach (string d in Directory.GetDirectories(from))
                CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>
        /// Gives every folder and file below the given folder to the administrators, with only the
        /// rights it inherits. The top folder itself is left as it is.
        /// </summary>
        static void OwnTree(string dir) {
            foreach (string d in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories)) {
                DirectorySecurity s = Directory.GetAccessControl(d); Reset(s); Directory.SetAccessControl(d, s);
            }
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) {
                FileSecurity s = File.GetAccessControl(f); Reset(s); File.SetAccessControl(f, s);
            }
        }

        /// <summary>
        /// Turning protection off lets rules inherit from the parent again. Removing every explicit
        /// rule then leaves the inherited ones as the only rights.
        /// </summary>
        static void Reset(FileSystemSecurity security) {
            security.SetOwner(AdminsSid);
            security.SetAccessRuleProtection(false, false);
            foreach (FileSystemAccessRule r in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                security.RemoveAccessRuleSpecific(r);
        }

        // A handle that keeps its folder from being moved or removed for as long as it is open.
        internal static SafeFileHandle HoldFolder(string path) {
            string full = Path.GetFullPath(path);
            // Backup semantics is what lets a folder, not only a file, be opened. The share mode
            // allows reading and writing but not deleting, which is what stops the folder from
            // being moved or removed while the handle is open.
            SafeFileHandle h = CreateFileW(full, ReadAttributes | ListDirectory, ShareReadWrite,
                IntPtr.Zero, OpenExisting, BackupSemantics, IntPtr.Zero);
            if (h.IsInvalid) throw new IOException("could not hold " + full);
            var sb = new StringBuilder(1024);
            // The result is the length written, or the length needed when the buffer is too small.
            // A result of 1024 or more leaves the name empty, so the compare fails and the folder
            // is refused.
            uint got = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0);
            string now = got > 0 && got < sb.Capacity ? sb.ToString() : "";
            // The final name drops its long-path prefix before it is compared.
            if (now.StartsWith(@"\\?\UNC\")) now = @"\\" + now.Substring(8);
            else if (now.StartsWith(@"\\?\")) now = now.Substring(4);
            // The name the handle really reached must match the one asked for, so a path
            // redirected on the way is turned away.
            if (!string.Equals(now.TrimEnd('\\'), full.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) {
                h.Dispose(); throw new IOException("the folder is not where it was asked for: " + full);
            }
            return h;
        }

        // Creates a folder that is nothing but this program's, and keeps it from being changed while
        // it is filled. Anything found there already is something it did not make, and is refused.
        // The returned handle is also what makes removing it safe afterwards.
        static SafeFileHandle MakeAndHold(string path) {
            // Only a folder this call creates is ever held and filled.
            if (Directory.Exists(path) || File.Exists(path))
                throw new IOException("something is already at " + path);
            // Never let another program share the folder as it is being filled.
            Directory.CreateDirectory(path, Security(false));
            // The owner is checked because a folder made by someone else at the same moment would
            // not carry the rights that were asked for.
            if (IsLink(path) || !OwnedByAdmins(path))
                throw new IOException("the new folder is not this program's: " + path);
            return HoldFolder(path);
        }

        // Once everything is in, the folder is given to the administrators and takes the rights of
        // the folder it sits in, in place of the ones it was filled under.
        static void OpenToOwner(string dir) {
            DirectorySecurity s = Directory.GetAccessControl(dir);
            Reset(s);
            Directory.SetAccessControl(dir, s);
        }

        // The program takes apart only what it made.
        static void RemoveMade(string dir, SafeFileHandle held) {
            try {
                // Only what lies inside is removed before the handle is let go. The folder is
                // deleted, and only if it is empty, after the handle is closed, because the open
                // handle blocks deletion.
                foreach (string f in Directory.GetFiles(dir)) File.Delete(f);
                foreach (string d in Directory.GetDirectories(dir)) Directory.Delete(d, true);
            } catch { }
            held.Dispose();
            try { Directory.Delete(dir, false); } catch { }
        }
    }
}
