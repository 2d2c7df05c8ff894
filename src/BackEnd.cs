/*
 * Routes named requests from the shell to file, operation and PDF helpers, reading each argument
 * object from JSON and answering every result as a Task of object. Call is the one dispatcher.
 * CallFromPhone admits three read-only names, under permission, and hands them to Call. The
 * launcher search path, Found and SearchOpen, reuses the same Search and Open. The three helper
 * instances live as long as this object, so any state they keep carries over between calls. Watch
 * reports changes later through Notify as files.changed events, and user-facing failures are
 * thrown as Plain with a readable message.
 */
#pragma warning disable CS0067
#pragma warning disable CA1416

using System.Text.Json;
using Bridge.Files.Contracts;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

namespace Bridge.Files;

/// <summary>
/// Files's behavior in the shell process. It reads and moves files, and opens them with their own
/// programs.
/// </summary>
internal sealed class BackEnd : IMobileBackEnd
{
    /// <summary>
    /// One instance of each helper per back end, so successive calls share whatever these objects
    /// keep between them.
    /// </summary>
    private readonly FileSystem _files = new FileSystem();
    private readonly FileOps _ops = new FileOps();
    private readonly Pdf _pdf = new Pdf();

    /// <summary>
    /// Raised with files.changed and a FilePath payload for each change a watched path reports; the
    /// null-conditional invoke covers the case where nothing is subscribed.
    /// </summary>
    public event Action<string, object?>? Notify;

    /// <summary>
    /// Gets an argument object as itself, or refuses plainly when there is none or it can't be read.
    /// </summary>
    private static T Read<T>(JsonElement? param) where T : class =>
        param is { ValueKind: JsonValueKind.Object } e
            ? JsonSerializer.Deserialize<T>(e, Rpc.Json) ?? throw new Plain("That couldn't be read. Try again.")
            : throw new Plain("That couldn't be read. Try again.");

    /// <summary>
    /// Awaits the work and hands back its result as an object.
    /// </summary>
    private static async Task<object?> Do<T>(Task<T> work) => await work;

    /// <summary>
    /// Arguments are parsed before any task is built, so a missing or unreadable argument throws
    /// Plain straight out of Call rather than coming back as a faulted task.
    /// </summary>
    public Task<object?> Call(string method, JsonElement? param)
    {
        switch (method)
        {
            case Methods.FilesPlaces:
                // Places and Recycled are synchronous, so Task.Run moves them off the calling
                // thread; the cast makes Task.Run produce Task of object.
                return Task.Run(() => (object?)_files.Places());

            case Methods.FilesList:
                return Do(_files.List(Read<FilesListAsk>(param)));

            case Methods.FilesThumbs:
                return Do(_files.Thumbs(Read<FilesThumbsAsk>(param)));

            case Methods.FilesInfo:
                return Do(_files.Info(Read<FilePath>(param)));

            case Methods.FilesSearch:
                return Do(_files.Search(Read<FilesSearchAsk>(param)));

            case Methods.FilesOpen:
                // Open and Reveal return synchronously, so their results are wrapped in an already
                // completed task.
                return Task.FromResult<object?>(_files.Open(Read<FilePath>(param)));

            case Methods.FilesReveal:
                return Task.FromResult<object?>(_files.Reveal(Read<FilePath>(param)));

            case Methods.FilesOpenWith:
                // No result from OpenWith is used; an Ack with Ok true is answered once it
                // returns, and anything it throws leaves Call.
                FileOps.OpenWith(Read<FilePath>(param).Path);
                return Task.FromResult<object?>(new Ack { Ok = true });

            case Methods.FilesWatch:
                // The call answers null at once; each later change re-wraps the path in a FilePath
                // and is pushed out through Notify.
                _files.Watch(Read<FilesPaths>(param).Paths, path => Notify?.Invoke(Methods.FilesChanged, new FilePath { Path = path }));
                return Task.FromResult<object?>(null);

            case Methods.FilesOp:
                {
                    var op = Read<FilesOp>(param);
                    // A generic op named wallpaper is refused, so that operation is reached only
                    // through files.setWallpaper.
                    if (op.Op == "wallpaper")
                        throw new Plain("That is done with Set as wallpaper.");
                    return Do(_ops.Run(op));
                }

            case Methods.FilesSetWallpaper:
                // The op is built here from the paths alone, so the caller supplies nothing else
                // for the wallpaper run.
                return Do(_ops.Run(new FilesOp { Op = "wallpaper", Paths = Read<FilesPaths>(param).Paths }));

            case Methods.FilesUndo:
                return Do(_ops.Undo());

            case Methods.FilesRecycleList:
                return Task.Run(() => (object?)_files.Recycled());

            case Methods.FilesRecycleRestore:
                return Do(_ops.Restore(Read<FilesPaths>(param).Paths));

            case Methods.FilesRecycleDelete:
                return Do(_ops.Purge(Read<FilesPaths>(param).Paths));

            case Methods.FilesRecycleEmpty:
                return Do(_ops.Empty());

            case Methods.FilesPdf:
                return Do(_pdf.Info(Read<FilesPdfOpen>(param)));

            case Methods.FilesPdfPage:
                return Do(_pdf.Page(Read<FilesPdfPage>(param)));

            case Methods.FilesPdfFields:
                return Do(PdfEdit.Fields(Read<FilesPdfOpen>(param)));

            case Methods.FilesPdfSave:
                return Do(PdfEdit.Save(Read<FilesPdfSave>(param)));

            case Methods.FilesPdfExport:
                return Do(PdfEdit.Export(Read<FilesPdfExport>(param)));

            case Methods.FilesPdfCombine:
                return Do(PdfEdit.Combine(Read<FilesPaths>(param)));

            case Methods.FilesNewPdf:
                return Do(PdfEdit.New(Read<FilePath>(param)));

            case Methods.FilesReadText:
                return Do(TextFiles.Read(Read<FilePath>(param)));

            case Methods.FilesWriteText:
                return Do(TextFiles.Write(Read<FilesTextSave>(param)));

            case Methods.FilesSaveImage:
                return Do(FileOps.SaveImage(Read<FilesSaveImage>(param)));

            case Methods.FilesImage:
                return Do(Image(Read<FilePath>(param).Path));

            case Methods.SearchQuery:
                {
                    // A missing or non-object param, or a missing or non-string query, all fall
                    // back to "", which Found answers with an empty list.
                    var query = param is { ValueKind: JsonValueKind.Object } q
                        && q.TryGetProperty("query", out var raw)
                        && raw.ValueKind == JsonValueKind.String
                            ? raw.GetString()!
                            : "";
                    return Do(Found(query));
                }

            case Methods.SearchOpen:
                {
                    // Asked by path, so it is confirmed to still exist before it is opened.
                    var path = param is { ValueKind: JsonValueKind.Object } q
                        && q.TryGetProperty("id", out var raw)
                        && raw.ValueKind == JsonValueKind.String
                            ? raw.GetString()!
                            : "";
                    // The id must be an absolute path that still exists as a file or folder; a
                    // relative one such as docs\a.txt is refused even if it resolves.
                    if (!Path.IsPathFullyQualified(path) || (!File.Exists(path) && !Directory.Exists(path)))
                        throw new Plain("That file isn't there anymore.");
                    return Task.FromResult<object?>(_files.Open(new FilePath { Path = path }));
                }

            default:
                throw new Plain("That isn't something Files does.");
        }
    }

