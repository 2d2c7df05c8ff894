// Stands in for the Bridge engine (Bridge.Kit), which can't be had outside Bridge: the shared
// method names, the wire's JSON settings and the plain acknowledgement.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bridge.Kit.Ipc;

/// <summary>The method names every back end shares; a back end's own names derive from it.</summary>
public class Methods
{
    public const string SearchQuery = "search.query";
    public const string SearchOpen = "search.open";

    protected Methods()
    {
    }
}

public static class Rpc
{
    /// <summary>camelCase, read case-insensitively, nulls left out when writing.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

public sealed class Ack
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
}
