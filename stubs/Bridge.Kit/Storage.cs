// Stands in for the Bridge engine (Bridge.Kit), which can't be had outside Bridge: plain errors,
// the log, file-name rules and Bridge's own folders.
namespace Bridge.Kit.Storage;

/// <summary>An error whose message is a sentence the user reads as it is.</summary>
public sealed class Plain(string message) : Exception(message);

public static class Log
{
    public static void Warn(string message) => Console.Error.WriteLine("warn: " + message);
}

public static class Errors
{
    /// <summary>Logs the exception under its context and returns the sentence the user reads.</summary>
    public static string Plain(Exception e, string context)
    {
        Log.Warn($"{context}: {e}");
        return Message(e);
    }

    /// <summary>The sentence for an exception, without logging it.</summary>
    public static string Message(Exception e) => e switch
    {
        Storage.Plain => e.Message,
        UnauthorizedAccessException => "Bridge can't get to that (no access).",
        FileNotFoundException or DirectoryNotFoundException => "That isn't there anymore.",
        IOException => e.Message,
        _ => "Something went wrong. Try again.",
    };
}

public static class Names
{
    static readonly char[] Bad = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];
    static readonly HashSet<string> Devices = new(StringComparer.OrdinalIgnoreCase) { "CON", "PRN", "AUX", "NUL" };

    /// <summary>Why a file name can't be used, or null when it can.</summary>
    public static string? Problem(string name) =>
        string.IsNullOrWhiteSpace(name) ? "A name can't be empty."
        : name.IndexOfAny(Bad) >= 0 ? "A name can't contain any of these: \\ / : * ? \" < > |"
        : name.EndsWith('.') || name.EndsWith(' ') ? "A name can't end with a dot or a space."
        : Reserved(name) ? $"\"{name}\" is a name Windows keeps for itself."
        : name.Length > 255 ? "That name is too long."
        : null;

    /// <summary>A device name (CON, PRN, AUX, NUL, COM1-9, LPT1-9), with or without an extension.</summary>
    public static bool Reserved(string segment)
    {
        var stem = segment.Split('.')[0].TrimEnd();
        return Devices.Contains(stem) || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
            || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && stem[3] is >= '1' and <= '9');
    }
}

public static class Paths
{
    /// <summary>Where Bridge keeps the pictures it shows as wallpaper.</summary>
    public static string WallpaperFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "Bridge", "Wallpapers");
}
