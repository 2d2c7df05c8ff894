using System.Text;
using Bridge.Files.Contracts;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;

namespace Bridge.Files;

/// <summary>
/// Reading and saving one small text file straight from disk. The editor reads it here and sends
/// the edited text back. A file that isn't text (a photo, an exe, a big log…) is turned away with
/// a short reason instead of dumped on screen.
/// </summary>
internal static class TextFiles
{
    /// <summary>Files bigger than this aren't opened (an accident of a 2 GB log would just lock the app up).</summary>
    private const long MaxBytes = 5 * 1024 * 1024;

    /// <summary>Reads the whole file as text (UTF-8), or says why it can't show one.</summary>
    public static async Task<FilesText> Read(FilePath p)
    {
        try
        {
            var info = new FileInfo(p.Path);
            if (!info.Exists) return new FilesText { Error = "This file isn't there anymore." };
            if (info.Length > MaxBytes)
                return new FilesText { Error = "This file is too big to show here (over 5 MB). Open it with another app." };
            var bytes = await File.ReadAllBytesAsync(p.Path);
            // A NUL byte in the first 8 KB means it's not text (unless it's UTF-16 with its byte-order mark).
            var head = bytes.AsSpan(0, Math.Min(bytes.Length, 8192));
            // A file opening with a UTF-16 byte-order mark is let through even with NULs in it,
            // since UTF-16 text is full of zero bytes.
            var looksBinary = !(bytes.Length >= 2
                                && (bytes[0] == 0xFF && bytes[1] == 0xFE || bytes[0] == 0xFE && bytes[1] == 0xFF))
                              && head.IndexOf((byte)0) >= 0;
            if (looksBinary)
                return new FilesText { Error = "This file isn't text. Open it with another app." };
            // The byte-order mark, if there is one, decides the decoding; otherwise the text is
            // read as UTF-8 with no BOM.
            using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
            return new FilesText { Text = await reader.ReadToEndAsync() };
        }
        catch (UnauthorizedAccessException) { return new FilesText { Error = "Bridge can't open this file (no access)." }; }
        catch (Exception e) { return new FilesText { Error = "This file couldn't be read. " + Errors.Plain(e, "text: read") }; }
    }

    /// <summary>Writes the editor's text back to the file (or next to it, as a copy).</summary>
    public static async Task<FilesOpResult> Write(FilesTextSave s)
    {
        try
        {
            var target = s.Path;
            // Copy is nullable; only an explicit true makes a copy.
            if (s.Copy == true) // saving as a copy: never overwrite the original
            {
                var dir = Path.GetDirectoryName(s.Path)!;
                var name = Path.GetFileNameWithoutExtension(s.Path);
                var ext = Path.GetExtension(s.Path);
                // Numbering starts at 2: "notes.txt" becomes "notes (2).txt", then "notes
                // (3).txt", until a free name turns up.
                for (var i = 2; File.Exists(target); i++) target = Path.Combine(dir, $"{name} ({i}){ext}");
            }
            // The encoding comes from the original file even when writing a copy, so the copy
            // keeps the same byte-order mark.
            await File.WriteAllTextAsync(target, s.Text, EncodingOf(s.Path));
            return new FilesOpResult { Ok = true, Label = s.Copy == true ? "Saved " + Path.GetFileName(target) : "Saved", Created = new() { target } };
        }
        catch (UnauthorizedAccessException) { return new FilesOpResult { Error = "Bridge can't save here (no access). Try Save copy in another folder." }; }
        catch (Exception e) { return new FilesOpResult { Error = "Couldn't save it. " + Errors.Plain(e, "text: save") }; }
    }

    /// <summary>
    /// The encoding the file already has: UTF-8 (with its BOM), UTF-16 LE/BE, or plain UTF-8.
    /// Editing a notepad-saved file shouldn't silently turn it into UTF-8.
    /// </summary>
    private static Encoding EncodingOf(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var b = new byte[3];
            var n = fs.Read(b, 0, 3);
            // The longer UTF-8 mark is checked first; 0xFF 0xFE is then read as UTF-16 LE.
            if (n >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return new UTF8Encoding(true);
            if (n >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode;
            if (n >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode;
        }
        catch { /* can't peek — plain UTF-8, which is what most editors write */ }
        // A file with no byte-order mark, an empty file, or one that can't be opened is written as
        // UTF-8 with no BOM.
        return new UTF8Encoding(false);
    }
}
