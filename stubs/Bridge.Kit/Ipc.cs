// Stands in for the maker's Bridge kit: what every IPC message is read and written with.
using System.Text.Json;

namespace Bridge.Kit.Ipc;

public static class Rpc
{
    /// Every message is read and written with these.
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}

/// A failure whose message goes to the caller as it is.
public sealed class Plain(string message) : Exception(message);

/// A plain yes or no.
public sealed class Ack
{
    public bool Ok { get; set; }
}

/// The base of a back end's method names.
public abstract class Methods;
