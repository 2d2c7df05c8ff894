/*
 * Runs the Files jobs through BackEnd as the engine would call them, using the Host helpers, and
 * checks both the JSON answer and what ended up on disk. Each test builds its own files in a fresh
 * folder from Host.NewDir, so no test depends on another's files. Answers are read as JSON through
 * the S and Made helpers. PDFs are either written by hand in FormPdf or opened with PdfSharp to
 * check the output. The tests run one at a time because of the assembly-level setting in Host.
 */
using System.Text;
using System.Text.Json;
using Bridge.Files.Contracts;
using Bridge.Kit.Storage;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Bridge.Files.Tests;

/// <summary>The jobs that rest on Files' own code, called as the engine calls BackEnd.</summary>
public class JobTests
{
    /// <summary>
    /// xUnit makes a new instance of the class for each Fact, so each test gets a BackEnd of its
    /// own.
    /// </summary>
    readonly BackEnd b = new();

    /// <summary>
    /// GetProperty throws if the property is missing, so a missing field fails the test here, not
    /// at a later comparison.
    /// </summary>
    static string S(JsonElement e, string name) => e.GetProperty(name).GetString()!;
    /// <summary>
    /// File operations list what they made in a "created" array, and these tests only ever need the
    /// first entry.
    /// </summary>
    static string Made(JsonElement e) => e.GetProperty("created")[0].GetString()!;

