/*
 * Holds the string name of each Files request, in the dotted files.name form that the switch in
 * BackEnd.Call matches. files.changed is the one that is sent outward through Notify instead of
 * answered. The class extends Bridge.Kit.Ipc.Methods, and its private constructor means it is
 * never instantiated, so its members are used only as constants.
 */
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;

namespace Bridge.Files;

/// <summary>
/// The names Files answers to, and the one it sends when a watched folder changes.
/// </summary>
public sealed class Methods : Bridge.Kit.Ipc.Methods
{
    /// <summary>
    /// Places, List and Search are the only names CallFromPhone lets through.
    /// </summary>
    public const string FilesPlaces = "files.places";
    public const string FilesList = "files.list";
    public const string FilesThumbs = "files.thumbs";
    public const string FilesInfo = "files.info";
    public const string FilesOpen = "files.open";
    public const string FilesReveal = "files.reveal";
    public const string FilesOp = "files.op";
    public const string FilesUndo = "files.undo";
    public const string FilesOpenWith = "files.openWith";
    public const string FilesWatch = "files.watch";
    /// <summary>
    /// Never a case in Call; it names the event raised when a watched path changes.
    /// </summary>
    public const string FilesChanged = "files.changed";
    public const string FilesSearch = "files.search";
    public const string FilesRecycleList = "files.recycleList";
    public const string FilesRecycleRestore = "files.recycleRestore";
    public const string FilesRecycleDelete = "files.recycleDelete";
    public const string FilesRecycleEmpty = "files.recycleEmpty";
    public const string FilesPdf = "files.pdf";
    public const string FilesPdfPage = "files.pdfPage";
    /// <summary>
    /// Set as wallpaper: the only way to FileOps' wallpaper operation, which files.op refuses.
    /// </summary>
    public const string FilesSetWallpaper = "files.setWallpaper";
    public const string FilesSaveImage = "files.saveImage";
    public const string FilesImage = "files.image";
    public const string FilesPdfFields = "files.pdfFields";
    public const string FilesPdfSave = "files.pdfSave";
    public const string FilesPdfExport = "files.pdfExport";
    public const string FilesPdfCombine = "files.pdfCombine";
    public const string FilesNewPdf = "files.newPdf";
    public const string FilesReadText = "files.readText";
    public const string FilesWriteText = "files.writeText";

    /// <summary>
    /// Private so the class serves only as a holder of names.
    /// </summary>
    private Methods()
    {
    }
}
