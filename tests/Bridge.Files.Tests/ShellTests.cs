/*
 * Drives the calls that pass through the shell: places, listing, search, the Recycle Bin, undo,
 * archives, opening files in other programs, and saving over an original. Each test makes its own
 * BackEnd and a fresh folder. The Recycle Bin is shared by the whole machine, so Binned keeps only
 * the items that came from the test's own folder, and Purge clears them at the end. Archives are
 * made with bsdtar in SevenZip and are then treated as read-only folders. Listings are compared
 * through Names, which sorts them first.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Bridge.Files.Tests;

/// <summary>The calls that go through the shell: places, listing, the Recycle Bin and its undo,
/// archives, handing files to other programs, and saving over an original.</summary>
public class ShellTests
{
    /// <summary>
    /// Creating the parent folder first lets a name such as "sub/b.md" make its subfolder.
    /// </summary>
    static string Make(string dir, string name, string text = "hello")
    {
        var path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A .7z of a.txt and sub/b.md, made with bsdtar.</summary>
    static string SevenZip(string dir)
    {
        // The files are made in a src folder so that -C src stores their names relative to it.
        var src = Path.Combine(dir, "src");
        Make(src, "a.txt", "alpha");
        Make(src, "sub/b.md", "beta!");
        var to = Path.Combine(dir, "x.7z");
        var psi = new ProcessStartInfo("bsdtar") { RedirectStandardError = true };
        foreach (var a in new[] { "--format", "7zip", "-cf", to, "-C", src, "a.txt", "sub" }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        // src is removed so that the test folder holds only the archive and whatever the test
        // adds.
        Directory.Delete(src, true);
        return to;
    }

    /// <summary>
    /// Names are sorted ordinally, so the test doesn't depend on the listing's order. Upper case
    /// sorts first: "Report 2024.txt" ('R', 82) comes before "old report.pdf" ('o', 111).
    /// </summary>
    static string[] Names(JsonElement listing) =>
        listing.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("name").GetString()!).Order(StringComparer.Ordinal).ToArray();

    /// <summary>What the bin holds from under dir.</summary>
    static async Task<List<JsonElement>> Binned(BackEnd b, string dir) =>
        (await b.Call("files.recycleList")).GetProperty("items").EnumerateArray()
            .Where(i => i.GetProperty("original").GetString()!.StartsWith(dir + "/")).ToList();

    static async Task Purge(BackEnd b, string dir)
    {
        // Bin items are deleted by their ids, which are the paths the listing gives.
        var ids = (await Binned(b, dir)).Select(i => i.GetProperty("id").GetString()!).ToArray();
        Assert.True((await b.Call("files.recycleDelete", new { paths = ids })).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task PlacesGiveHomeKnownFoldersDrivesAndTheBinCount()
    {
        var b = new BackEnd();
        Directory.CreateDirectory(Path.Combine(Host.Home, "Documents"));
        // The bin is shared, so the count is read before the delete and compared as before + 1.
        var before = (await b.Call("files.places")).GetProperty("recycleCount").GetDouble();
        var f = Make(Host.NewDir(), "gone.txt");
        Assert.True((await b.Op("delete", [f])).GetProperty("ok").GetBoolean());

        var places = await b.Call("files.places");
        var ids = places.GetProperty("places").EnumerateArray().ToDictionary(p => p.GetProperty("id").GetString()!, p => p.GetProperty("path").GetString()!);
        Assert.Equal(Host.Home, ids["home"]);
        Assert.Equal(Path.Combine(Host.Home, "Documents"), ids["documents"]);
        // HOME is rebuilt for every run and gets only Documents here, so a known folder that
        // doesn't exist is left out.
        Assert.False(ids.ContainsKey("music"));
        // One listed drive must hold HOME, meaning its path is a prefix of HOME.
        Assert.Contains(places.GetProperty("drives").EnumerateArray(), d => Host.Home.StartsWith(d.GetProperty("path").GetString()!));
        Assert.Equal(before + 1, places.GetProperty("recycleCount").GetDouble());
        // Undoing the delete takes the file back out of the shared bin.
        Assert.True((await b.Call("files.undo")).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task ListShowsTypeNamesHiddenOnAskingAndArchivesReadOnly()
    {
        var b = new BackEnd();
        var dir = Host.NewDir();
        Make(dir, "notes.txt"); Make(dir, "README"); Make(dir, ".secret"); Directory.CreateDirectory(Path.Combine(dir, "pics"));
        var seven = SevenZip(dir);

        var items = (await b.Call("files.list", new { path = dir })).GetProperty("items").EnumerateArray()
            .ToDictionary(i => i.GetProperty("name").GetString()!, i => i.GetProperty("type").GetString()!);
        // The type is the upper-case extension followed by " File", or just "File" when there is
        // no extension. The dictionary must match exactly, so .secret is expected to be hidden
        // unless hidden is asked for.
        Assert.Equal(new Dictionary<string, string> { ["notes.txt"] = "TXT File", ["README"] = "File", ["pics"] = "File folder", ["x.7z"] = "7Z File" }, items);
        Assert.Contains(".secret", Names(await b.Call("files.list", new { path = dir, hidden = true })));
        Assert.Equal("This folder isn't there anymore.", (await b.Call("files.list", new { path = dir + "/nope" })).GetProperty("error").GetString());

        // An archive lists like a folder, marked readOnly. Its subfolder is reached by adding
        // "/sub" to the archive's path.
        var inside = await b.Call("files.list", new { path = seven });
        Assert.True(inside.GetProperty("readOnly").GetBoolean());
        Assert.Equal(new[] { "a.txt", "sub" }, Names(inside));
        var a = inside.GetProperty("items").EnumerateArray().First(i => i.GetProperty("name").GetString() == "a.txt");
        // 5 is the length of "alpha", the entry's unpacked size.
        Assert.Equal(5, a.GetProperty("size").GetDouble());
        Assert.Equal("TXT File", a.GetProperty("type").GetString());
        Assert.Equal(new[] { "b.md" }, Names(await b.Call("files.list", new { path = seven + "/sub" })));
    }

    [Fact]
    public async Task SearchFindsNamesBelowAFolder()
    {
        var b = new BackEnd();
        var dir = Host.NewDir();
        Make(dir, "Report 2024.txt"); Make(dir, "deep/old report.pdf"); Make(dir, "other.txt");
        // The search is expected to ignore case and look in subfolders; other.txt has no "report"
        // in its name.
        var found = await b.Call("files.search", new { query = "report", path = dir });
        Assert.Equal(new[] { "Report 2024.txt", "old report.pdf" }, Names(found));
    }

    [Fact]
    public async Task ThePhoneListsWithReadPermission()
    {
        var b = new BackEnd();
        var dir = Host.NewDir();
        Make(dir, "p.txt");
        Assert.Equal(new[] { "p.txt" }, Names(await b.Phone("files.list", new { path = dir }, "files.read")));
    }

    [Fact]
    public async Task DeleteGoesToTheBinAndUndoPutsItBack()
    {
        var b = new BackEnd();
        var dir = Host.NewDir();
        var f = Make(dir, "keep.txt", "kept");
        var folder = Path.GetDirectoryName(Make(dir, "box/inner.txt", "12345"))!;
        // One call bins a file and a folder, and both are counted in the label.
        var deleted = await b.Op("delete", [f, folder]);
        Assert.Equal("2 items moved to Recycle Bin", deleted.GetProperty("label").GetString());
        Assert.False(File.Exists(f) || Directory.Exists(folder));
        var binned = await Binned(b, dir);
        // The binned folder's size is the sum of its files: "12345" is 5 bytes.
        Assert.Equal(5, binned.Single(i => i.GetProperty("folder").GetBoolean()).GetProperty("size").GetDouble());

        // A single undo brings back everything the one delete removed.
        Assert.True((await b.Call("files.undo")).GetProperty("ok").GetBoolean());
        Assert.Equal("kept", File.ReadAllText(f));
        Assert.Equal("12345", File.ReadAllText(Path.Combine(folder, "inner.txt")));
        Assert.Empty(await Binned(b, dir));
    }

    [Fact]
    public async Task TheBinRestoresPurgesAndEmpties()
    {
        var b = new BackEnd();
        var dir = Host.NewDir();
        var (x, y, z) = (Make(dir, "x.md", "xx"), Make(dir, "y.md"), Make(dir, "z.md"));
        // x and y go in one delete and z in another, so restoring x must leave y and z alone.
        await b.Op("delete", [x, y]);
        await b.Op("delete", [z]);
        var binned = await Binned(b, dir);
        var item = binned.Single(i => i.GetProperty("original").GetString() == x);
        Assert.Equal(("x.md", "MD File", 2.0), (item.GetProperty("name").GetString(), item.GetProperty("type").GetString(), item.GetProperty("size").GetDouble()));

        var back = await b.Call("files.recycleRestore", new { paths = new[] { item.GetProperty("id").GetString() } });
        Assert.Equal("1 item restored", back.GetProperty("label").GetString());
        Assert.Equal("xx", File.ReadAllText(x));

        var yId = binned.Single(i => i.GetProperty("original").GetString() == y).GetProperty("id").GetString()!;
        await b.Call("files.recycleDelete", new { paths = new[] { yId } });
        // The id is the item's path inside the bin, so once it is deleted for good that path is
        // gone.
        Assert.False(File.Exists(yId));
        Assert.Equal(new[] { z }, (await Binned(b, dir)).Select(i => i.GetProperty("original").GetString()));

        Assert.True((await b.Call("files.recycleEmpty")).GetProperty("ok").GetBoolean());
        // recycleEmpty clears the whole bin, not just this test's items. Emptying an empty bin
        // still answers ok.
        Assert.Equal(0, (await b.Call("files.places")).GetProperty("recycleCount").GetDouble());
        Assert.True((await b.Call("files.recycleEmpty")).GetProperty("ok").GetBoolean()); // already empty
    }

    [Fact]
    public async Task UndoingACopySendsTheCopiesToTheBin()
    {
        var b = new BackEnd();
        var dir = Host.NewDir();
        var f = Make(dir, "doc.txt");
        var dest = Path.Combine(dir, "out");
        // The out folder doesn't exist yet and is expected to be made by the copy.
        var copied = await b.Call("files.op", new { op = "copy", paths = new[] { f }, dest });
        var copy = copied.GetProperty("created")[0].GetString()!;
        Assert.True(File.Exists(copy));

        // Undoing a copy moves the copy to the bin rather than deleting it, which is why Purge
        // runs afterwards.
        Assert.True((await b.Call("files.undo")).GetProperty("ok").GetBoolean());
        Assert.False(File.Exists(copy));
        Assert.True(File.Exists(f));
        Assert.Equal(copy, (await Binned(b, dir)).Single().GetProperty("original").GetString());
        await Purge(b, dir);
    }

    [Fact]
    public async Task ExtractingA7zMakesAFolderBesideItWithinLimits()
    {
        var b = new BackEnd();
        var dir = Host.NewDir();
        var seven = SevenZip(dir);
        var done = await b.Op("extract", [seven]);
        var to = done.GetProperty("created")[0].GetString()!;
        // The archive is unpacked into a new folder beside it, named after the archive without its
        // extension.
        Assert.Equal(Path.Combine(dir, "x"), to);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(to, "a.txt")));
        Assert.Equal("beta!", File.ReadAllText(Path.Combine(to, "sub", "b.md")));

        // These cases show the limits: more than 20,000 items, more than 8 GB unpacked, not enough
        // free room, and an expansion ratio far too high. 10L << 30 is 10 GiB. The fourth case
        // shows that 2 GiB to unpack into exactly 2 GiB free is refused. The fifth case expands
        // 100 MiB from 1000 bytes, a ratio of about 100,000.
        Assert.Null(Archives.TooBig(2, 10, 200, 10L << 30));
        Assert.Equal("it holds more than 20,000 items", Archives.TooBig(20_001, 10, 200, 10L << 30));
        Assert.Equal("it would unpack to more than 8 GB", Archives.TooBig(2, (8L << 30) + 1, 1L << 30, 100L << 30));
        Assert.Equal("there isn't room for it on that drive", Archives.TooBig(2, 2L << 30, 1L << 30, 2L << 30));
        Assert.Equal("it expands far more than a real archive does", Archives.TooBig(2, 100L << 20, 1000, 10L << 30));
    }

    [Fact]
    public async Task FilesGoToOtherProgramsToOpenRevealAndOpenWith()
    {
        var b = new BackEnd();
        var dir = Host.NewDir();
        var f = Make(dir, "letter.txt");
        var seven = SevenZip(dir);
        // One second is taken off to allow for coarse file time stamps on the temp folder.
        var since = DateTime.UtcNow.AddSeconds(-1);
        Assert.True((await b.Call("files.open", new { path = f })).GetProperty("ok").GetBoolean());
        Assert.True((await b.Call("files.open", new { path = seven + "/a.txt" })).GetProperty("ok").GetBoolean());
        // The entry was unpacked to a file of its own for the opener.
        var temp = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "Bridge archives"));
        // Opening a path inside the archive is expected to unpack the entry into a new folder
        // under "Bridge archives" in the temp folder.
        Assert.Contains(temp.EnumerateFiles("a.txt", SearchOption.AllDirectories), e => e.Directory!.LastWriteTimeUtc >= since && File.ReadAllText(e.FullName) == "alpha");
        Assert.True((await b.Call("files.reveal", new { path = f })).GetProperty("ok").GetBoolean());
        Assert.True((await b.Call("files.openWith", new { path = f })).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task SavingAPictureInPlaceBinsTheOriginal()
    {
        var b = new BackEnd();
        var dir = Host.NewDir();
        var pic = Make(dir, "photo.png", "old pixels");
        var saved = await b.Call("files.saveImage", new { path = pic, data = Convert.ToBase64String("new pixels"u8.ToArray()), ext = ".png", copy = false });
        // An in-place save writes back to the same path and moves the old bytes to the bin.
        Assert.Equal(pic, saved.GetProperty("created")[0].GetString());
        Assert.Equal("new pixels", File.ReadAllText(pic));
        var old = (await Binned(b, dir)).Single();
        // The bin item's id is a readable path to the file as it was before the save.
        Assert.Equal("old pixels", File.ReadAllText(old.GetProperty("id").GetString()!));
        await Purge(b, dir);
    }

    [Fact]
    public async Task SavingAPdfInPlaceBinsTheOriginalAndDrawsTextMarks()
    {
        var b = new BackEnd();
        var dir = Host.NewDir();
        var pdf = (await b.Call("files.newPdf", new { path = dir })).GetProperty("created")[0].GetString()!;
        var pages = new[] { new { src = 0, rot = 0 } };
        Assert.True((await b.Call("files.pdfSave", new { path = pdf, pages, marks = Array.Empty<object>(), copy = false })).GetProperty("ok").GetBoolean());
        // A save with no marks gives the size to compare against, and it bins the new blank PDF
        // once.
        var plain = new FileInfo(pdf).Length;

        // A text mark uses one point, its anchor, as fractions of the page.
        var mark = new { kind = "text", page = 0, pts = new[] { 0.1, 0.1 }, text = "Signed here", size = 5, color = "#C00000" };
        var saved = await b.Call("files.pdfSave", new { path = pdf, pages, marks = new[] { mark }, copy = false });
        // The answer is passed as the failure message, so a failed save shows its error.
        Assert.True(saved.GetProperty("ok").GetBoolean(), saved.ToString());
        Assert.True(new FileInfo(pdf).Length > plain);
        // Two in-place saves put two earlier versions of the same path in the bin.
        Assert.Equal(2, (await Binned(b, dir)).Count(i => i.GetProperty("original").GetString() == pdf));
        await Purge(b, dir);
    }
}
