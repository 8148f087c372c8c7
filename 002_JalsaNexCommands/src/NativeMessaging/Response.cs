using Newtonsoft.Json;

namespace JalsaNex.NativeMessaging;

/// <summary>
/// The body of every answer frame, serialized with camelCase names and success first:
/// {"success":true}.
/// </summary>
internal class Response(bool success)
{
    [JsonProperty(Order = -2)]
    public bool Success { get; } = success;
}

internal class OkResponse() : Response(true);

internal class PingResponse() : Response(true);

/// <summary>
/// Errors holds the names of the entries that were not extracted; the others were.
/// </summary>
internal class ExtractResponse(IReadOnlyList<string> errors) : Response(true)
{
    public IReadOnlyList<string> Errors { get; } = errors;
}
