/*
 * Serves a file browser's requests against the Windows file system: it lists places, drives and
 * folders, searches by name, reads details and thumbnails, opens or reveals items, lists the
 * recycle bin and watches folders for changes. Each request builds a fresh contract object;
 * listings, search hits and details all turn entries into FileItem values through Item, which
 * names types through the shell via TypeName. The shell results are cached per instance: type
 * names by extension, thumbnails by path, size and write time. Watch replaces every earlier
 * watcher on each call and sends changed folders in batches after the events have paused for 300
 * ms.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Bridge.Files.Contracts;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;

namespace Bridge.Files;

/// <summary>Where the user's stuff lives and everything done to it.</summary>
internal sealed class FileSystem
{
    /// <summary>
    /// Shell type names keyed by extension, or by "&lt;folder&gt;" for folders, so each shell
    /// lookup happens once per key.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _types = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Thumbnail data URLs keyed by "path|size|write ticks", so an edited file misses the old
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _thumbs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Watchers from the latest Watch call; the next call disposes them before making new ones.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Folders with pending events, written from watcher threads and drained by the settle timer,
    /// always under a lock on this set.
    /// </summary>
    private readonly HashSet<string> _dirty = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The one-shot debounce timer that is pending; each event swaps in a new one.
    /// </summary>
    private System.Threading.Timer? _settle;
    /// <summary>
    /// Caps both search modes and the number of index hits asked for per root.
    /// </summary>
    private const int MaxResults = 300;

    /// <summary>
    /// Each entry pairs a place id and display name with the known-folder id that
    /// SHGetKnownFolderPath resolves.
    /// </summary>
    private static readonly (string Id, string Name, Guid Folder)[] Known =
    {
        ("desktop", "Desktop", new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641")),
        ("documents", "Documents", new("FDD39AD0-238F-46AF-ADB4-6C85480369C7")),
        ("downloads", "Downloads", new("374DE290-123F-4565-9164-39C4925E467B")),
        ("pictures", "Pictures", new("33E28130-4E1E-4676-835A-98395C3BC3BB")),
        ("music", "Music", new("4BD8D571-6D19-48D3-BE97-422220080E43")),
        ("videos", "Videos", new("18989B1D-99B5-455B-841C-AB7C74E4DDFC")),
    };

    // ---- places + drives -------------------------------------------------

    public FilesPlaces Places()
    {
        // Home comes first and is always present, unlike the known folders, which are skipped when
        // they can't be resolved.
        var places = new List<FilePlace> { new() { Id = "home", Name = "Home",
            Path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) } };
        foreach (var (id, name, folder) in Known)
        {
            // A null path means the shell could not resolve the folder, so the place is left out.
            var path = KnownFolder(folder);
            if (path != null) places.Add(new FilePlace { Id = id, Name = name, Path = path });
        }

        var drives = new List<FileDrive>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Only ready fixed, removable and network drives are listed; optical and RAM
                // drives are skipped.
                if (!d.IsReady || d.DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.Network)) continue;
                // For a root such as "C:\" the letter is "C:", so an unlabeled fixed drive shows
                // as "Local Disk (C:)".
                var letter = d.Name.TrimEnd('\\');
                var name = string.IsNullOrWhiteSpace(d.VolumeLabel)
                    ? d.DriveType == DriveType.Removable ? "USB drive" : "Local Disk" : d.VolumeLabel;
                drives.Add(new FileDrive { Name = $"{name} ({letter})", Path = d.Name,
                    Free = d.AvailableFreeSpace, Total = d.TotalSize });
            }
            catch { /* an unready drive throws just by being asked */ }
        }

        // The native call reads cbSize to know the struct's size, so it must be set before the
        // call.
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        // A non-zero result is a failed query, and the count then falls back to 0.
        var recycle = SHQueryRecycleBinW(null!, ref info) == 0 ? info.i64NumItems : 0;
        return new FilesPlaces { Places = places, Drives = drives, RecycleCount = recycle };
    }

    /// <summary>
    /// The sets compare without case, so ".JPG" gives "picture"; any extension outside the three
    /// sets other than ".pdf" gives "other".
    /// </summary>
    public static string Kind(string ext) =>
        Pictures.Contains(ext) ? "picture" : Videos.Contains(ext) ? "video" :
        Audio.Contains(ext) ? "audio" : ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? "pdf" : "other";

    // ---- listing ---------------------------------------------------------

    /// <summary>A folder's entries, or the entries inside an archive (read-only).</summary>
    public Task<FilesListing> List(FilesListAsk a) => Task.Run(() =>
    {
        var listing = new FilesListing { Path = a.Path, Items = new List<FileItem>() };
        try
        {
            // Only a path that isn't a real folder is offered to Archives.Split, and a pair from
            // it switches to listing inside the archive.
            if (!Directory.Exists(a.Path) && Archives.Split(a.Path) is { } split)
            {
                listing.Items = Archives.List(split.Item1, split.Item2, TypeName, Kind);
                listing.ReadOnly = true;
                return listing;
            }

            var dir = new DirectoryInfo(a.Path);
            if (!dir.Exists) { listing.Error = "This folder isn't there anymore."; return listing; }
            // Hidden and system entries show only when Hidden is true; false or null skips both.
            var options = new EnumerationOptions { IgnoreInaccessible = true,
                AttributesToSkip = a.Hidden == true ? 0 : FileAttributes.Hidden | FileAttributes.System };
            // IgnoreInaccessible skips entries that can't be read instead of failing the whole
            // listing.
            foreach (var e in dir.EnumerateFileSystemInfos("*", options)) listing.Items.Add(Item(e));
        }
        catch (UnauthorizedAccessException)
        {
            // This catch comes before the general one, so a denied folder gets its own message.
            listing.Error = "Bridge can't open this folder (no access).";
        }
        catch (Exception e)
        {
            listing.Error = Errors.Plain(e, "files: list");
        }
        return listing;
    });

    // ---- search (Windows Search index) -----------------------------------

    /// <summary>Name search: below the folder by walking it, or everywhere
    /// through the Windows Search index.</summary>
    public async Task<FilesSearchResult> Search(FilesSearchAsk a)
    {
        var result = new FilesSearchResult { Items = new() };
        var q = a.Query.Trim();
        // An empty or all-space query returns no items without touching the disk.
        if (q.Length == 0) return result;

        // Anything but Everywhere == true walks the subtree below a.Path directly, with no index.
        if (a.Everywhere != true)
        {
            await Task.Run(() =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true,
                    AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };
                foreach (var e in new DirectoryInfo(a.Path).EnumerateFileSystemInfos("*", options))
                {
                    if (e.Name.Contains(q, StringComparison.OrdinalIgnoreCase)) result.Items.Add(Item(e));
                    // The check follows the add, so the walk stops at 300 hits or after 4 seconds,
                    // and More tells the caller the list was cut short.
                    if (result.Items.Count >= MaxResults || sw.ElapsedMilliseconds > 4000) { result.More = true; break; }
                }
            });
            return result;
        }

        // A drive that throws when queried is treated as not ready and dropped.
        var roots = System.IO.DriveInfo.GetDrives()
            .Where(d => { try { return d.IsReady && d.DriveType == DriveType.Fixed; } catch { return false; } })
            .Select(d => d.RootDirectory.FullName).ToList();
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The profile is searched first only when it lies on no fixed root; for example
        // "C:\Users\x" under root "C:\" is already covered.
        if (!roots.Any(r => profile.StartsWith(r, StringComparison.OrdinalIgnoreCase))) roots.Insert(0, profile);
        // Roots can overlap, such as a profile inserted ahead of its drive, so paths are
        // deduplicated across all roots.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in roots)
        {
            try
            {
                var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(root);
                // OnlyUseIndexer keeps the query to indexed items instead of crawling; quotes are
                // stripped from the query so it can't close the quoted filter value early.
                var query = new Windows.Storage.Search.QueryOptions
                {
                    FolderDepth = Windows.Storage.Search.FolderDepth.Deep,
                    IndexerOption = Windows.Storage.Search.IndexerOption.OnlyUseIndexer,
                    UserSearchFilter = $"System.ItemNameDisplay:~\"{q.Replace("\"", "")}\"",
                };
                // Each root is asked for up to MaxResults hits, and the total cap is enforced
                // while adding.
                var hits = await folder.CreateItemQueryWithOptions(query).GetItemsAsync(0, (uint)MaxResults);
                foreach (var h in hits)
                {
                    // Hits with no file-system path are skipped, as are paths already added from
                    // another root.
                    if (string.IsNullOrEmpty(h.Path) || !seen.Add(h.Path)) continue;
                    var e = h.IsOfType(Windows.Storage.StorageItemTypes.Folder)
                        ? (FileSystemInfo)new DirectoryInfo(h.Path) : new FileInfo(h.Path);
                    // The index can list items already deleted, so each hit is checked on disk.
                    if (!e.Exists) continue;
                    result.Items.Add(Item(e));
                    if (result.Items.Count >= MaxResults) { result.More = true; return result; }
                }
            }
            catch (Exception e) { Log.Warn($"files: search {root}: {e.Message}"); }
        }
        return result;
    }

    // ---- details ---------------------------------------------------------

    public async Task<FileDetails> Info(FilePath p)
    {
        var info = new FileDetails();
        if (Directory.Exists(p.Path))
        {
            await Task.Run(() =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                long bytes = 0, files = 0;
                // Items counts only the folder's direct entries; the size walk below is recursive.
                info.Items = new DirectoryInfo(p.Path).EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true }).Count();
                foreach (var f in new DirectoryInfo(p.Path).EnumerateFiles("*", new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true }))
                {
                    bytes += f.Length;
                    // Past 50,000 files or 2 seconds the walk returns before Size is assigned, so
                    // Size keeps its default.
                    if (++files > 50000 || sw.ElapsedMilliseconds > 2000) return;
                }
                info.Size = bytes;
            });
            return info;
        }

        var ext = Path.GetExtension(p.Path);
        // Only picture, video and audio extensions get media properties; other files return empty
        // details.
        if (Pictures.Contains(ext) || Videos.Contains(ext) || Audio.Contains(ext))
        {
            try
            {
                var f = await Windows.Storage.StorageFile.GetFileFromPathAsync(p.Path);
                if (Pictures.Contains(ext))
                {
                    var img = await f.Properties.GetImagePropertiesAsync();
                    // Width and height are copied only when the width is positive, so unknown
                    // dimensions stay at their defaults.
                    if (img.Width > 0) { info.Width = img.Width; info.Height = img.Height; }
                }
                else if (Videos.Contains(ext))
                {
                    var v = await f.Properties.GetVideoPropertiesAsync();
                    if (v.Width > 0) { info.Width = v.Width; info.Height = v.Height; }
                    info.Duration = v.Duration.TotalSeconds;
                }
                else
                {
                    var m = await f.Properties.GetMusicPropertiesAsync();
                    info.Duration = m.Duration.TotalSeconds;
                }
            }
            catch (Exception e) { Log.Warn($"files: details of {Path.GetFileName(p.Path)}: {e.Message}"); }
        }
        return info;
    }

    /// <summary>Opens a file with whatever the desktop says owns it, or opens an
    /// archive entry from a temp copy of it.</summary>
    public Ack Open(FilePath p)
    {
        try
        {
            // A path that isn't a file on disk but splits into an archive pair opens from the copy
            // ExtractOne returns.
            var path = !File.Exists(p.Path) && Archives.Split(p.Path) is { } split
                ? Archives.ExtractOne(split.Item1, split.Item2) : p.Path;
            // UseShellExecute makes the shell open the path with its associated program instead of
            // running it as an executable.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return new Ack { Ok = true };
        }
        catch (Exception e)
        {
            Log.Warn($"files: open {Path.GetFileName(p.Path)}: {e.Message}");
            return new Ack { Ok = false };
        }
    }

    /// <summary>File Explorer with the item highlighted.</summary>
    public Ack Reveal(FilePath p)
    {
        try
        {
            // The path is quoted so Explorer reads one whole argument when it holds spaces.
            Process.Start("explorer.exe", $"/select,\"{p.Path}\"");
            return new Ack { Ok = true };
        }
        catch (Exception e)
        {
            Log.Warn($"files: show in Explorer: {e.Message}");
            return new Ack { Ok = false };
        }
    }

    /// <summary>Reports which watched folders changed, settled after a burst of
    /// changes.</summary>
    public void Watch(IReadOnlyList<string> paths, Action<string> changed)
    {
        // Each call starts over, so the list given is the full set to watch.
        foreach (var w in _watchers) w.Dispose();
        _watchers.Clear();
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // Missing folders are skipped quietly; other failures are logged and the next path
                // is tried.
                if (!Directory.Exists(path)) continue;
                var w = new FileSystemWatcher(path)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                        | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                // Local function capturing this watcher's path, so any event marks exactly that
                // folder.
                void Bump(object _, FileSystemEventArgs __)
                {
                    lock (_dirty) _dirty.Add(path);
                    // Disposing and recreating restarts the 300 ms wait; a steady stream of events
                    // keeps pushing the report back until it goes quiet.
                    // The swap is atomic, so a timer replaced from another thread is still disposed.
                    Interlocked.Exchange(ref _settle, new System.Threading.Timer(_ =>
                    {
                        string[] folders;
                        lock (_dirty) { folders = _dirty.ToArray(); _dirty.Clear(); }
                        // The callback runs on a thread-pool thread after the lock is released,
                        // once for each distinct folder drained.
                        foreach (var f in folders) changed(f);
                    }, null, 300, Timeout.Infinite))?.Dispose();
                }
                // Every event kind only marks the folder dirty.
                w.Created += Bump; w.Deleted += Bump; w.Renamed += Bump; w.Changed += Bump;
                // Events start only after the handlers are attached, so none are missed.
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
            catch (Exception e) { Log.Warn($"files: watch {path}: {e.Message}"); }
        }
    }

    public FilesRecycle Recycled()
    {
        var list = RecycleBin.List();
        return new FilesRecycle
        {
            Size = list.Sum(e => e.Size),
            Items = list.Select(e =>
            {
                // Item is the entry's path inside the bin; whether it is a folder is read there,
                // while the name and extension come from Original.
                var isFolder = Directory.Exists(e.Item);
                // Folders get an empty extension, matching how Item treats live folders.
                var ext = isFolder ? "" : Path.GetExtension(e.Original);
                return new RecycledItem
                {
                    Id = e.Item, Name = Path.GetFileName(e.Original), Original = e.Original,
                    Folder = isFolder, Size = e.Size, Deleted = new DateTimeOffset(e.Deleted).ToUnixTimeMilliseconds(),
                    // The same naming a live item gets.
                    Type = TypeName(ext, isFolder), Kind = isFolder ? "folder" : Kind(ext),
                };
            }).ToList(),
        };
    }

    // ---- helpers ---------------------------------------------------------

    private FileItem Item(FileSystemInfo e)
    {
        var isFolder = e is DirectoryInfo;
        // Folders get an empty extension so TypeName uses the shared folder key.
        var ext = isFolder ? "" : e.Extension;
        // Size stays null for folders and Hidden is true or null, so those fields can drop out of
        // the payload; Modified is Unix milliseconds from the UTC write time.
        return new FileItem
        {
            Name = e.Name, Path = e.FullName, Folder = isFolder,
            Kind = isFolder ? "folder" : Kind(ext),
            Type = TypeName(ext, isFolder),
            Size = isFolder ? null : ((FileInfo)e).Length,
            Modified = new DateTimeOffset(e.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
            Hidden = e.Attributes.HasFlag(FileAttributes.Hidden) ? true : null,
        };
    }

    /// <summary>The Explorer-true type name - "Microsoft Word Document", not the
    /// extension - read once per extension from the shell and cached.</summary>
    private string TypeName(string ext, bool folder)
    {
        // All folders share one cache entry, and extensions differing only in case share one too.
        var key = folder ? "<folder>" : ext;
        return _types.GetOrAdd(key, _ =>
        {
            var info = new SHFILEINFOW();
            var flags = SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES;
            // With SHGFI_USEFILEATTRIBUTES the shell answers from the name and attributes alone,
            // so the made-up name "x" plus the extension needs no real file.
            var ok = SHGetFileInfoW(folder ? "folder" : "x" + ext, folder ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL,
                ref info, (uint)Marshal.SizeOf<SHFILEINFOW>(), flags) != 0;
            // A failed or blank answer falls back to a plain name, for example ".xyz" gives "XYZ
            // file".
            return ok && !string.IsNullOrWhiteSpace(info.szTypeName) ? info.szTypeName :
                   folder ? "File folder" : ext.TrimStart('.').ToUpperInvariant() + " file";
        });
    }

    /// <summary>
    /// These three sets drive Kind, Info's media branch and nothing else; all ignore case.
    /// </summary>
    private static readonly HashSet<string> Pictures = new(StringComparer.OrdinalIgnoreCase){
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".heif", ".tif", ".tiff", ".avif", ".jxl" };
    private static readonly HashSet<string> Videos = new(StringComparer.OrdinalIgnoreCase){
        ".mp4", ".mkv", ".mov", ".avi", ".wmv", ".webm", ".m4v", ".mpg", ".mpeg" };
    private static readonly HashSet<string> Audio = new(StringComparer.OrdinalIgnoreCase){
        ".mp3", ".flac", ".wav", ".m4a", ".aac", ".ogg", ".opus", ".wma" };

    public async Task<FilesThumbs> Thumbs(FilesThumbsAsk a)
    {
        // The size is held to 32 through 512, for example a request for 1000 gives 512.
        var size = (uint)Math.Clamp(a.Size, 32, 512);
        var result = new FilesThumbs { Thumbs = new List<FileThumb>() };
        // At most four thumbnails are made at once; the semaphore lives until every task has
        // finished.
        using var gate = new SemaphoreSlim(4);
        await Task.WhenAll(a.Paths.Select(async path =>
        {
            await gate.WaitAsync();
            try
            {
                var data = await Thumb(path, size);
                // Tasks finish in any order, so Thumbs follows no request order, and files with no
                // thumbnail are left out.
                if (data != null) lock (result) result.Thumbs.Add(new FileThumb { Path = path, Data = data });
            }
            finally { gate.Release(); }
        }));
        return result;
    }

    private async Task<string?> Thumb(string path, uint size)
    {
        // The write time is part of the key, so a file edited since it was cached builds a new
        // thumbnail.
        var key = $"{path}|{size}|{File.GetLastWriteTimeUtc(path).Ticks}";
        if (_thumbs.TryGetValue(key, out var cached)) return cached;
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            Windows.Storage.FileProperties.StorageItemThumbnail? thumb = null;
            try
            {
                thumb = await file.GetThumbnailAsync(Windows.Storage.FileProperties.ThumbnailMode.SingleItem, size,
                    Windows.Storage.FileProperties.ThumbnailOptions.ResizeThumbnail);
                // Only a real image thumbnail is kept; a null result or an icon-type result
                // returns null and isn't cached.
                if (thumb == null || thumb.Type != Windows.Storage.FileProperties.ThumbnailType.Image) return null;
                var data = await ToJpeg(thumb);
                // Only successes are cached, so a failure is retried on the next request.
                if (data != null) _thumbs[key] = data;
                return data;
            }
            finally { thumb?.Dispose(); }
        }
        catch { return null; }
    }

    private static async Task<string?> ToJpeg(Windows.Storage.Streams.IRandomAccessStream stream)
    {
        // Whatever format the thumbnail stream holds is decoded to BGRA and re-encoded as JPEG at
        // quality 0.85, with alpha ignored.
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        using Windows.Graphics.Imaging.SoftwareBitmap bmp = await decoder.GetSoftwareBitmapAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore);
        using var mem = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var props = new Windows.Graphics.Imaging.BitmapPropertySet
            { ["ImageQuality"] = new(0.85, Windows.Foundation.PropertyType.Single) };
        var enc = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, mem, props);
        enc.SetSoftwareBitmap(bmp); await enc.FlushAsync();
        // The stream is rewound to its start before reading, since the encoder leaves it at the
        // end.
        var bytes = new byte[mem.Size]; mem.Seek(0);
        using var reader = new Windows.Storage.Streams.DataReader(mem);
        await reader.LoadAsync((uint)mem.Size); reader.ReadBytes(bytes);
        // Returned as a data URL so the result can be used as an image source as is.
        return "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
    }

    private static string? KnownFolder(Guid id)
    {
        // A non-zero result means the folder could not be resolved.
        if (SHGetKnownFolderPath(ref id, 0, 0, out var p) != 0) return null;
        try { return Marshal.PtrToStringUni(p); }
        finally { Marshal.FreeCoTaskMem(p); }
    }

    /// <summary>
    /// Native shell entry points; the flags and structs below follow their native layouts.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid rfid, uint flags, nint token, out nint path);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string root, ref SHQUERYRBINFO info);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfoW(string path, uint attributes, ref SHFILEINFOW info, uint size, uint flags);
    /// <summary>
    /// SHGFI_USEFILEATTRIBUTES and FILE_ATTRIBUTE_DIRECTORY are both 0x10, but they fill different
    /// parameters.
    /// </summary>
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10, SHGFI_TYPENAME = 0x400,
        FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;
    /// <summary>
    /// The fixed lengths 260 and 80 set the native buffer sizes, and the struct size passed to the
    /// call depends on them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFOW
    {
        public nint hIcon; public int iIcon; public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }
    /// <summary>
    /// cbSize must hold this struct's size before the query; the item count is read back from
    /// i64NumItems.
    /// </summary>
    private struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }
}
