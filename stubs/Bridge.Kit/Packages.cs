// Stands in for the Bridge engine (Bridge.Kit), which can't be had outside Bridge: the contract a
// back end implements, and the permissions a paired phone can hold.
using System.Text.Json;

namespace Bridge.Kit.Packages;

/// <summary>A back end the engine routes the page's and the phone's calls to.</summary>
public interface IMobileBackEnd
{
    /// <summary>Raised with a method name and its params; the engine sends it on as a notification.</summary>
    event Action<string, object?>? Notify;

    Task<object?> Call(string method, JsonElement? param);

    Task<object?> CallFromPhone(string method, JsonElement? param, IReadOnlyList<string> permissions);
}

public static class Permissions
{
    public const string FilesRead = "files.read";
}