    /// <summary>
    /// Reads the phone's calls. Only listing places and folders and searching are offered to it,
    /// and only with permission to read files; the rest is done on the PC.
    /// </summary>
    public Task<object?> CallFromPhone(string method, JsonElement? param, IReadOnlyList<string> permissions)
    {
        switch (method)
        {
            case Methods.FilesPlaces:
            case Methods.FilesList:
            case Methods.FilesSearch:
                // Each of the three names needs the files-read permission, checked by exact match
                // in the list.
                if (!permissions.Contains(Permissions.FilesRead))
                    throw new Plain("This phone can't look at your files.");
                return Call(method, param);

            default:
                throw new Plain("That is done in Files on your PC.");
        }
    }

    /// <summary>
    /// What the launcher's search shows for Files: the first five matches of what was typed, each
    /// identified by its path so Open finds it.
    /// </summary>
    private async Task<object?> Found(string query)
    {
        // Blank or whitespace-only text, such as three spaces, returns no items without searching.
        if (query.Trim().Length == 0)
            return new { items = Array.Empty<object>() };

        // Each match's path becomes its id, which SearchOpen later checks and opens.
        var found = await _files.Search(new FilesSearchAsk { Query = query, Path = "", Everywhere = true });
        return new
        {
            items = (found.Items ?? []).Take(5).Select(f => new
            {
                id = f.Path,
                name = f.Name,
                detail = Path.GetDirectoryName(f.Path) ?? "",
                kind = f.Folder ? "folder" : "file"
            })
        };
    }

    /// <summary>
    /// A photo as a base64 data URL, for the viewer. One that can't be read comes back empty.
    /// </summary>
    private static async Task<FilesImage?> Image(string path)
    {
        // Lowercasing lets Photo.PNG map to image/png; an unknown extension or none at all gets
        // application/octet-stream.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var kind = ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".avif" => "image/avif",
            _ => "application/octet-stream"
        };
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            // The whole file is read into memory and base64-encoded, so the string is about four
            // thirds the file size; three bytes become four characters.
            return new() { Data = $"data:{kind};base64,{Convert.ToBase64String(bytes)}" };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become an empty Data; other exceptions propagate to the
            // caller.
            return new() { Data = "" };
        }
    }
}
