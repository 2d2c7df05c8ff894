using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Bridge.Files.Contracts;
using Bridge.Kit.Storage;
using SysFile = System.IO.File;
using SysPath = System.IO.Path;

namespace Bridge.Files;

/// Archives read and extract in place through the system tar, so the browser steps into a zip
/// the way it steps into a folder. tar.exe ships with Windows; it reads zip, 7z and rar. The
/// listing is parsed from tar's own output.
internal static class Archives
{
    // Limits on what an archive may hold and unpack to, since its listing is not trusted.
    internal const int MaxEntries = 20_000;
    internal const long MaxBytes = 8L << 30;
    internal const long MaxRatio = 1000;

    static readonly HashSet<string> Exts = new(StringComparer.OrdinalIgnoreCase) { ".zip", ".7z", ".rar" };
    static string Tar => SysPath.Combine(Environment.SystemDirectory, "tar.exe");

    public static bool Is(string path) => Exts.Contains(SysPath.GetExtension(path)) && SysFile.Exists(path);

    /// Splits a path that goes through an archive -- "dir\stuff.zip\inner\x.txt" -- into the
    /// archive's real path and the slash-separated path inside it, the way zip itself names
    /// things. The first archive on the way in is the one that counts; anything after a real
    /// folder on the way stays a folder.
    public static (string Archive, string Inner)? Split(string path)
    {
        var trimmed = path.TrimEnd('\\');
        for (var p = trimmed; p.Length > 3; p = SysPath.GetDirectoryName(p) ?? "")
        {
            if (Is(p)) return (p, trimmed.Length > p.Length ? trimmed[(p.Length + 1)..].Replace('\\', '/') : "");
            if (Directory.Exists(p)) break;
        }
        return null;
    }

    /// The entries inside an archive, folders included because a zip lists them.
    private sealed record Entry(string Name, bool Folder, long Size, DateTime Modified);

    static List<Entry> Read(string archive)
    {
        var out_ = new List<Entry>();
        if (SysPath.GetExtension(archive).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // The zip is read through its own central directory, not through tar.
            using var zip = ZipFile.OpenRead(archive);
            out_.AddRange(zip.Entries.Select(e => new Entry(e.FullName.TrimEnd('/'), e.FullName.EndsWith('/'), e.Length, e.LastWriteTime.LocalDateTime)));
            return out_;
        }
        // tar's long listing: "drw-r--r--  0 user group        0 Mar 12 10:00:00 2024 folder/x"
        var line = new Regex(@"^(\S)\S+\s+\S+\s+\S+\s+\S+\s+(\d+)\s+(\w{3})\s+(\d+)\s+(\d{1,2}:\d{2}|\d{4})\s+(.*)$");
        foreach (var raw in Run(Tar, "-tvf", archive).Split('\n'))
        {
            var m = line.Match(raw.TrimEnd('\r'));
            if (!m.Success) continue;
            // Older archives print the year where newer ones print the time.
            var when = DateTime.TryParseExact($"{m.Groups[3].Value} {m.Groups[4].Value} {(m.Groups[5].Value.Contains(':') ? DateTime.Now.Year + " " + m.Groups[5].Value : m.Groups[5].Value + " 00:00")}", "MMM d yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var d) ? d : DateTime.Now;
            out_.Add(new(m.Groups[6].Value.TrimEnd('/'), m.Groups[1].Value == "d", long.Parse(m.Groups[2].Value), when));
        }
        return out_;
    }

    /// What's one level down. Parents are synthesized where the archive only stored a file in
    /// a folder that has no entry of its own, which zip mostly doesn't but 7z and scripted
    /// archives often do.
    public static List<FileItem> List(string archive, string inner, Func<string, bool, string> typeName, Func<string, string> kind)
    {
        var prefix = inner.Length > 0 ? inner.TrimEnd('/') + "/" : "";
        var seen = new Dictionary<string, FileItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in Read(archive))
        {
            if (!e.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || e.Name.Length <= prefix.Length) continue;
            var rest = e.Name[prefix.Length..];
            var cut = rest.IndexOf('/');
            var name = cut < 0 ? rest : rest[..cut];
            var folder = cut >= 0 || e.Folder;
            var path = SysPath.Combine(archive, (prefix + name).Replace('/', '\\'));
            if (seen.ContainsKey(name)) continue;
            var ext = folder ? "" : SysPath.GetExtension(name);
            seen[name] = new() { Name = name, Path = path, Folder = folder, Type = typeName(ext, folder), Kind = folder ? "folder" : kind(ext), Size = folder ? null : e.Size, Modified = new DateTimeOffset(e.Modified).ToUnixTimeMilliseconds() };
        }
        return [.. seen.Values];
    }

