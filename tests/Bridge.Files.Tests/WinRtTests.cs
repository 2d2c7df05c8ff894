/*
 * Exercises the jobs that rest on the Windows WinRT APIs: thumbnails, media details, the search
 * index, and drawing PDF pages. Each test makes its input on the spot, pictures with SkiaSharp, a
 * WAV file by hand and PDFs with PdfSharp. Pictures returned as data URLs are decoded back with
 * Decoded, so sizes and pixel colours can be checked.
 */
using System.Text.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

namespace Bridge.Files.Tests;

/// <summary>The jobs that go through the Windows (WinRT) APIs: thumbnails, media details, the
/// search index and PDF pages.</summary>
public class WinRtTests
{
    readonly BackEnd b = new();

    /// <summary>
    /// The bitmap is filled with one colour, so any pixel of the result can stand for the whole
    /// picture.
    /// </summary>
    static string Picture(string dir, string name, SKEncodedImageFormat format, int w, int h)
    {
        using var bmp = new SKBitmap(w, h);
        bmp.Erase(SKColors.SkyBlue);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, bmp.Encode(format, 90).ToArray());
        return path;
    }

    static SKBitmap Decoded(JsonElement dataUrl, string prefix)
    {
        var s = dataUrl.GetString()!;
        Assert.StartsWith(prefix, s);
        // The prefix is checked first, and what follows it is decoded as base64 picture bytes.
        return SKBitmap.Decode(Convert.FromBase64String(s[prefix.Length..]));
    }

    /// <summary>A PDF of pages of the given sizes in points, each with a red square in its middle.</summary>
    static string Pdf(string dir, string name, string? password, params (double W, double H)[] sizes)
    {
        using var doc = new PdfDocument();
        foreach (var (w, h) in sizes)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(w);
            page.Height = XUnit.FromPoint(h);
            using var g = XGraphics.FromPdfPage(page);
            // The red square covers the middle half of the page, from a quarter to three quarters
            // on each axis.
            g.DrawRectangle(XBrushes.Red, w / 4, h / 4, w / 2, h / 2);
        }
        // With a user password set, the PDF can't be opened without it.
        if (password != null) doc.SecuritySettings.UserPassword = password;
        var path = Path.Combine(dir, name);
        doc.Save(path);
        return path;
    }

    [Fact]
    public async Task PicturesGetJpegThumbnailsAndOtherFilesNone()
    {
        var d = Host.NewDir();
        var png = Picture(d, "wide.png", SKEncodedImageFormat.Png, 200, 100);
        var jpg = Picture(d, "tall.jpg", SKEncodedImageFormat.Jpeg, 50, 150);
        var txt = Path.Combine(d, "notes.txt");
        File.WriteAllText(txt, "hello");
        var thumbs = (await b.Call("files.thumbs", new { paths = new[] { png, jpg, txt }, size = 64 })).GetProperty("thumbs")
            .EnumerateArray().ToDictionary(t => t.GetProperty("path").GetString()!, t => t.GetProperty("data"));
        // notes.txt gets no thumbnail, so only the two pictures are keyed. Sorting puts tall.jpg
        // before wide.png.
        Assert.Equal([jpg, png], thumbs.Keys.Order());
        using var wide = Decoded(thumbs[png], "data:image/jpeg;base64,");
        // The longer side is scaled to the asked size while the proportions are kept: 200 x 100
        // becomes 64 x 32. Both results are JPEG, whatever the source format.
        Assert.Equal((64, 32), (wide.Width, wide.Height));
        using var tall = Decoded(thumbs[jpg], "data:image/jpeg;base64,");
        Assert.Equal(64, tall.Height);
    }

    [Fact]
    public async Task InfoGivesAPicturesSizeAndASoundsLength()
    {
        var d = Host.NewDir();
        var info = await b.Call("files.info", new { path = Picture(d, "p.png", SKEncodedImageFormat.Png, 30, 20) });
        Assert.Equal((30, 20), (info.GetProperty("width").GetInt32(), info.GetProperty("height").GetInt32()));

        // 1.5 s of 8 kHz mono 16-bit PCM.
        const int rate = 8000, bytes = rate * 2 * 3 / 2;
        var wav = new MemoryStream();
        using (var w = new BinaryWriter(wav))
        {
            // A standard 44-byte PCM header. The RIFF size is 36 plus the data length. The fmt
            // chunk is 16 bytes: PCM format 1, one channel, the sample rate, a byte rate of rate ×
            // 2, a block align of 2, and 16 bits.
            w.Write("RIFF"u8); w.Write(36 + bytes); w.Write("WAVEfmt "u8); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(bytes); w.Write(new byte[bytes]);
        }
        var path = Path.Combine(d, "beep.wav");
        File.WriteAllBytes(path, wav.ToArray());
        info = await b.Call("files.info", new { path });
        Assert.Equal(1.5, info.GetProperty("duration").GetDouble(), 2);
    }

    [Fact]
    public async Task SearchEverywhereFindsAFileInTheProfileByPartOfItsName()
    {
        var f = Path.Combine(Host.NewDir(), "Quarterly-Zebra-Report.txt");
        File.WriteAllText(f, "x");
        // An empty path with everywhere set searches through the index. "zebra-rep" is expected to
        // match part of the name regardless of case.
        var found = await b.Call("files.search", new { query = "zebra-rep", path = "", everywhere = true });
        Assert.Equal([f], found.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("path").GetString()));
        var quick = await b.Call("search.query", new { query = "ZEBRA" });
        Assert.Contains(quick.GetProperty("items").EnumerateArray(), i => i.GetProperty("id").GetString() == f);
        // A query of blanks is expected to find nothing.
        Assert.Empty((await b.Call("search.query", new { query = "  " })).GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task PdfGivesPagesRatiosAndWidthsAndAsksForItsPassword()
    {
        var d = Host.NewDir();
        var pdf = await b.Call("files.pdf", new { path = Pdf(d, "two.pdf", null, (612, 792), (792, 612)) });
        Assert.Equal(2, pdf.GetProperty("pages").GetInt32());
        // Ratios are height over width: 792/612 = 1.2941 and 612/792 = 0.7727. Widths are in
        // points.
        Assert.Equal([1.2941, 0.7727], pdf.GetProperty("ratios").EnumerateArray().Select(r => Math.Round(r.GetDouble(), 4)));
        Assert.Equal([612.0, 792.0], pdf.GetProperty("widths").EnumerateArray().Select(w => Math.Round(w.GetDouble(), 1)));

        var locked = Pdf(d, "locked.pdf", "s3cret", (612, 792));
        var shut = await b.Call("files.pdf", new { path = locked });
        Assert.True(shut.GetProperty("needsPassword").GetBoolean());
        // Without the password the answer flags needsPassword. With the password it opens but
        // still reports itself as locked.
        Assert.Equal("This PDF has a password.", shut.GetProperty("error").GetString());
        var open = await b.Call("files.pdf", new { path = locked, password = "s3cret" });
        Assert.Equal(1, open.GetProperty("pages").GetInt32());
        Assert.True(open.GetProperty("locked").GetBoolean());
    }

    [Fact]
    public async Task PdfPageIsDrawnAsAPngOfTheAskedWidth()
    {
        var path = Pdf(Host.NewDir(), "one.pdf", null, (612, 792));
        var page = await b.Call("files.pdfPage", new { path, page = 0, width = 300 });
        using var png = Decoded(page.GetProperty("data"), "data:image/png;base64,");
        Assert.Equal(300, png.Width);
        // A 612 x 792 page at 300 wide is 300 × 792 / 612 ≈ 388.2 tall, and the range allows for
        // rounding.
        Assert.InRange(png.Height, 387, 389);
        // (150, 194) is near the middle of the page, inside the red square. (10, 10) is in the
        // white margin.
        Assert.Equal(SKColors.Red, png.GetPixel(150, 194));
        Assert.Equal(SKColors.White, png.GetPixel(10, 10));
    }

    [Fact]
    public async Task RedactedCopyIsBlackInsideTheBox()
    {
        var path = Pdf(Host.NewDir(), "secret.pdf", null, (612, 792));
        var saved = await b.Call("files.pdfSave", new
        {
            path, copy = true, pages = new[] { new { src = 0, rot = 0 } },
            marks = new[] { new { kind = "redact", page = 0, pts = new[] { 0.1, 0.1, 0.5, 0.5 } } },
        });
        Assert.True(saved.GetProperty("ok").GetBoolean());
        var copy = saved.GetProperty("created")[0].GetString()!;
        var page = await b.Call("files.pdfPage", new { path = copy, page = 0, width = 200 });
        using var png = Decoded(page.GetProperty("data"), "data:image/png;base64,");
        // The sample points 0.3 and 0.45 also fall inside the red square (0.25 to 0.75). Black
        // there shows the redaction is drawn over the content.
        foreach (var (x, y) in new[] { (0.15, 0.15), (0.3, 0.3), (0.45, 0.45) })
            Assert.Equal(SKColors.Black, png.GetPixel((int)(x * png.Width), (int)(y * png.Height)));
        // 0.7 is outside the box but inside the square, so the content shows through as red. The
        // bottom-left corner is outside both and stays white.
        Assert.Equal(SKColors.Red, png.GetPixel((int)(0.7 * png.Width), (int)(0.7 * png.Height)));
        Assert.Equal(SKColors.White, png.GetPixel(5, png.Height - 5));
    }
}
