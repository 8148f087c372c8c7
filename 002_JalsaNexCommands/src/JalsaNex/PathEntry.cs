/*
 * Response payloads for path listings, path info, file hashes and errors. Each success type passes
 * true to the Response base; ErrorResponse passes false and carries the exception class name and
 * message.
 */
using System.IO;
using FenvivikConfiguration;

namespace JalsaNex;

internal sealed record PathEntry(string Path, string Type, long? Size, DateTime LastModifiedUtc);

internal class PathListResponse(IReadOnlyList<PathEntry> entries) : Response(true)
{
    public IReadOnlyList<PathEntry> Entries { get; } = entries;
}

internal class PathInfoResponse(bool exists, PathEntry? entry) : Response(true)
{
    public bool Exists { get; } = exists;
    public PathEntry? Entry { get; } = entry;
}

internal class FileHashResponse(string hash, long size) : Response(true)
{
    /// <summary>
    /// The name is fixed because FileHashCommand.HashFile always computes SHA-256.
    /// </summary>
    public string Algorithm => "SHA-256";
    public string Hash { get; } = hash;
    public long Size { get; } = size;
}

internal class ErrorResponse(string exceptionClass, string errorMessage) : Response(false)
{
    public string ExceptionClass { get; } = exceptionClass;
    public string ErrorMessage { get; } = errorMessage;
}
