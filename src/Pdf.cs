using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Bridge.Files.Contracts;
using Bridge.Kit.Storage;

namespace Bridge.Files;

/// <summary>
/// PDF handling via the platform's PdfDocument — we don't ship any PDF
/// rendering code. Password-protected documents are opened with the password
/// the caller passes along.
/// </summary>
internal sealed class Pdf {
    /// <summary>
    /// Opened documents are cached, keyed by path plus password, together with the time they were
    /// loaded.
    /// </summary>
    private readonly ConcurrentDictionary<string, (PdfDocument Document, DateTime Modified)>
        _docs = new(StringComparer.OrdinalIgnoreCase);

    private async Task<PdfDocument> Open(string path, string password) {
        // Path and password are one key, so the same file opened with a different password gets
        // its own entry. Paths match case-insensitively.
        string cacheKey = path + "\n" + password;
        DateTime modified = File.GetLastWriteTimeUtc(path);
        // A cached document is reused only if it was loaded after the file's last write. The
        // stored time is the load time, so any later edit forces a reload.
        if (_docs.TryGetValue(cacheKey, out var cached) && cached.Modified >= modified)
            return cached.Document;

        // The loader is handed its own in-memory copy of the file's bytes.
        // A non-empty password is what opens an encrypted PDF.
        var stream = await Memory(path);
        PdfDocument document = string.IsNullOrEmpty(password)
            ? await PdfDocument.LoadFromStreamAsync(stream)
            : await PdfDocument.LoadFromStreamAsync(stream, password);
        // The cache is cleared once it holds more than eight documents, so it never holds more
        // than nine.
        if (_docs.Count > 8) _docs.Clear();   // crude bound; reopenings repopulate it
        _docs[cacheKey] = (document, DateTime.UtcNow);
        return document;
    }

    public async Task<FilesPdf> Info(FilesPdfOpen p) {
        try {
            PdfDocument doc = await Open(p.Path, p.Password);
            // Page aspect is a handful of doubles; doing it here spares the UI
            // building a PdfDocument of its own just to size the reader.
            var ratios = new List<double>();
            var widths = new List<double>();
            for (uint i = 0; i < doc.PageCount; i++) {
                using PdfPage page = doc.GetPage(i);
                // Height over width, with the width floored at 1 so a zero-width page can't divide
                // by zero. A 612×792 page gives about 1.294.
                ratios.Add(page.Size.Height / Math.Max(1, page.Size.Width));
                // Page sizes come in 96-per-inch units, and this converts them to 72-per-inch
                // points. For example, 816 becomes 612.
                widths.Add(page.Size.Width * 72.0 / 96.0);   // page points
            }
            return new FilesPdf {
                Pages = doc.PageCount,
                Ratios = ratios,
                Widths = widths,
                Locked = doc.IsPasswordProtected ? true : null
            };
        } catch (Exception e) {
            // A wrong/missing password reads as "needs a password" — the reader
            // shows the password prompt for it.
            bool needsPassword = e.HResult == unchecked((int)0x8007052B)
                || e.Message.Contains("password", StringComparison.OrdinalIgnoreCase);
            // On failure the page count is zero and the ratio list is empty, while widths stay
            // unset.
            return new FilesPdf {
                Pages = 0,
                Ratios = new List<double>(),
                NeedsPassword = needsPassword ? true : null,
                Error = needsPassword
                    ? (string.IsNullOrEmpty(p.Password) ? "This PDF has a password." : "That password isn't right.")
                    : "This PDF couldn't be opened."
            };
        }
    }

    /// <summary>One page, drawn to a PNG the webview shows as a plain &lt;img&gt;.</summary>
    public async Task<FilesImage> Page(FilesPdfPage a) {
        try {
            PdfDocument doc = await Open(a.Path, a.Password);
            byte[] png = await Png(doc, (int)a.Page, a.Width);
            return new FilesImage { Data = "data:image/png;base64," + Convert.ToBase64String(png) };
        } catch (Exception e) {
            Log.Warn("pdf page: " + e.Message);
            // A failed render yields an empty Data string, and the reason is only logged.
            return new FilesImage { Data = "" };
        }
    }

    /// <summary>Draws a page into PNG bytes.</summary>
    public static async Task<byte[]> Png(PdfDocument doc, int index, double width) {
        using PdfPage page = doc.GetPage((uint)Math.Clamp(index, 0, (int)doc.PageCount - 1));
        // Rendered into an in-memory stream, then copied out as bytes.
        using var stream = new InMemoryRandomAccessStream();
        // The requested width is held to 32–6000 pixels, so 10000 renders at 6000 and 0 renders at
        // 32.
        await page.RenderToStreamAsync(stream, new PdfPageRenderOptions {
            DestinationWidth = (uint)Math.Clamp(width, 32, 6000),
            BitmapEncoderId = BitmapEncoder.PngEncoderId
        });
        var bytes = new byte[stream.Size];
        // Rendering leaves the position at the end, so rewind before reading the bytes back.
        stream.Seek(0);
        using var reader = new DataReader(stream);
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }

    // --- cheap getters for other features' wrappers ------------------------

    /// <summary>Opens a whole document — for features that render or write it
    /// themselves rather than asking for something we build.</summary>
    public static async Task<PdfDocument> Load(string path)
        => await PdfDocument.LoadFromStreamAsync(await Memory(path));

    /// <summary>Copies a file's bytes into an in-memory stream for the WinRT
    /// PDF loader.</summary>
    private static async Task<IRandomAccessStream> Memory(string path) {
        var memory = new InMemoryRandomAccessStream();
        await memory.WriteAsync((await File.ReadAllBytesAsync(path)).AsBuffer());
        // Rewinding lets the loader read from the first byte rather than from the end of what was
        // written.
        memory.Seek(0);
        return memory;
    }
}
