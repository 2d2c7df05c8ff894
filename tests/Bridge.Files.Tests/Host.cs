using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Bridge.Kit.Ipc;

// One HOME, one Recycle Bin and one undo history per machine: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bridge.Files.Tests;

/// <summary>
/// The tests' own HOME on the fixed drive (with ~/.fonts/arial.ttf), stubs/bin first on PATH, and
/// calls made the way the engine makes them.
/// </summary>
static class Host
{
    public static string Home { get; } = Path.Combine(AppContext.BaseDirectory, "home");

    [ModuleInitializer]
    internal static void Start()
    {
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
        Directory.CreateDirectory(Path.Combine(Home, ".fonts"));
        File.CreateSymbolicLink(Path.Combine(Home, ".fonts", "arial.ttf"), "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
        var top = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(top, "stubs", "bin"))) top = Path.GetDirectoryName(top.TrimEnd('/'))!;
        // Set for .NET and for the shell32 stand-in, which reads the native environment.
        Set("HOME", Home);
        Set("PATH", Path.Combine(top, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    static void Set(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, value);
        setenv(name, value, 1);
    }

    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    /// <summary>A fresh empty folder under HOME.</summary>
    public static string NewDir() => Directory.CreateDirectory(Path.Combine(Home, "t", Guid.NewGuid().ToString("N")[..8])).FullName;

    static JsonElement? Json(object? value) => value is null ? null : JsonSerializer.SerializeToElement(value, Rpc.Json);

    /// <summary>A call from the page, its params and answer as JSON.</summary>
    public static async Task<JsonElement> Call(this BackEnd b, string method, object? param = null) =>
        JsonSerializer.SerializeToElement(await b.Call(method, Json(param)), Rpc.Json);

    /// <summary>A files.op call.</summary>
    public static Task<JsonElement> Op(this BackEnd b, string op, string[] paths, string? dest = null, string? name = null) =>
        b.Call("files.op", new { op, paths, dest, name });

    /// <summary>A call from the phone with the given permissions.</summary>
    public static async Task<JsonElement> Phone(this BackEnd b, string method, object? param, params string[] permissions) =>
        JsonSerializer.SerializeToElement(await b.CallFromPhone(method, Json(param), permissions), Rpc.Json);
}
