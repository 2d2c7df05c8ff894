using Bridge.Kit;
using Bridge.Kit.Packages;

namespace Bridge.Files;

/// <summary>
/// The entrance. The engine (Bridge.Kit) handles reading messages, writing replies, and
/// IPC. We just add our own features on top.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The shell calls in RecycleBin need a single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) => AppHost.Run(args, () => new BackEnd(), null, null);
}
