using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Bridge.Files;

/// <summary>
/// The Windows recycle bin. Every deleted file leaves a little record behind on its drive: its
/// old path, when, and how big. That's enough for a list, a putting-back, and finding what a
/// delete just sent there; each drive's own record folder is scanned directly.
/// </summary>
internal static class RecycleBin
{
    public sealed record Entry(
        string Info,          // the \$I record file
        string Item,          // the \$R item it sits beside
        string Original,      // where it came from
        DateTime Deleted,     // UTC
        long Size);

    /// <summary>Moves paths to Windows' recycle bin (so it's undoable right there, like Explorer).</summary>
    public static List<Entry> Delete(IReadOnlyList<string> paths)
    {
        // The two-second margin lets records stamped slightly before this call still count as part
        // of the batch.
        var before = DateTime.UtcNow.AddSeconds(-2);
        var op = new SHFILEOPSTRUCTW
        {
            wFunc = FO_DELETE,
            pFrom = string.Join('\0', paths) + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI // no Windows dialogs!
        };
        var code = SHFileOperationW(ref op);
        // A nonzero code or an abort by the shell both throw, so the caller never sees a partial
        // batch reported as done.
        if (code != 0 || op.fAnyOperationsAborted)
            throw new IOException(code == 0 ? "Stopped." : $"Windows couldn't move it to the Recycle Bin (0x{code:X}).");
        // What just arrived: the records from this operation, matched by where they sat.
        var wanted = new HashSet<string>(paths.Select(p => Path.GetFullPath(p).TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        return List(before).Where(e => wanted.Contains(e.Original.TrimEnd('\\'))).ToList();
    }

    /// <summary>
    /// What's in the bin: the user's deleted items on every drive, where and when. <paramref name="since"/>
    /// keeps only entries deleted at/after that (UTC) time — used right after a delete to find just
    /// that batch; <c>null</c> lists everything.
    /// </summary>
    public static List<Entry> List(DateTime? since = null)
    {
        // Each user's deleted items sit in a folder named by their SID; without one, there is
        // nothing to look in and the list is empty.
        var sid = WindowsIdentity.GetCurrent().User?.Value;
        var list = new List<Entry>();
        if (sid is null) return list;
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Only fixed and removable drives that are ready get scanned; network and optical
                // drives are skipped.
                if (!d.IsReady || d.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                var dir = Path.Combine(d.RootDirectory.FullName, RecycleSubdir, sid);
                if (!Directory.Exists(dir)) continue;
                foreach (var info in Directory.EnumerateFiles(dir, "$I*"))
                {
                    // The record file's write time stands in for the deletion time here, so whole
                    // files are skipped without being parsed.
                    if (since is { } s && File.GetLastWriteTimeUtc(info) < s) continue;
                    var e = Read(info);
                    if (e is not null) list.Add(e);
                }
            }
            catch { /* an unreadable drive doesn't hide the rest */ }
        }
        // Newest first, across all drives.
        return list.OrderByDescending(e => e.Deleted).ToList();
    }

    /// <summary>
    /// Parses one <c>$I</c> record: version-1 (32-bit lengths) and version-2 (64-bit size, name
    /// length in characters—Windows 11) are both handled; the name ends with <c>\0</c>.
    /// </summary>
    private static Entry? Read(string info)
    {
        try
        {
            var raw = File.ReadAllBytes(info);
            // Record layout: version at 0, size at 8, FILETIME at 16; version 2 has a character
            // count at 24 and the name from 28.
            long version = BitConverter.ToInt64(raw, 0);
            long size = BitConverter.ToInt64(raw, 8);
            var deleted = DateTime.FromFileTimeUtc(BitConverter.ToInt64(raw, 16));
            string original = version >= 2
                ? Encoding.Unicode.GetString(raw, 28, Math.Max(0, BitConverter.ToInt32(raw, 24) - 1) * 2)
                : Encoding.Unicode.GetString(raw, 24, 520).TrimEnd('\0');
            // The item shares the record's name after its first two characters: "$IABC.txt" pairs
            // with "$RABC.txt".
            var item = Path.Combine(Path.GetDirectoryName(info)!, "$R" + Path.GetFileName(info)[2..]);
            // A record whose item is gone is left out, so every listed entry can be restored.
            return File.Exists(item) || Directory.Exists(item) ? new Entry(info, item, original, deleted, size) : null;
        }
        catch { return null; }
    }

    /// <summary>Puts one back where it came from; returns the path it landed at.</summary>
    public static string Restore(Entry e)
    {
        var dir = Path.GetDirectoryName(e.Original)!;
        Directory.CreateDirectory(dir);
        // FileOps.Free is given the folder and the old name, and the item is moved to the path it
        // returns.
        var target = FileOps.Free(dir, Path.GetFileName(e.Original));
        if (Directory.Exists(e.Item)) Directory.Move(e.Item, target);
        else File.Move(e.Item, target);
        // The record is removed only after the item has moved.
        try { File.Delete(e.Info); } catch { /* the bin will clean its own up */ }
        return target;
    }

    #region Win32

    private const uint FO_DELETE = 3;
    private const ushort FOF_ALLOWUNDO = 0x0040, FOF_NOCONFIRMATION = 0x0010, FOF_SILENT = 0x0004, FOF_NOERRORUI = 0x0400;
    private const string RecycleSubdir = "$Recycle.Bin";

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCTW
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCTW op);

    #endregion
}
