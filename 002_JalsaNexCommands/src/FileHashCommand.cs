/*
 * Returns the lowercase hex SHA-256 of one existing regular file, together with its size, after
 * the path passes PathGuard; directories and missing paths are rejected.
 */
using System.IO;
using System.Security.Cryptography;
using FenvivikConfiguration;

namespace JalsaNex.Commands;

internal class FileHashCommand(string path, long dt) : Command(dt)
{
    public override Response Execute()
    {
        var resolvedPath = PathGuard.ResolveAndValidatePath(path);
        if (Directory.Exists(resolvedPath))
            throw new IOException(LocalizedText.FileExpected);
        if (!File.Exists(resolvedPath))
            throw new FileNotFoundException(LocalizedText.FileNotFound, resolvedPath);
        return HashFile(resolvedPath);
    }

    internal static FileHashResponse HashFile(string resolvedPath)
    {
        // FileShare.Read lets other readers in but keeps writers out while hashing; Length is read
        // from the same open stream.
        using var stream = new FileStream(resolvedPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return new FileHashResponse(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), stream.Length);
    }
}
