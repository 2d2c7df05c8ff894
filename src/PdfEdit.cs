/*
 * Edits, splits, merges and creates PDF files with PDFsharp, and uses a WinRT renderer for
 * redactions. Fields reads AcroForm widgets and maps their rectangles, through ToView, into
 * rotation-resolved page fractions for the shell, and Save reads the same fractions back through
 * FromView. Save passes data between its stages through temp files. Stage one fills a per-page
 * list of redaction boxes and a list of page turns. Stage two burns those boxes into rasterized
 * page images, and stage three applies the turns after all content has been drawn. Export, Combine
 * and New build fresh documents, and the static constructor installs the font resolver before any
 * of them run.
 */
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using System.Runtime.InteropServices.WindowsRuntime;
using Bridge.Files.Contracts;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;

namespace Bridge.Files;

// ── Documents ──────────────────────────────────────────────────────────────────
//
// PDF editing via PDFSharp. Three stages, in order: (1) PDFSharp pages — remove,
// reorder/insert (blank page of captured size), draw vector marks, commit form
// values; (2) WinRT PdfDocument re-renders each marked page 200 DPI → black boxes
// pixel-burned (can't be removed); (3) PDFSharp out.pdf — free-text comments are
// real annotations. Rotate bakes. Compress = FlateDecode; password → user+owner.
static class PdfEdit
{
    /// <summary>
    /// Runs once before the first use of PdfEdit, and keeps any resolver that is already installed
    /// in the process.
    /// </summary>
    static PdfEdit()
    {
        // PDFSharp needs a font resolver for any text or layout work; without one
        // every PDF op fails. Install one that maps to Windows font files.
        if (GlobalFontSettings.FontResolver == null)
            GlobalFontSettings.FontResolver = new WindowsFonts();
    }
    /// <summary>Resolves the fonts PDFSharp asks for to Windows TrueType files;
    /// falls back to Arial when the file is missing</summary>
    sealed class WindowsFonts : IFontResolver
    {
        /// <summary>
        /// The Windows fonts folder, looked up once; GetFont joins face file names onto it.
        /// </summary>
        static readonly string Dir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        /// <summary>
        /// The face name returned here is a file name that PDFsharp hands back to GetFont. Any
        /// family containing "Script" maps to segoesc.ttf (Draw's "Segoe Script" lands there);
        /// every other family maps to Segoe UI, bold or regular, whatever family was asked for.
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string family, bool bold, bool italic)
            => new(family.Contains("Script", StringComparison.OrdinalIgnoreCase) ? "segoesc.ttf"
                 : bold ? "segoeuib.ttf" : "segoeui.ttf");
        public byte[]? GetFont(string face)
        {
            string path = Path.Combine(Dir, face);
            // When the requested file is absent, Arial's bytes are returned instead; if arial.ttf
            // is absent too, ReadAllBytes throws.
            return File.Exists(path) ? File.ReadAllBytes(path) : File.ReadAllBytes(Path.Combine(Dir, "arial.ttf"));
        }
    }

    /// <summary>
    /// Callers check this before touching doc.AcroForm, so documents without a form take no
    /// AcroForm path.
    /// </summary>
    static bool HasForm(PdfDocument d) => d.Internals.Catalog.Elements.ContainsKey("/AcroForm");

    /// <summary>Open with the recovered user password when present (shell records it per-file)</summary>
    static PdfDocument Read(string path, string? password, PdfDocumentOpenMode mode)
        => string.IsNullOrEmpty(password)
            ? PdfReader.Open(path, mode) : PdfReader.Open(path, password, mode);
    /// <summary>Form fields with widget rects for the page overlay (the shell hit-tests).
    /// Walks every page's annots — many forms only reachable that way</summary>
    public static Task<FilesPdfFields> Fields(FilesPdfOpen p) => Task.Run<FilesPdfFields>(() =>
    {
        var list = new List<FilesPdfField>();
        try
        {
            using var doc = Read(p.Path, p.Password, PdfDocumentOpenMode.Modify);
            // Without a form the result is an empty list, not an error.
            if (!HasForm(doc)) return new() { Fields = list };
            // Maps each annotation's object number to the index of the page whose /Annots lists
            // it. Widgets are matched to pages through this map. If two pages list the same
            // object, the later page wins.
            var where = new Dictionary<int, int>();
            for (int pi = 0; pi < doc.Pages.Count; pi++)
            {
                var annots = doc.Pages[pi].Elements.GetArray("/Annots");
                if (annots == null) continue;
                foreach (var item in annots.Elements)
                    if (item is PdfReference r) where[r.ObjectNumber] = pi;
            }
            // Recurses into non-radio parents with dotted names, so a parent "addr" with a kid
            // "city" yields "addr.city". Radio groups are not recursed because their kids are the
            // buttons of one field.
            void Walk(PdfAcroField.PdfAcroFieldCollection fields, string prefix)
            {
                for (int i = 0; i < fields.Count; i++)
                {
                    var f = fields[i];
                    var name = prefix + f.Name;
                    if (f.HasKids && f is not PdfRadioButtonField) { Walk(f.Fields, name + "."); continue; }
                    var kind = f switch
                    {
                        PdfTextField => "text",
                        PdfCheckBoxField => "check",
                        PdfComboBoxField or PdfListBoxField => "choice",
                        PdfRadioButtonField => "radio",
                        _ => ""
                    };
                    // Field types outside the four kinds (buttons, signatures and others) are not
                    // reported.
                    if (kind == "") continue;
                    // For a radio group the first kid's widget supplies the position, so the whole
                    // group reports that one button's rectangle.
                    var wnode = f.HasKids ? f.Fields[0] : f;
                    // A field that is not an indirect object, or whose widget no page lists, is
                    // skipped because it has no page to place it on.
                    if (wnode.Reference == null || !where.TryGetValue(wnode.Reference.ObjectNumber, out int pi)) continue;
                    var rect = wnode.Elements.GetRectangle("/Rect"); // PDF user space, y-up
                    var pg = doc.Pages[pi];
                    // Divides by the media box and flips y before rotating. On an unrotated
                    // 612×792 page, a rect of x 72–172 and y 700–720 gives top-left (0.118, 0.091)
                    // and bottom-right (0.281, 0.116). Min and Abs keep the size positive when a
                    // rotation swaps the corners.
                    double W = pg.MediaBox.Width, H = pg.MediaBox.Height;
                    var (ax, ay) = ToView(pg, rect.X1 / W, 1 - rect.Y2 / H); // screen space, y-down
                    var (bx, by) = ToView(pg, rect.X2 / W, 1 - rect.Y1 / H);
                    // Checkboxes report "on" or an empty string. Choice and radio values lose PDF
                    // string parentheses and name slashes, so /Yes becomes "Yes", the form Save
                    // writes back.
                    list.Add(new FilesPdfField
                    {
                        Name = name, Kind = kind, Page = pi,
                        X = Math.Min(ax, bx), Y = Math.Min(ay, by),
                        W = Math.Abs(bx - ax), H = Math.Abs(by - ay),
                        Value = f switch
                        {
                            PdfTextField t => t.Text,
                            PdfCheckBoxField c => c.Checked ? "on" : "",
                            _ => f.Value?.ToString()?.Trim('(', ')', '/') ?? ""
                        },
                        Options = f is PdfChoiceField ch ? Choices(ch) : null,
                        Multiline = f is PdfTextField { MultiLine: true } ? true : null
                    });
                }
            }
            // Top-level fields start with an empty prefix, so their names stand alone.
            Walk(doc.AcroForm.Fields, "");
        }
        catch (Exception e) { Log.Warn("pdf fields: " + e.Message); }
        // After a failure the fields collected so far are still returned, with only a log line.
        return new() { Fields = list };
    });
    /// <summary>Export option strings are written three ways — bare strings,
    /// [export value display]-pairs, or per-state [state label]-arrays; take display</summary>
    static List<string> Choices(PdfChoiceField f)
    {
        // A missing /Opt gives an empty list, not null.
        var list = new List<string>();
        var opt = f.Elements.GetArray("/Opt");
        if (opt == null) return list;
        foreach (var o in opt.Elements)
            list.Add(o is PdfArray a && a.Elements.Count > 1 ? a.Elements.GetString(1) : ((o as PdfString)?.Value ?? o.ToString() ?? ""));
        return list;
    }
    /// <summary>PDF user-space (y-up) point → screen-space fraction (y-down, rotation-resolved)</summary>
    static (double, double) ToView(PdfPage p, double x, double y) => (((p.Rotate % 360) + 360) % 360) switch
    {
        90 => (1 - y, x),
        180 => (1 - x, 1 - y),
        270 => (y, 1 - x),
        _ => (x, y)
    };
    /// <summary>Inverse of ToView: screen-space fraction → user-space, width×height
    /// must be the UNROTATED media box</summary>
    static XPoint FromView(int rot, double w, double h, double u, double v) => (((rot % 360) + 360) % 360) switch
    {
        90 => new XPoint(v * w, (1 - u) * h),
        180 => new XPoint((1 - u) * w, (1 - v) * h),
        270 => new XPoint((1 - v) * w, u * h),
        _ => new XPoint(u * w, v * h)
    };
    // ── Save: the staged pipeline (PDFSharp → pixel-burn → PDFSharp) ──────────
    public static async Task<FilesOpResult> Save(FilesPdfSave a)
    {
        // Each save gets its own temp folder for the stage files; the finally block deletes it
        // whether the save succeeds or fails.
        string temp = Path.Combine(Path.GetTempPath(), $"bridge-pdf-{Guid.NewGuid():N}");
        Directory.CreateDirectory(temp);
        try
        {
            string stage1 = Path.Combine(temp, "1.pdf");
            // Stage 1 (PDFSharp): edit + assemble. Redact marks are baked later.
            var redact = new Dictionary<int, List<FilesPdfMark>>();
            // Holds the requested turn for each output page index. The turns are applied only in
            // stage three, so marks are drawn against the page's rotation as it was.
            var turns = new List<int>();
            await Task.Run(() =>
            {
                using (var doc = Read(a.Path, a.Password, PdfDocumentOpenMode.Modify))
                {
                    // order[k] is the source index now at position k, and -1 marks an inserted
                    // blank. Each move on doc.Pages is mirrored here so later lookups stay
                    // correct.
                    var order = Enumerable.Range(0, doc.PageCount).ToList(); // where each source ended
                    // Walks backward so that RemoveAt does not shift indices that are still to be
                    // visited; drops every source page that no spec names.
                    for (int i = order.Count - 1; i >= 0; i--)
                        if (!a.Pages.Any(p => (int)p.Src == order[i]))
                        {
                            doc.Pages.RemoveAt(i);
                            order.RemoveAt(i);
                        }
                    for (int i = 0; i < a.Pages.Count; i++)
                    {
                        var spec = a.Pages[i];
                        // The search starts at i because positions before i are already final. A
                        // source index that was already placed earlier is not found again, so it
                        // gets a blank page, as a negative Src does.
                        int from = spec.Src >= 0 ? order.IndexOf((int)spec.Src, i) : -1;
                        if (from < 0)
                        {
                            // A blank takes the captured size, or 612×792 points (US Letter) when
                            // none was sent.
                            var blank = doc.InsertPage(i);
                            blank.Width = XUnit.FromPoint(spec.W ?? 612);
                            blank.Height = XUnit.FromPoint(spec.H ?? 792);
                            order.Insert(i, -1);
                        }
                        else if (from != i)
                        {
                            // Moves the page from a later position to i and keeps order in step
                            // with it.
                            doc.Pages.MovePage(from, i);
                            int moved = order[from];
                            order.RemoveAt(from);
                            order.Insert(i, moved);
                        }
                        // Rot is recorded by output position, which matches the page index stage
                        // three walks.
                        turns.Add((int)spec.Rot);
                    }
                    // Form values — commit before marks are burned in.
                    if (HasForm(doc) && (a.Fields?.Count ?? 0) > 0)
                    {
                        foreach (var fv in a.Fields!)
                        {
                            // Names are the full dotted names that Fields reported. A failure on
                            // one field is logged and the loop goes on with the rest.
                            var f = doc.AcroForm.Fields[fv.Name];
                            try
                            {
                                switch (f)
                                {
                                    case PdfTextField t: t.Text = fv.Value; break;
                                    case PdfCheckBoxField cb: cb.Checked = fv.Value == "on"; break;
                                    case PdfComboBoxField cbo: cbo.Value = new PdfString(fv.Value); break;
                                    case PdfListBoxField lb: lb.Value = new PdfString(fv.Value); break;
                                    // Radio values are written as PDF names, so the slash that
                                    // Fields trimmed is put back.
                                    case PdfRadioButtonField rb: rb.Value = new PdfName("/" + fv.Value); break;
                                }
                            }
                            catch (Exception e) { Log.Warn("pdf field " + fv.Name + ": " + e.Message); }
                        }
                        // Appearance streams are stale; ask viewers to regenerate them.
                        doc.AcroForm.Elements["/NeedAppearances"] = new PdfBoolean(true);
                    }
                    // Vector marks (sign/cover/shapes/text) → real page content.
                    foreach (var grp in a.Marks.GroupBy(m => (int)m.Page))
                    {
                        // Page numbers refer to the reassembled order, not the source order; marks
                        // outside it are dropped.
                        if (grp.Key < 0 || grp.Key >= doc.Pages.Count) continue;
                        var page = doc.Pages[grp.Key];
                        int rot = page.Rotate;
                        double w = page.MediaBox.Width, h = page.MediaBox.Height;
                        // One unit is a thousandth of the page width as displayed, which is the
                        // media height on 90° or 270° pages. An unrotated letter page gives 0.612
                        // pt, so a size-3 pen is 1.836 pt wide.
                        double unit = (rot % 180 != 0 ? h : w) / 1000.0;
                        // Drawing happens with Rotate cleared so XGraphics uses unrotated
                        // coordinates; FromView maps the shell's rotated fractions into them, and
                        // the page's rotation is restored afterward.
                        page.Rotate = 0;
                        using (var g = XGraphics.FromPdfPage(page))
                        {
                            foreach (var m in grp)
                            {
                                // Redaction boxes are collected per page for stage two and are not
                                // drawn here.
                                if (m.Kind == "redact") { (redact.TryGetValue(grp.Key, out var l) ? l : redact[grp.Key] = new()).Add(m); continue; }
                                if (m.Kind == "comment") continue; // real annotation in stage 3
                                Draw(g, page, m, rot, w, h, unit);
                            }
                        }
                        page.Rotate = rot;
                    }
                    doc.Save(stage1);
                }
            });
            // Stage 2 (only when redactions exist): pixel-burn. WinRT renderer
            // draws the pages as-is, so marks must look final — black boxes
            // (screen shade = print shade) at 200 DPI.
            string stage2 = stage1;
            // With no redactions stage two is skipped, and stage three reads the stage-one file.
            if (redact.Count > 0)
            {
                var pictures = new Dictionary<int, (byte[] png, double wPt, double hPt)>();
                // The stage-one file, with vector marks and form values already in it, is what
                // gets rendered, so those marks appear in the burned image.
                var win = await Pdf.Load(stage1);
                foreach (var (n, marks) in redact)
                {
                    using var page = win.GetPage((uint)n);
                    // page.Size is in 96-per-inch units, so 816 × 72/96 gives 612 pt. scale is
                    // width in inches times 200, so 612 pt gives 1700.
                    double wPt = page.Size.Width * 72 / 96, hPt = page.Size.Height * 72 / 96;
                    double scale = wPt / 72 * 200;
                    // The burned PNG is stored with the page's point size so the replacement page
                    // matches it.
                    pictures[n] = (await Burn(await Pdf.Png(win, n, scale), marks), wPt, hPt);
                }
                stage2 = Path.Combine(temp, "2.pdf");
                await Task.Run(() =>
                {
                    using var doc = PdfReader.Open(stage1, PdfDocumentOpenMode.Modify);
                    foreach (var (i, pic) in pictures)
                    {
                        var src = doc.Pages[i];
                        // Inserting at i and then removing the old page leaves every other index
                        // unchanged, so the next picture's index still points at the right page.
                        var cover = doc.InsertPage(i); // old page moves to i+1 and goes
                        cover.Width = XUnit.FromPoint(pic.wPt);
                        cover.Height = XUnit.FromPoint(pic.hPt);
                        using (var g = XGraphics.FromPdfPage(cover))
                        using (var img = XImage.FromStream(new MemoryStream(pic.png)))
                            g.DrawImage(img, 0, 0, pic.wPt, pic.hPt);
                        // Removing the page drops its content. The form entries still point at its
                        // widgets, so Unlink follows.
                        doc.Pages.Remove(src);
                        // The source's widgets leave the form with it: a field kept there would
                        // keep its value, and through its /P the page under the boxes, in the file.
                        if (HasForm(doc))
                            Unlink(doc.AcroForm.Elements.GetArray("/Fields"), src.Elements.GetArray("/Annots")?.Elements
                                .OfType<PdfReference>().Select(r => r.ObjectNumber).ToHashSet() ?? []);
                    }
                    doc.Save(stage2);
                });
            }
            // Stage 3 (PDFSharp): free-text comments as REAL annotations, page
            // rotation bakes (turn-only pages rotate here), security last.
            string output = Path.Combine(temp, "out.pdf");
            await Task.Run(() =>
            {
                // This opens the stage-one file when no redactions were made.
                using var doc = PdfReader.Open(stage2, PdfDocumentOpenMode.Modify);
                // A comment needs at least one x,y pair for its anchor.
                foreach (var m in a.Marks.Where(m => m.Kind == "comment" && m.Pts?.Count >= 2))
                {
                    if (m.Page < 0 || m.Page >= doc.Pages.Count) continue;
                    var page = doc.Pages[(int)m.Page];
                    double w = page.MediaBox.Width, h = page.MediaBox.Height;
                    // The anchor is mapped with the page's current rotation, which stage three has
                    // not yet changed.
                    var tl = FromView(page.Rotate, w, h, m.Pts![0], m.Pts[1]);
                    var note = new PdfTextAnnotation();
                    note.Contents = m.Text ?? "";
                    note.Title = "Comment";
                    note.Icon = PdfTextAnnotationIcon.Comment;
                    // The y-down anchor is flipped into PDF space so the icon's top-left sits on
                    // the point. With h 792 and y 100, the rectangle spans 672–692.
                    note.Rectangle = new PdfRectangle(new XRect(tl.X, h - tl.Y - 20, 20, 20));
                    page.Annotations.Add(note);
                }
                // Turns are added to the existing rotation and normalized. For example, 270 + 180
                // gives 90. Pages beyond the turns list keep their rotation.
                for (int i = 0; i < doc.Pages.Count && i < turns.Count; i++)
                    if (turns[i] % 360 != 0)
                        doc.Pages[i].Rotate = ((doc.Pages[i].Rotate + turns[i]) % 360 + 360) % 360;
                if (a.Compress == true)
                {
                    // These options only take effect when the document is written by the Save
                    // below.
                    doc.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
                    doc.Options.CompressContentStreams = true;
                    doc.Options.NoCompression = false;
                    doc.Options.UseFlateDecoderForJpegImages = PdfUseFlateDecoderForJpegImages.Automatic;
                }
                // A new password becomes both the user and the owner password. Otherwise the
                // password used to open the file is kept, unless removal was requested.
                if (!string.IsNullOrEmpty(a.NewPassword))
                {
                    doc.SecuritySettings.UserPassword = a.NewPassword;
                    doc.SecuritySettings.OwnerPassword = a.NewPassword;
                }
                else if (!string.IsNullOrEmpty(a.Password) && a.RemovePassword != true)
                {
                    // Keep the original password so the edited doc stays
                    // password-gated without asking the user for anything.
                    doc.SecuritySettings.UserPassword = a.Password;
                    doc.SecuritySettings.OwnerPassword = a.Password;
                }
                doc.Save(output);
            });
            string dir = Path.GetDirectoryName(a.Path)!;
            string final;
            // A copy goes next to the original under a free " (edited).pdf" name. Otherwise the
            // original goes to the recycle bin and the output takes its path.
            if (a.Copy)
                final = FileOps.Free(dir, Path.GetFileNameWithoutExtension(a.Path) + " (edited).pdf");
            else
            {
                RecycleBin.Delete([a.Path]);
                final = a.Path;
            }
            File.Move(output, final);
            // Compress reports the saved file size.
            string label = a.Copy ? "Saved a copy" : "Saved";
            // Only a compressed save reports the size of the saved file.
            if (a.Compress == true) label += " (" + Size(new FileInfo(final).Length) + ")";
            return new() { Ok = true, Label = label, Created = [final] };
        }
        catch (Exception e) { Log.Warn($"pdf save: {e}"); return new() { Ok = false, Error = Errors.Plain(e, "pdf") }; }
        finally { try { Directory.Delete(temp, true); } catch { } }
    }

    /// <summary>Takes the widgets numbered in gone out of a field list, and each field whose
    /// kids were all among them</summary>
    static void Unlink(PdfArray? fields, HashSet<int> gone)
    {
        // Runs backward so RemoveAt does not disturb entries still to be checked. Each entry's
        // /Kids is pruned first, one level at a time. A parent whose two kids were both removed
        // ends with zero kids and is removed too.
        for (int i = (fields?.Elements.Count ?? 0) - 1; i >= 0; i--)
        {
            var r = fields!.Elements[i] as PdfReference;
            var kids = (r?.Value as PdfDictionary)?.Elements.GetArray("/Kids");
            int had = kids?.Elements.Count ?? 0;
            Unlink(kids, gone);
            // Entries that are not references are never removed, and parents that had no kids are
            // removed only when their own number is in gone.
            if (r != null && (gone.Contains(r.ObjectNumber) || had > 0 && kids!.Elements.Count == 0)) fields.Elements.RemoveAt(i);
        }
    }

    /// <summary>
    /// Under 1 MiB the size is shown in whole KB, at least 1, so 300 bytes is "1 KB" and 524288 is
    /// "512 KB". Larger sizes are shown in MB with one decimal, so 1572864 is "1.5 MB".
    /// </summary>
    static string Size(long b) => b < 1 << 20 ? $"{Math.Max(1, b >> 10)} KB" : $"{b / 1048576.0:0.#} MB";

    static XColor Color(string? hex, double alpha = 1)
    {
        // Anything other than six hex digits after the '#' falls back to black. Alpha is scaled
        // and truncated, so 0.38 becomes 96.
        string t = (hex ?? "#000000").TrimStart('#');
        if (t.Length != 6) t = "000000";
        return XColor.FromArgb((int)(alpha * 255), Convert.ToInt32(t[..2], 16), Convert.ToInt32(t[2..4], 16), Convert.ToInt32(t[4..], 16));
    }

    /// <summary>
    /// pts is a flat list of x,y fractions of the displayed page. P(i) reads the pair starting at
    /// i, Rect spans the first two points, and the pen width is Size units but never below 0.5 pt.
    /// </summary>
    static void Draw(XGraphics g, PdfPage pg, FilesPdfMark m, int r0, double w, double h, double unit)
    {
        var pts = m.Pts ?? [];
        XPoint P(int i) => FromView(r0, w, h, pts[i], pts[i + 1]);
        XRect Rect() => new(Math.Min(P(0).X, P(2).X), Math.Min(P(0).Y, P(2).Y), Math.Abs(P(2).X - P(0).X), Math.Abs(P(2).Y - P(0).Y));
        var pen = new XPen(Color(m.Color), Math.Max(.5, m.Size * unit)) { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round };
        switch (m.Kind)
        {
            case "pen" or "sign":
                if (pts.Count < 4) break;
                // Every pair becomes a polyline vertex; an odd trailing value is ignored by the
                // halving.
                g.DrawLines(pen, Enumerable.Range(0, pts.Count / 2).Select(i => P(i * 2)).ToArray());
                break;
            case "highlight":
                if (pts.Count < 4) break;
                // The highlight is a 38%-alpha fill with no outline.
                g.DrawRectangle(new XSolidBrush(Color(m.Color, .38)), Rect());
                break;
            case "rect":
                if (pts.Count < 4) break;
                g.DrawRectangle(pen, Rect());
                break;
            case "ellipse":
                if (pts.Count < 4) break;
                g.DrawEllipse(pen, Rect());
                break;
            case "line" or "arrow":
                if (pts.Count < 4) break;
                var a = P(0); var b = P(2);
                g.DrawLine(pen, a, b);
                if (m.Kind == "arrow")
                {
                    // Each head stroke leaves the tip 0.45 rad (about 26°) off the shaft. The
                    // strokes are as long as four pen widths, but at least 8 pt.
                    double ang = Math.Atan2(b.Y - a.Y, b.X - a.X), head = Math.Max(8, pen.Width * 4);
                    g.DrawLine(pen, b, new XPoint(b.X - head * Math.Cos(ang - .45), b.Y - head * Math.Sin(ang - .45)));
                    g.DrawLine(pen, b, new XPoint(b.X - head * Math.Cos(ang + .45), b.Y - head * Math.Sin(ang + .45)));
                }
                break;
            case "text" or "sign-text" or "cover":
                if (pts.Count < 2) break;
                var tl = P(0);
                if (m.Kind == "cover" && pts.Count >= 4)
                {
                    var r = Rect();
                    // A cover paints a white box, and its text is then anchored at the box's
                    // top-left instead of the first point.
                    g.DrawRectangle(XBrushes.White, r);
                    tl = r.TopLeft;
                }
                if (string.IsNullOrEmpty(m.Text)) break;
                // The font size is Size × unit × 4, at least 4 pt, so size 5 on a letter page is
                // 12.24 pt. Lines are spaced 1.2 times the size apart.
                var font = new XFont(m.Kind == "sign-text" ? "Segoe Script" : "Segoe UI", Math.Max(4, m.Size * unit * 4));
                var lines = m.Text.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                    g.DrawString(lines[i], font, new XSolidBrush(Color(m.Color)),
                        new XPoint(tl.X, tl.Y + i * font.Size * 1.2), XStringFormats.TopLeft);
                break;
        }
    }

    /// <summary>PNG-in → PNG-out with every box filled solid black.</summary>
    static async Task<byte[]> Burn(byte[] png, List<FilesPdfMark> boxes)
    {
        // Loads the PNG into a WinRT stream and rewinds it, so the decoder reads from the start.
        using var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await ms.WriteAsync(png.AsBuffer());
        ms.Seek(0);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(ms);
        // Pixels come back as BGRA with premultiplied alpha, four bytes per pixel in rows.
        var pix = await decoder.GetPixelDataAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            new Windows.Graphics.Imaging.BitmapTransform(), Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        byte[] data = pix.DetachPixelData();
        int width = (int)decoder.PixelWidth, height = (int)decoder.PixelHeight;
        foreach (var m in boxes)
        {
            if (m.Pts == null || m.Pts.Count < 4) continue;
            // Box corners are fractions of the image, and Floor/Ceiling widen the box to cover
            // partly covered pixels. At width 1700, x 0.1–0.2 fills columns 170 through 339. The
            // loops clamp to the image.
            int x0 = (int)Math.Floor(Math.Min(m.Pts[0], m.Pts[2]) * width), x1 = (int)Math.Ceiling(Math.Max(m.Pts[0], m.Pts[2]) * width);
            int y0 = (int)Math.Floor(Math.Min(m.Pts[1], m.Pts[3]) * height), y1 = (int)Math.Ceiling(Math.Max(m.Pts[1], m.Pts[3]) * height);
            for (int y = Math.Max(0, y0); y < Math.Min(height, y1); y++)
                for (int x = Math.Max(0, x0); x < Math.Min(width, x1); x++)
                {
                    int i = (y * width + x) * 4;
                    // Zero color with alpha 255 is opaque black in premultiplied form.
                    data[i] = data[i + 1] = data[i + 2] = 0; data[i + 3] = 255;
                }
        }
        using var mem = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var enc = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, mem);
        enc.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)width, (uint)height, 96, 96, data);
        await enc.FlushAsync();
        // Rewinds the encoded stream and copies it whole into a byte array.
        byte[] buf = new byte[mem.Size];
        mem.Seek(0);
        using var reader = new Windows.Storage.Streams.DataReader(mem);
        await reader.LoadAsync((uint)mem.Size);
        reader.ReadBytes(buf);
        return buf;
    }
    // ── Ops: split inverse, new, combine ─────────────────────────────────────
    public static Task<FilesOpResult> Export(FilesPdfExport a) => Task.Run(() =>
    {
        try
        {
            // Import mode is what PDFsharp needs to copy these pages into new documents.
            using var doc = Read(a.Path, a.Password, PdfDocumentOpenMode.Import);
            string dir = Path.GetDirectoryName(a.Path)!;
            string baseName = Path.GetFileNameWithoutExtension(a.Path);
            var created = new List<string>();
            foreach (var pages in a.Groups)
            {
                using var out_ = new PdfDocument();
                foreach (var n in pages)
                    if (n >= 0 && n < doc.PageCount) out_.AddPage(doc.Pages[(int)n]);
                if (out_.PageCount == 0) continue;
                // The name uses the first and last entries as listed. For example, [2,3,4] gives
                // "pages 3-5", whether or not the group is contiguous.
                string range = pages.Count == 1 ? $"page {pages[0] + 1}" : $"pages {pages[0] + 1}-{pages[^1] + 1}";
                string path = FileOps.Free(dir, baseName + " (" + range + ").pdf");
                out_.Save(path);
                created.Add(path);
            }
            // The result fails only when no group produced a file.
            return new FilesOpResult { Ok = created.Count > 0,
                Label = created.Count == 1 ? "Saved " + Path.GetFileName(created[0]) : $"Saved {created.Count} PDFs", Created = created,
                Error = created.Count == 0 ? "No pages." : null };
        }
        catch (Exception e) { return new FilesOpResult { Ok = false, Error = Errors.Plain(e, "pdf") }; }
    });

    /// <summary>Merge in the order the shell sent; the result is named after the first file</summary>
    public static Task<FilesOpResult> Combine(FilesPaths a) => Task.Run(() =>
    {
        try
        {
            using var doc = new PdfDocument();
            foreach (var f in a.Paths)
            {
                // Files are opened without a password, so a protected file throws. The catch
                // recognizes this by the word in the message.
                using var src = PdfReader.Open(f, PdfDocumentOpenMode.Import);
                foreach (var page in src.Pages) doc.AddPage(page);
            }
            // The output is placed and named after the first path, with a free " (combined).pdf"
            // name.
            string first = a.Paths[0];
            string path = FileOps.Free(Path.GetDirectoryName(first)!, Path.GetFileNameWithoutExtension(first) + " (combined).pdf");
            doc.Save(path);
            return new FilesOpResult { Ok = true, Label = "Saved " + Path.GetFileName(path), Created = [path] };
        }
        catch (Exception e) { return new FilesOpResult { Ok = false,
            Error = e.Message.Contains("password", StringComparison.OrdinalIgnoreCase) ? "A PDF with a password can't be combined." : Errors.Plain(e, "pdf: combine") }; }
    });

    /// <summary>Blank letter-size PDF with a single page</summary>
    public static Task<FilesOpResult> New(FilePath dir) => Task.Run(() =>
    {
        try
        {
            using var doc = new PdfDocument();
            var page = doc.AddPage();
            // 612×792 points is US Letter; the name becomes a free variant of "Untitled.pdf" when
            // one already exists.
            page.Width = XUnit.FromPoint(612);
            page.Height = XUnit.FromPoint(792);
            string path = FileOps.Free(dir.Path, "Untitled.pdf");
            doc.Save(path);
            return new FilesOpResult { Ok = true, Label = "New PDF", Created = [path] };
        }
        catch (Exception e) { return new FilesOpResult { Ok = false, Error = Errors.Plain(e, "pdf") }; }
    });
}