    /// Refuses an archive by entry count, by what it would unpack to, by that against what the
    /// drive has left, and by how far it expands against its own size.
    internal static string? TooBig(int entries, long expanded, long archiveSize, long free) =>
        entries > MaxEntries ? $"it holds more than {MaxEntries:N0} items"
        : expanded > MaxBytes ? "it would unpack to more than 8 GB"
        : expanded > free - (1L << 30) ? "there isn't room for it on that drive"
        : archiveSize > 0 && expanded / Math.Max(archiveSize, 1) > MaxRatio && expanded > 64L << 20 ? "it expands far more than a real archive does"
        : null;

    static void CheckLimits(string archive, string toDir, IReadOnlyCollection<Entry> entries)
    {
        var free = long.MaxValue;
        try { free = new DriveInfo(SysPath.GetPathRoot(SysPath.GetFullPath(toDir))!).AvailableFreeSpace; } catch { }
        if (TooBig(entries.Count, entries.Sum(e => Math.Max(0L, e.Size)), new FileInfo(archive).Length, free) is { } reason)
            throw new Plain($"This archive wasn't unpacked: {reason}.");
    }

    /// Unpacks straight from the zip's central directory, one entry through one buffer, and a
    /// name will not land outside the folder it was chosen for.
    static void ExtractZip(string archive, string dest, Func<ZipArchiveEntry, bool>? only = null, string? singleTo = null)
    {
        using var zip = ZipFile.OpenRead(archive);
        var root = SysPath.GetFullPath(dest).TrimEnd('\\') + "\\";
        var written = 0L;
        foreach (var e in zip.Entries)
        {
            if (only is not null && !only(e)) continue;
            var to = singleTo ?? SysPath.GetFullPath(SysPath.Combine(dest, e.FullName.Replace('/', '\\')));
            if (!to.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new Plain("This archive tries to put files outside its folder, so it wasn't unpacked.");
            // A component Windows would change or refuse: dots and spaces come off the end,
            // so "x.txt." lands on "x.txt", and the bare device names open the device instead.
            if (e.FullName.Split('/', '\\').Any(seg => seg is not "" and not "." and not ".." && (Names.Reserved(seg) || seg.EndsWith('.') || seg.EndsWith(' '))))
                throw new Plain("This archive holds a name Windows can't use (like CON or NUL), so it wasn't unpacked.");
            if (e.FullName.EndsWith('/')) // a directory that holds nothing has no file to write
            {
                Directory.CreateDirectory(to);
                continue;
            }
            Directory.CreateDirectory(SysPath.GetDirectoryName(to)!);
            using var src = e.Open();
            using var dst = SysFile.Create(to);
            var buf = new byte[81920];
            int n;
            while ((n = src.Read(buf)) > 0)
            {
                if ((written += n) > MaxBytes)
                    throw new Plain("This archive wasn't unpacked: it would unpack to more than 8 GB.");
                dst.Write(buf, 0, n);
            }
        }
    }

    /// One entry back out, into a temp folder of its own, so whatever opens it can read it
    /// from disk.
    public static string ExtractOne(string archive, string inner)
    {
        var dir = SysPath.Combine(SysPath.GetTempPath(), "Bridge archives", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        var file = SysPath.Combine(dir, SysPath.GetFileName(inner.Replace('/', '\\')));
        if (SysPath.GetExtension(archive).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            var found = false;
            ExtractZip(archive, dir, e => !found && (found = e.FullName.Equals(inner, StringComparison.OrdinalIgnoreCase)), file);
            if (!found) throw new FileNotFoundException(inner);
            return file;
        }
        CheckLimits(archive, dir, Read(archive).Where(e => e.Name.Equals(inner.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)).ToList());
        RunWatched(dir, Tar, "-xf", archive, "-C", dir, "--", inner);
        var path = SysPath.Combine(dir, inner.Replace('/', '\\'));
        if (SysFile.Exists(path) && path != file) SysFile.Move(path, file, true);
        return file;
    }

    /// Unpacks into a folder of its own beside the archive. Nothing already there is touched,
    /// so an archive that turns out to be full of loose files is at least somewhere separate.
    public static string ExtractAll(string archive)
    {
        var dir = FileOps.Free(SysPath.GetDirectoryName(archive)!, SysPath.GetFileNameWithoutExtension(archive));
        CheckLimits(archive, dir, Read(archive)); // the size every entry was stored at, before a byte runs out
        Directory.CreateDirectory(dir);
        try
        {
            if (SysPath.GetExtension(archive).Equals(".zip", StringComparison.OrdinalIgnoreCase)) ExtractZip(archive, dir);
            else RunWatched(dir, Tar, "-xf", archive, "-C", dir);
        }
        catch
        {
            try { Directory.Delete(dir, true); } catch { }
            throw;
        }
        return dir;
    }

    /// Zips what was chosen, into the folder they came from.
    public static string Compress(IReadOnlyList<string> paths)
    {
        var dir = SysPath.GetDirectoryName(paths[0].TrimEnd('\\'))!;
        var name = (paths.Count == 1 ? SysPath.GetFileNameWithoutExtension(paths[0].TrimEnd('\\')) : SysPath.GetFileName(dir.TrimEnd('\\'))) + ".zip";
        var to = FileOps.Free(dir, string.IsNullOrEmpty(name) || name == ".zip" ? "Archive.zip" : name);
        using var zip = ZipFile.Open(to, ZipArchiveMode.Create);
        foreach (var p in paths)
        {
            if (SysFile.Exists(p)) zip.CreateEntryFromFile(p, SysPath.GetFileName(p));
            else
            {
                var root = SysPath.GetDirectoryName(p.TrimEnd('\\'))!;
                foreach (var f in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(f, SysPath.GetRelativePath(root, f).Replace('\\', '/'));
                if (!Directory.EnumerateFileSystemEntries(p).Any()) zip.CreateEntry(SysPath.GetFileName(p.TrimEnd('\\')) + "/");
            }
        }
        return to;
    }

    static string Run(string exe, params string[] args) => RunWatched(null, exe, args);

    // An archive tar unpacks is written from another process, so that process is watched by
    // how much of the drive it has taken.
    internal static bool TooMuchWritten(long freeBefore, long freeNow) => freeBefore - freeNow > MaxBytes || freeNow < 1L << 30;

    static string RunWatched(string? watch, string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        if (watch is not null)
        {
            var root = SysPath.GetPathRoot(SysPath.GetFullPath(watch))!;
            var before = new DriveInfo(root).AvailableFreeSpace;
            while (!p.WaitForExit(250))
                if (TooMuchWritten(before, new DriveInfo(root).AvailableFreeSpace))
                {
                    try { p.Kill(entireProcessTree: true); } catch { }
                    p.WaitForExit();
                    throw new Plain("This archive wasn't unpacked: it was filling the drive.");
                }
        }
        p.WaitForExit();
        if (p.ExitCode != 0) throw new IOException(e.Result.Trim().Split('\n').FirstOrDefault(l => l.Length > 0) ?? "The archive couldn't be read.");
        return o.Result;
    }
}
