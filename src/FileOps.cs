using System.Runtime.InteropServices;
using Bridge.Files.Contracts;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;

namespace Bridge.Files;
/// <summary>
/// Copy/move/delete/rename and making new things, with an undo history kept
/// in memory, most recent step first. Errors read as sentences, not error codes.
/// </summary>
internal sealed class FileOps
{
    /// <summary>What can be undone, most recent last. Remembers how to put
    /// each thing back — which for a move is a move, and for a copy is the
    /// deletion of what was copied, which lands in the Recycle Bin anyway.</summary>
    private sealed record Done(string Label, Func<Task> Undo);
    /// <summary>
    /// A stack, so Undo always takes the most recent step first. Entries leave it only through
    /// Undo, and nothing here limits how many build up.
    /// </summary>
    private readonly Stack<Done> _journal = new();

    public async Task<FilesOpResult> Run(FilesOp o)
    {
        try
        {
            switch (o.Op)
            {
                case "copy":    return await Copy(o.Paths, o.Dest!, move: false);
                case "move":    return await Copy(o.Paths, o.Dest!, move: true);
                case "delete":  return await Task.Run(() => Delete(o.Paths));
                case "rename":  return Rename(o.Paths[0], o.Name ?? "");
                case "newFolder": return New(o.Dest!, "New folder", folder: true);
                case "newText": return New(o.Dest!, "New Text Document.txt", folder: false);
                case "shortcut": return Shortcut(o.Paths[0]);
                case "wallpaper": return await Copy(o.Paths, Paths.WallpaperFolder, move: false, doneLabel: "added to wallpapers");
                case "extract": return await Task.Run(() => Made(Archives.ExtractAll(o.Paths[0]), "Extracted"));
                case "compress": return await Task.Run(() => Made(Archives.Compress(o.Paths), "Compressed"));
                default: return new FilesOpResult { Ok = false, Error = "Unknown operation." };
            }
        }
        catch (Exception ex)
        {
            Log.Warn("files: " + o.Op + ": " + ex.Message);
            // Every exception becomes a failed result. The log gets the raw message, while the
            // caller gets the plain sentence.
            return new FilesOpResult { Ok = false, Error = Errors.Plain(ex, "files: " + o.Op) };
        }
    }

    public async Task<FilesOpResult> Undo()
    {
        // The step is popped before its undo runs. If the undo fails, that step is dropped, and
        // the next Undo moves on to the one before it instead of retrying.
        if (!_journal.TryPop(out var done))
            return new FilesOpResult { Ok = false, Error = "Nothing to undo." };
        try
        {
            await done.Undo();
            return new FilesOpResult { Ok = true, Label = "Undone: " + done.Label };
        }
        catch (Exception ex)
        {
            // Someone changed things since (the file moved again, the window
            // that made it is gone). Say so, don't loop.
            Log.Warn("files: undo " + done.Label + ": " + ex.Message);
            return new FilesOpResult { Ok = false, Error = "Couldn't undo that. " + Errors.Message(ex) };
        }
    }

    /// <summary>
    /// Count(1, "item") gives "1 item". Count(3, "item") gives "3 items", and Count(0, "item")
    /// gives "0 items".
    /// </summary>
    private static string Count(int n, string what) => n == 1 ? "1 " + what : $"{n} {what}s";

