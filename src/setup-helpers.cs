/*
 * Holds the checks and builders the setup relies on before it writes anything: whether the caller
 * is an administrator, whether a path is a plain local drive path free of links, whether an app
 * lives under Program Files, and which account owns a folder. Security builds the fixed rights
 * list that PrepareRoot applies to the service root and service folder, and that MakeAndHold uses
 * for new hand-back folders. The raw CreateFileW and GetFinalPathNameByHandleW imports serve
 * HoldFolder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

// Folder and security helpers.
namespace Jalvovio.ShopService {
    internal static partial class Setup {
    const uint ListDirectory = 1;
    const uint ReadAttributes = 128;
    const uint ShareReadWrite = 3;
    const uint OpenExisting = 3;
    /// <summary>
    /// CreateFileW can open a folder, rather than a file, only with this flag.
    /// </summary>
    const uint BackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder path, uint size, uint flags);

    static Dirs ServiceDirs() {
        return new Dirs(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Program.Folder));
    }

    static bool IsAdmin() {
        return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }

    // A full path on a drive, not too long, with no wildcards, streams, parent steps, or a
    // trailing separator, space or dot.
    static bool IsPlainDrivePath(string text) {
        // The shortest accepted value is a drive letter, colon, backslash and one character, such
        // as C:\a.
        if (string.IsNullOrEmpty(text) || text.Length > 240 || text.Length < 4) return false;
        if (!char.IsLetter(text[0]) || text[1] != ':' || text[2] != '\\') return false;
        // Any colon past the drive's, as in C:\x\file:stream, is refused.
        if (text.IndexOfAny(new[] { '"', '<', '>', '|', '?', '*' }) >= 0 || text.IndexOf(':', 2) >= 0) return false;
        foreach (string part in text.Split('\\')) if (part == "..") return false;
        return !text.EndsWith("\\") && !text.EndsWith(" ") && !text.EndsWith(".");
    }

    // The app must be installed for the whole machine, under Program Files.
    static bool IsMachineWide(string exe) {
        if (!IsPlainDrivePath(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(exe)) return false;
        string full = Path.GetFullPath(exe);
        foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }) {
            string root = Environment.GetFolderPath(f);
            // The added backslash keeps a neighbour such as C:\Program Files Extra\a.exe from
            // passing as being under C:\Program Files.
            if (root.Length > 0 && full.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // No step of the path that exists is a link; the walk ends at the first step that does not.
    static bool NoLinksAlong(string full) {
        string at = Path.GetPathRoot(full);
        foreach (string part in full.Substring(at.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)) {
            at = Path.Combine(at, part);
            // For D:\a\b\c where b does not exist yet, the walk returns true after checking only
            // D:\a; steps still to be created are not looked at.
            if (!File.Exists(at) && !Directory.Exists(at)) return true;
            if ((File.GetAttributes(at) & FileAttributes.ReparsePoint) != 0) return false;
        }
        return true;
    }

    // SYSTEM and the administrators only, and the users reading where asked.
    static DirectorySecurity Security(bool usersRead) {
        var s = new DirectorySecurity();
        // Inherited rules are cut off and dropped, so only the rules added below apply.
        s.SetAccessRuleProtection(true, false);
        InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        s.AddAccessRule(new FileSystemAccessRule(SystemSid, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        s.AddAccessRule(new FileSystemAccessRule(AdminsSid, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        if (usersRead)
            s.AddAccessRule(new FileSystemAccessRule(UsersSid, FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
        s.SetOwner(AdminsSid);
        return s;
    }

    static bool OwnedByAdmins(string dir) {
        var owner = Directory.GetAccessControl(dir).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        // SYSTEM as owner is accepted as well as the administrators.
        return owner != null && (owner.Equals(AdminsSid) || owner.Equals(SystemSid));
    }

    static bool IsLink(string path) {
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    // A service folder that is a link or someone else's is moved aside, never used.
    static void PrepareRoot(Dirs dirs) {
        // The stamp in ticks gives each moved-aside root its own name.
        if (Directory.Exists(dirs.Root) && (IsLink(dirs.Root) || !OwnedByAdmins(dirs.Root)))
            Directory.Move(dirs.Root, dirs.Root + ".old-" + DateTime.UtcNow.Ticks);
        Directory.CreateDirectory(dirs.Root, Security(true));
        if (IsLink(dirs.Root) || !OwnedByAdmins(dirs.Root)) throw new SetupError(Exit.NotSafe, "the service folder is not safe");
        // Applied again so that a root which already existed also ends up with exactly these
        // rules.
        Directory.SetAccessControl(dirs.Root, Security(true));
        Directory.CreateDirectory(dirs.Bin);
        // The service folder leaves out the users' read rule, while Bin and Logs take their rights
        // from their parents.
        Directory.CreateDirectory(dirs.Service, Security(false));
        Directory.SetAccessControl(dirs.Service, Security(false));
        Directory.CreateDirectory(dirs.Logs);
    }

    static void DeleteOwn(string dir) {
        // Failures are swallowed, so a missing or locked folder never stops a rollback or removal.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
    }

    static void DeleteOwnFile(string file) {
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }
    }
}
