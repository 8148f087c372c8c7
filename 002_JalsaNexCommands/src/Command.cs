/*
 * Turns a command name and a JSON argument object into a concrete Command subclass whose Execute
 * produces a Response. ToCommand parses the arguments and rejects duplicate keys. It then adds the
 * name and timestamp as "cmd" and "dt", defaults "overwrite" to false for the four transfer
 * commands, and for file-download replaces "url" with the resolved URL. Deserialize then requires
 * exactly the listed properties with the expected JSON types before Newtonsoft binds them to the
 * subclass constructor.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenvivikConfiguration;

namespace JalsaNex.Commands;

internal abstract class Command
{
    public abstract Response Execute();

    protected Command(long dt)
    {
        Timestamp = dt;
        // Timestamp is read as Unix seconds, so 0 gives 1970-01-01 00:00 UTC; a value outside the
        // supported range makes FromUnixTimeSeconds throw.
        TimestampUtc = DateTimeOffset.FromUnixTimeSeconds(Timestamp).UtcDateTime;
    }

    public long Timestamp { get; }
    public DateTime TimestampUtc { get; }

    public static Command ToCommand(string commandName, string argumentJson, long timestamp, string? resolvedUrl = null)
    {
        var data = JObject.Parse(argumentJson, new JsonLoadSettings
        {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
        });

        // JObject.Add throws when the name already exists, so an argument object that supplies its
        // own "cmd" or "dt" is rejected here.
        data.Add("cmd", commandName);
        data.Add("dt", timestamp);
        if (commandName is "file-copy" or "path-copy" or "file-download" or "file-extract")
            data["overwrite"] ??= false;
        if (commandName == "file-download")
        {
            if (string.IsNullOrEmpty(resolvedUrl))
                throw new JsonException(LocalizedText.InvalidNativeFrame);
            // Any "url" the caller supplied is replaced, so only the resolved URL reaches
            // FileDownloadCommand.
            data["url"] = resolvedUrl;
        }

        return commandName switch
        {
            "ping" => Deserialize<PingCommand>(data, "cmd", "dt"),
            "file-copy" => Deserialize<FileCopyCommand>(data, "cmd", "source", "target", "overwrite", "dt"),
            "path-copy" => Deserialize<PathCopyCommand>(data, "cmd", "source", "target", "overwrite", "dt"),
            "path-create" => Deserialize<PathCreateCommand>(data, "cmd", "path", "dt"),
            "path-open" => Deserialize<PathOpenCommand>(data, "cmd", "path", "dt"),
            "file-open" => Deserialize<FileOpenCommand>(data, "cmd", "path", "dt"),
            "file-download" => Deserialize<FileDownloadCommand>(data, "cmd", "url", "target", "sessionId", "overwrite", "dt"),
            "file-remove" => Deserialize<FileRemoveCommand>(data, "cmd", "path", "dt"),
            "path-remove" => Deserialize<PathRemoveCommand>(data, "cmd", "path", "dt"),
            "file-extract" => Deserialize<FileExtractCommand>(data, "cmd", "path", "overwrite", "dt"),
            "path-list" => Deserialize<PathListCommand>(data, "cmd", "path", "recursive", "dt"),
            "path-info" => Deserialize<PathInfoCommand>(data, "cmd", "path", "dt"),
            "file-move" => Deserialize<FileMoveCommand>(data, "cmd", "source", "target", "dt"),
            "path-move" => Deserialize<PathMoveCommand>(data, "cmd", "source", "target", "dt"),
            "file-hash" => Deserialize<FileHashCommand>(data, "cmd", "path", "dt"),
            _ => throw new Exception(LocalizedText.UnknownCommand(commandName))
        };
    }

    private static T Deserialize<T>(
        JObject value,
        params string[] allowedProperties) where T : Command
    {
        // The property list is both an allow-list and a required-list: an extra key or a missing
        // one fails the whole frame.
        var allowed = new HashSet<string>(allowedProperties, StringComparer.Ordinal);
        if (value.Properties().Any(property => !allowed.Contains(property.Name))
            || allowed.Any(name => value[name] is null))
        {
            throw new JsonException(LocalizedText.InvalidNativeFrame);
        }
        // Every listed property except "dt", "recursive" and "overwrite" must be a JSON string;
        // "dt" is not type-checked here because ToCommand inserted it as a number.
        foreach (var name in allowed.Where(name => name is not ("dt" or "recursive" or "overwrite")))
            RequireString(value, name);
        if (allowed.Contains("recursive"))
        {
            if (value["recursive"]?.Type != JTokenType.Boolean)
                throw new JsonException(LocalizedText.InvalidNativeFrame);
        }

        if (allowed.Contains("overwrite"))
        {
            if (value["overwrite"]?.Type != JTokenType.Boolean)
                throw new JsonException(LocalizedText.InvalidNativeFrame);
        }

        return value.ToObject<T>() ?? throw new JsonException(LocalizedText.InvalidNativeFrame);
    }

    /// <summary>
    /// Throws unless the property is a JSON string; callers here use it only as a check and discard
    /// the returned value.
    /// </summary>
    private static string RequireString(JObject value, string name) =>
        value[name]?.Type == JTokenType.String
            ? value[name]!.Value<string>()!
            : throw new JsonException(LocalizedText.InvalidNativeFrame);
}