    private async Task<FilesOpResult> Copy(IReadOnlyList<string> paths, string dest, bool move, string? doneLabel = null)
    {
        // The destination is created first, so copying into a wallpaper folder that doesn't exist
        // yet works.
        Directory.CreateDirectory(dest);
        var made = new List<(string from, string to)>();
        await Task.Run(() =>
        {
            foreach (var src in paths)
            {
                var name = Path.GetFileName(src.TrimEnd('\\'));
                var fromDir = Path.GetDirectoryName(src.TrimEnd('\\'));
                // Moving something into the folder it's already in does nothing.
                if (move && string.Equals(fromDir, dest.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    continue;
                // The free name is chosen in the destination, so a copy into a folder that already
                // holds a same-named item gets "name (2)" there.
                var target = Free(dest, name);
                if (Directory.Exists(src))
                {
                    // A folder pasted into itself would never stop.
                    if ((dest.TrimEnd('\\') + "\\").StartsWith(src.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Can't put \"" + name + "\" inside itself.");
                    // Directory.Move can't cross volumes. When the roots differ, the folder is
                    // copied whole and the source is deleted only after the copy has finished.
                    if (move && SameVolume(src, target))
                        Directory.Move(src, target);
                    else
                    {
                        CopyDir(src, target);
                        if (move) Directory.Delete(src, true);
                    }
                }
                else if (move)
                    File.Move(src, target);
                else
                    File.Copy(src, target);
                // Only finished items are recorded. If a later item throws, the exception leaves
                // before the journal push, so the items already done get no undo step.
                made.Add((src, target));
            }
        });
        // When every item was skipped as already in place, this still counts as a success, with no
        // label and no undo step.
        if (made.Count == 0) return new FilesOpResult { Ok = true };

        var label = doneLabel is not null ? Count(made.Count, "item") + " " + doneLabel
                  : Count(made.Count, "item") + " " + (move ? "moved" : "copied");
        _journal.Push(new Done(label, move
            ? () => Task.Run(() =>
            {
                // Put each one back where it came from, under that name — or
                // under a new one if something has replaced it since.
                foreach (var (from, to) in made)
                {
                    // The free name is worked out when the undo runs, so anything that took the
                    // old name since is kept rather than overwritten.
                    var back = Free(Path.GetDirectoryName(from)!, Path.GetFileName(from));
                    if (Directory.Exists(to)) Directory.Move(to, back);
                    else File.Move(to, back);
                }
            })
            // A copy undoes by sending the copies to the Recycle Bin — not by
            // deleting them outright, since they may have changed since.
            : () => Task.Run(() => RecycleBin.Delete(made.Select(m => m.to).ToList()))));
        return new FilesOpResult { Ok = true, Label = label, Created = made.Select(m => m.to).ToList() };
    }

    private FilesOpResult Delete(IReadOnlyList<string> paths)
    {
        // To the Recycle Bin, the way Explorer does it, so its restore to the
        // original location works as usual.
        var entries = RecycleBin.Delete(paths);
        // The label counts the paths asked for, while undo restores the entries the bin returned.
        var label = Count(paths.Count, "item") + " moved to Recycle Bin";
        // Undo puts back exactly what this sent there.
        _journal.Push(new Done(label, () => Task.Run(() =>
        {
            foreach (var e in entries) RecycleBin.Restore(e);
        })));
        return new FilesOpResult { Ok = true, Label = label };
    }

    private FilesOpResult Rename(string path, string name)
    {
        name = name.Trim();
        // Names.Problem gives a sentence when the name can't be used. The result then fails with
        // that sentence, and nothing is moved.
        if (Names.Problem(name) is { } bad) return new FilesOpResult { Ok = false, Error = bad };
        var parent = Path.GetDirectoryName(path.TrimEnd('\\'))!;
        var to = Path.Combine(parent, name);
        // An exactly identical path means nothing to do. Nothing is moved and no undo step is
        // pushed.
        if (string.Equals(to, path, StringComparison.Ordinal))
            return new FilesOpResult { Ok = true };      // unchanged
        // On a case-insensitive filesystem "Readme.txt" and "readme.TXT" are
        // the same path, which Exists() can confuse — so a case-only rename is
        // done through a temporary name.
        var caseOnly = string.Equals(to, path, StringComparison.OrdinalIgnoreCase);
        // A case-only rename skips this check, because the "existing" item is the one being
        // renamed.
        if (!caseOnly && (File.Exists(to) || Directory.Exists(to)))
            return new FilesOpResult { Ok = false, Error = "There's already something called \"" + name + "\" here." };
        MoveAny(path, to, caseOnly);
        // Undo reverses with the same case-only flag, so it too goes through the temporary name.
        _journal.Push(new Done("Renamed to " + name, () => Task.Run(() => MoveAny(to, path, caseOnly))));
        return new FilesOpResult { Ok = true, Label = "Renamed to " + name, Created = new() { to } };
    }

    private static void MoveAny(string from, string to, bool caseOnly)
    {
        if (caseOnly)
        {
            // The temporary name sits beside the original, e.g. "Readme.txt" becomes
            // "Readme.txt.bridge-rename" before it becomes "readme.TXT". Both halves are plain
            // moves, so each one goes through the non-case-only branch.
            var temp = from + ".bridge-rename";
            MoveAny(from, temp, false);
            MoveAny(temp, to, false);
            return;
        }
        if (Directory.Exists(from)) Directory.Move(from, to);
        else File.Move(from, to);
    }

    private FilesOpResult New(string dest, string name, bool folder)
    {
        var path = Free(dest, name);
        // A text document starts as an empty file of zero bytes.
        if (folder) Directory.CreateDirectory(path);
        else File.WriteAllBytes(path, Array.Empty<byte>());
        // Undo takes it away — to the Recycle Bin, not into oblivion, so a
        // mis-click on ctrl+Z isn't a loss.
        _journal.Push(new Done("New " + (folder ? "folder" : "text document"),
            () => Task.Run(() => RecycleBin.Delete(new List<string> { path }))));
        return new FilesOpResult { Ok = true, Created = new() { path } };
    }

    private FilesOpResult Shortcut(string path)
    {
        var dir = Path.GetDirectoryName(path.TrimEnd('\\'))!;
        // "report.txt" gives "report - Shortcut.lnk", or "report - Shortcut (2).lnk" if that is
        // taken. It lands beside the target.
        var lnk = Free(dir, Path.GetFileNameWithoutExtension(path.TrimEnd('\\')) + " - Shortcut.lnk");
        // WScript.Shell is a standard, boring way to write a .lnk, present on all Windows.
        // We don't need a library.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic? sc = null;
        try
        {
            sc = shell.CreateShortcut(lnk);
            sc.TargetPath = path;
            // The working directory matters for programs that use
            // relative paths for their own data.
            sc.WorkingDirectory = dir;
            sc.Save();
        }
        finally
        {
            if (sc != null) Marshal.FinalReleaseComObject(sc);
            Marshal.FinalReleaseComObject(shell);
        }
        _journal.Push(new Done("Shortcut created", () => Task.Run(() => RecycleBin.Delete(new List<string> { lnk }))));
        return new FilesOpResult { Ok = true, Label = "Shortcut created", Created = new() { lnk } };
    }

    private FilesOpResult Made(string path, string what)
    {
        _journal.Push(new Done(what + " to " + Path.GetFileName(path),
            () => Task.Run(() => RecycleBin.Delete(new List<string> { path }))));
        return new FilesOpResult { Ok = true, Label = what + " to " + Path.GetFileName(path), Created = new() { path } };
    }

    public async Task<FilesOpResult> Restore(IReadOnlyList<string> ids)
    {
        try
        {
            var back = await Task.Run(() =>
            {
                var wanted = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
                // Only ids currently present in the bin are restored. Unknown ids are ignored, so
                // the label counts what actually came back.
                return RecycleBin.List().Where(e => wanted.Contains(e.Item)).Select(RecycleBin.Restore).ToList();
            });
            var label = Count(back.Count, "item") + " restored";
            // Undoing a restore sends the same items back to the bin.
            _journal.Push(new Done(label, () => Task.Run(() => RecycleBin.Delete(back))));
            return new FilesOpResult { Ok = true, Label = label, Created = back };
        }
        catch (Exception ex) { return new FilesOpResult { Ok = false, Error = Errors.Plain(ex, "files") }; }
    }

    public Task<FilesOpResult> Purge(IReadOnlyList<string> ids) =>
        Task.Run(() =>
        {
            try
            {
                var wanted = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
                foreach (var e in RecycleBin.List().Where(e => wanted.Contains(e.Item)))
                {
                    if (Directory.Exists(e.Item)) Directory.Delete(e.Item, true); else File.Delete(e.Item);
                    // A failure to remove the info file is ignored, so it doesn't fail a purge
                    // whose item is already gone.
                    try { File.Delete(e.Info); } catch { }
                }
                return new FilesOpResult { Ok = true };
            }
            catch (Exception ex) { return new FilesOpResult { Ok = false, Error = Errors.Plain(ex, "files") }; }
        });

    // Through the shell, without asking, without a progress window and without a sound.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHEmptyRecycleBinW(nint hwnd, string? root, uint flags);
    public Task<FilesOpResult> Empty() => Task.Run(() =>
    {
        var r = SHEmptyRecycleBinW(0, null, 0x1 | 0x2 | 0x4);   // no prompt, no progress, no sound
        // 0x8000FFFF (E_UNEXPECTED) is how it says "it's already empty".
        return r is >= 0 or unchecked((int)0x8000FFFF)
            ? new FilesOpResult { Ok = true }
            : new FilesOpResult { Ok = false, Error = $"Windows couldn't empty it (0x{r:X})." };
    });

    /// <summary>A picture edited and saved — a copy beside the original, or
    /// over it, in which case the original goes to the Recycle Bin first.</summary>
    public static Task<FilesOpResult> SaveImage(FilesSaveImage a) => Task.Run(() =>
    {
        try
        {
            // Data that isn't valid base64 throws here, before the original is touched, and
            // becomes a plain error below.
            var bytes = Convert.FromBase64String(a.Data);
            var dir = Path.GetDirectoryName(a.Path)!;
            var name = Path.GetFileNameWithoutExtension(a.Path);
            string to;
            if (a.Copy) to = Free(dir, name + " (edited)" + a.Ext);
            else
            {
                // In place — the original goes to the Recycle Bin first.
                RecycleBin.Delete(new List<string> { a.Path });
                // With the same extension the edit is written back to the original path, now free
                // since the original is in the bin. With a different extension it gets a free
                // name, e.g. "photo.jpg" saved as PNG becomes "photo.png", or "photo (2).png".
                to = string.Equals(Path.GetExtension(a.Path), a.Ext, StringComparison.OrdinalIgnoreCase)
                    ? a.Path : Free(dir, name + a.Ext);
            }
            File.WriteAllBytes(to, bytes);
            // SaveImage is static and pushes no undo step. An in-place save is reversed only
            // through the Recycle Bin.
            return new FilesOpResult { Ok = true, Label = a.Copy ? "Saved a copy" : "Saved", Created = new() { to } };
        }
        catch (Exception ex) { return new FilesOpResult { Ok = false, Error = Errors.Plain(ex, "files") }; }
    });

    // A name that's taken becomes "name (2).ext"…, like Explorer, instead of
    // failing or silently overwriting.
    public static string Free(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        // When the taken name is a folder, the whole name counts as the stem. A folder "a.b"
        // becomes "a.b (2)", not "a (2).b".
        if (Directory.Exists(path)) { stem = name; ext = ""; }
        // The loop has no upper bound. It starts at 2 and returns the first number that is free as
        // neither a file nor a folder, e.g. "report.txt" becomes "report (2).txt", then "report
        // (3).txt".
        for (int i = 2; ; i++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    private static bool SameVolume(string a, string b) =>
        string.Equals(Path.GetPathRoot(a), Path.GetPathRoot(b), StringComparison.OrdinalIgnoreCase);
    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Files first, then each subfolder recursively. File.Copy without overwrite throws if a
        // name already exists in the target.
        foreach (var f in Directory.EnumerateFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.EnumerateDirectories(from))
            CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }

    // Shell32 has "Open with" as a dialog since forever.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OPENASINFO
    {
        public string  pcszFile;
        public string? pcszClass;
        public uint    oaifInFlags;
    }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHOpenWithDialog(nint hwnd, ref OPENASINFO info);
    public static void OpenWith(string path)
    {
        var info = new OPENASINFO { pcszFile = path, oaifInFlags = 0x01 /*ALLOW_REGISTRATION*/ | 0x04 /*EXEC*/ | 0x20 /*HIDE_REGISTRATION*/ };
        SHOpenWithDialog(0, ref info);
    }
}