    [Fact]
    public async Task TextEditorKeepsTheByteOrderMarkAndTurnsBinaryAway()
    {
        var d = Host.NewDir();
        var f = Path.Combine(d, "notes.txt");
        // With Encoding.Unicode, WriteAllText writes the UTF-16 little-endian byte order mark
        // before the text.
        File.WriteAllText(f, "héllo", Encoding.Unicode);
        Assert.Equal("héllo", S(await b.Call("files.readText", new { path = f }), "text"));
        Assert.True((await b.Call("files.writeText", new { path = f, text = "bye" })).GetProperty("ok").GetBoolean());
        // The bytes must be the same preamble followed by the new text, so the write kept the
        // file's encoding and its mark rather than switching to another encoding.
        Assert.Equal(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("bye")), File.ReadAllBytes(f));
        var bin = Path.Combine(d, "x.bin");
        File.WriteAllBytes(bin, [1, 0, 2]);
        // A file that isn't text comes back as an "error" in the answer, not as a thrown Plain
        // like the refusals further down.
        Assert.Equal("This file isn't text. Open it with another app.", S(await b.Call("files.readText", new { path = bin }), "error"));
    }

    [Fact]
    public async Task PictureIsShownAsADataUrlAndSavedAsACopy()
    {
        var f = Path.Combine(Host.NewDir(), "photo.png");
        // These are only four bytes, not a whole picture. The answer is expected to carry them
        // unchanged, base64-encoded after the png data URL prefix.
        File.WriteAllBytes(f, [137, 80, 78, 71]);
        Assert.Equal("data:image/png;base64,iVBORw==", S(await b.Call("files.image", new { path = f }), "data"));
        // With copy = true the original stays as it is. The new bytes go beside it, named with "
        // (edited)" and the requested extension.
        var saved = await b.Call("files.saveImage", new { path = f, data = Convert.ToBase64String(new byte[] { 1, 2, 3 }), ext = ".jpg", copy = true });
        Assert.Equal("Saved a copy", S(saved, "label"));
        // ChangeExtension with null strips ".png", so the expected file is "photo (edited).jpg" in
        // the same folder.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.ChangeExtension(f, null) + " (edited).jpg"));
        Assert.Equal(4, new FileInfo(f).Length);
    }

    [Fact]
    public async Task CopyMoveRenameNewAndCompress()
    {
        var d = Host.NewDir();
        var dest = Directory.CreateDirectory(Path.Combine(d, "dest")).FullName;
        var f = Path.Combine(d, "a.txt");
        File.WriteAllText(f, "a");
        Assert.Equal("1 item copied", S(await b.Op("copy", [f], dest), "label"));
        // Copying into a folder that already holds a.txt gives the new copy a " (2)" before its
        // extension.
        var second = Made(await b.Op("copy", [f], dest));
        Assert.Equal(Path.Combine(dest, "a (2).txt"), second);
        var moved = await b.Op("move", [second], d);
        // Moving a (2).txt back into d causes no clash there, so it keeps its name.
        Assert.Equal(("1 item moved", Path.Combine(d, "a (2).txt")), (S(moved, "label"), Made(moved)));
        // The spaces around the new name are expected to be trimmed away.
        Assert.Equal(Path.Combine(d, "b.txt"), Made(await b.Op("rename", [Made(moved)], name: " b.txt ")));
        // CON is a reserved device name on Windows. The rename is refused with the sentence
        // Names.Problem gives for that name, and a.txt is left where it was.
        var refused = await b.Op("rename", [f], name: "CON.txt");
        Assert.Equal(Names.Problem("CON.txt"), S(refused, "error"));
        Assert.True(File.Exists(f));
        Assert.True(Directory.Exists(Made(await b.Op("newFolder", [], d))));
        // A second newFolder in the same place numbers the name, just as copy does.
        Assert.Equal(Path.Combine(d, "New folder (2)"), Made(await b.Op("newFolder", [], d)));
        Assert.Equal(0, new FileInfo(Made(await b.Op("newText", [], d))).Length);
        // With no destination, compress writes the archive beside the file and names it after the
        // file.
        var zip = await b.Op("compress", [f]);
        Assert.Equal("Compressed to a.zip", S(zip, "label"));
        Assert.Equal("a.txt", Assert.Single(System.IO.Compression.ZipFile.OpenRead(Made(zip)).Entries).FullName);
    }

    [Fact]
    public async Task UndoPutsBackARenameThenAMove()
    {
        var d = Host.NewDir();
        var sub = Directory.CreateDirectory(Path.Combine(d, "sub")).FullName;
        var f = Path.Combine(d, "a.txt");
        File.WriteAllText(f, "a");
        await b.Op("move", [f], sub);
        await b.Op("rename", [Path.Combine(sub, "a.txt")], name: "b.txt");
        // Undo works newest first: the rename is put back before the move, and a third undo finds
        // nothing left.
        Assert.Equal("Undone: Renamed to b.txt", S(await b.Call("files.undo"), "label"));
        Assert.True(File.Exists(Path.Combine(sub, "a.txt")));
        Assert.Equal("Undone: 1 item moved", S(await b.Call("files.undo"), "label"));
        Assert.True(File.Exists(f));
        Assert.Equal("Nothing to undo.", S(await b.Call("files.undo"), "error"));
    }

    [Fact]
    public async Task AChangeInAWatchedFolderIsNotified()
    {
        var d = Host.NewDir();
        var changed = new TaskCompletionSource<(string, object?)>();
        // The watcher can fire more than once for one write. TrySetResult keeps the first call and
        // ignores the rest.
        b.Notify += (method, param) => changed.TrySetResult((method, param));
        await b.Call("files.watch", new { paths = new[] { d } });
        File.WriteAllText(Path.Combine(d, "new.txt"), "x");
        // WaitAsync limits the wait to ten seconds, so a notification that never comes fails the
        // test instead of hanging it.
        var (method, param) = await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The notification names the watched folder, not the file that was written.
        Assert.Equal(("files.changed", d), (method, ((FilePath)param!).Path));
    }

    [Fact]
    public async Task FolderDetailsCountItsItemsAndSumEveryFile()
    {
        var d = Host.NewDir();
        var sub = Directory.CreateDirectory(Path.Combine(d, "sub")).FullName;
        File.WriteAllBytes(Path.Combine(d, "a"), new byte[10]);
        File.WriteAllBytes(Path.Combine(sub, "b"), new byte[5]);
        var info = await b.Call("files.info", new { path = d });
        // Items counts only the direct children, a and sub, giving 2. Size adds up every file
        // below, including the one inside sub: 10 + 5 = 15.
        Assert.Equal((2, 15), (info.GetProperty("items").GetDouble(), info.GetProperty("size").GetDouble()));
    }

    [Fact]
    public async Task NewPdfThenExportAndCombine()
    {
        var d = Host.NewDir();
        var blank = Made(await b.Call("files.newPdf", new { path = d }));
        Assert.Equal(Path.Combine(d, "Untitled.pdf"), blank);
        var form = FormPdf(d);
        // Groups hold 0-based page indexes, but the file names count pages from 1. So [1] becomes
        // "form (page 2).pdf" and [0, 1] becomes "form (pages 1-2).pdf".
        var export = await b.Call("files.pdfExport", new { path = form, groups = new[] { new[] { 1 }, new[] { 0, 1 } } });
        Assert.Equal("Saved 2 PDFs", S(export, "label"));
        Assert.Equal(2, PdfReader.Open(Path.Combine(d, "form (pages 1-2).pdf"), PdfDocumentOpenMode.Import).PageCount);
        // A width of 792 shows this is the landscape second page.
        Assert.Equal(792, PdfReader.Open(Path.Combine(d, "form (page 2).pdf"), PdfDocumentOpenMode.Import).Pages[0].Width.Point);
        var combined = await b.Call("files.pdfCombine", new { paths = new[] { blank, form } });
        Assert.Equal("Saved Untitled (combined).pdf", S(combined, "label"));
        // The one page of the new blank PDF plus the two pages of the form give 3. The combined
        // file is named after the first path.
        Assert.Equal(3, PdfReader.Open(Made(combined), PdfDocumentOpenMode.Import).PageCount);
    }

    [Fact]
    public async Task PdfFieldsAreReadAndACopyIsSavedWithItsEdits()
    {
        var form = FormPdf(Host.NewDir());
        var field = (await b.Call("files.pdfFields", new { path = form })).GetProperty("fields")[0].Deserialize<FilesPdfField>(Kit.Ipc.Rpc.Json)!;
        Assert.Equal(("name", "text", "Ann", 0d), (field.Name, field.Kind, field.Value, field.Page));
        // The field's box is given as fractions of its page, with Y measured from the top. Take
        // Rect [61.2 712.8 306 752.4] on a 612 x 792 page: X = 61.2/612 = 0.1, Y = (792 −
        // 752.4)/792 = 0.05, W = 244.8/612 = 0.4, and H = 39.6/792 = 0.05.
        Assert.Equal((0.1, 0.05, 0.4, 0.05), (Math.Round(field.X, 3), Math.Round(field.Y, 3), Math.Round(field.W, 3), Math.Round(field.H, 3)));
        // Each src picks a page of the original by index, and rot turns it. src -1 asks for a new
        // blank page of w x h points. The pen's pts are x, y pairs that land on the first page of
        // the output.
        var saved = await b.Call("files.pdfSave", new
        {
            path = form, copy = true,
            pages = new object[] { new { src = 1, rot = 0 }, new { src = 0, rot = 90 }, new { src = -1, rot = 0, w = 300, h = 400 } },
            fields = new[] { new { name = "name", value = "Bob" } },
            marks = new[] { new { kind = "pen", page = 0, pts = new[] { .1, .1, .5, .5 }, size = 2, color = "#ff0000" } },
        });
        Assert.Equal("Saved a copy", S(saved, "label"));
        using var doc = PdfReader.Open(Made(saved), PdfDocumentOpenMode.Import);
        // The page turned by 90 still reports its own width of 612. The turn shows only in Rotate.
        Assert.Equal([792, 612, 300], doc.Pages.Cast<PdfPage>().Select(p => p.Width.Point));
        Assert.Equal([0, 90, 0], doc.Pages.Cast<PdfPage>().Select(p => p.Rotate));
        // A pen stroke is expected to reach the page content as a PDF line-to operator, "l".
        Assert.Contains(ContentReader.ReadContent(doc.Pages[0]), o => o is COperator { OpCode.Name: "l" });
        var fields = await b.Call("files.pdfFields", new { path = Made(saved) });
        Assert.Equal("Bob", S(fields.GetProperty("fields")[0], "value"));
        var redacted = await b.Call("files.pdfSave", new
        {
            path = form, copy = true, pages = new[] { new { src = 0, rot = 0 } },
            fields = new[] { new { name = "name", value = "Bob" } },
            marks = new[] { new { kind = "redact", page = 0, pts = new[] { .1, .05, .5, .1 } } },
        });
        // The whole saved file is searched as Latin-1 bytes. The redacted value must be gone from
        // it, not just covered over.
        Assert.DoesNotContain("Bob", File.ReadAllText(Made(redacted), Encoding.Latin1));
    }

    [Fact]
    public async Task SetAsWallpaperCopiesThePictures()
    {
        var d = Host.NewDir();
        string[] pictures = [Path.Combine(d, "sea.jpg"), Path.Combine(d, "hill.png")];
        // Each file holds its own path as text, so the contents show which copy came from which
        // original.
        foreach (var p in pictures) File.WriteAllText(p, p);
        Assert.Equal("2 items added to wallpapers", S(await b.Call("files.setWallpaper", new { paths = pictures }), "label"));
        Assert.All(pictures, p => Assert.Equal(p, File.ReadAllText(Path.Combine(Paths.WallpaperFolder, Path.GetFileName(p)))));
    }

    [Fact]
    public async Task RefusalsArePlainSentences()
    {
        // A refusal is thrown as Plain, and its Message is the sentence the user sees.
        async Task<string> Refused(Func<Task> call) => (await Assert.ThrowsAsync<Plain>(call)).Message;
        var d = Host.NewDir();
        Assert.Equal("That isn't something Files does.", await Refused(() => b.Call("files.nope")));
        Assert.Equal("That is done with Set as wallpaper.", await Refused(() => b.Op("wallpaper", [d], d)));
        Assert.Equal("That file isn't there anymore.", await Refused(() => b.Call("search.open", new { id = Path.Combine(d, "gone.txt") })));
        // A phone with no permissions is refused even a listing. With "files.read" it can read but
        // still can't delete.
        Assert.Equal("This phone can't look at your files.", await Refused(() => b.Phone("files.list", new { path = d })));
        Assert.Equal("That is done in Files on your PC.", await Refused(() => b.Phone("files.op", new { op = "delete", paths = new[] { d } }, "files.read")));
    }

    /// <summary>Two pages, 612 x 792 pt and a landscape 792 x 500 pt; a text field "name" holding "Ann" on the first.</summary>
    static string FormPdf(string dir)
    {
        // The object at index i becomes object i + 1, which is why the catalog is "1 0 R" and the
        // widget is "5 0 R".
        string[] objects = [
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [5 0 R] >> >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Annots [5 0 R] >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 792 500] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /V (Ann) /Rect [61.2 712.8 306 752.4] /P 3 0 R >>"];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Each object's starting offset is recorded for the xref table. Every character here
            // is ASCII, so a character count is also a byte count.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // The table covers objects 0 to 5. Entry 0 is the head of the free list, with generation
        // 65535. Every entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, the
        // letter n and the separators.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        // startxref gives the byte offset of the word "xref", which was taken before the table was
        // written.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = Path.Combine(dir, "form.pdf");
        // Latin-1 writes one byte per character, which keeps the recorded offsets correct.
        File.WriteAllText(path, pdf.ToString(), Encoding.Latin1);
        return path;
    }
}
