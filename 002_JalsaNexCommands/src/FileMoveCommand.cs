/*
 * Moves a single file without ever replacing anything: the source must be an existing file, the
 * destination must not exist as a file or directory, and missing parent directories are created.
 */
using System.IO;
using FenvivikConfiguration;

namespace JalsaNex.Commands;

internal class FileMoveCommand(string source, string target, long dt) : Command(dt)
{
    public override Response Execute()
    {
        var resolvedSourcePath = PathGuard.ResolveAndValidatePath(source);
        var resolvedDestinationPath = PathGuard.ResolveAndValidatePath(target);
        if (Directory.Exists(resolvedSourcePath))
            throw new IOException(LocalizedText.FileExpected);
        if (!File.Exists(resolvedSourcePath))
            throw new FileNotFoundException(LocalizedText.FileNotFound, resolvedSourcePath);
        if (File.Exists(resolvedDestinationPath) || Directory.Exists(resolvedDestinationPath))
            throw new IOException(LocalizedText.DestinationExists);

        Directory.CreateDirectory(Path.GetDirectoryName(resolvedDestinationPath)!);
        // Passing false makes File.Move fail if a destination appeared after the existence check.
        File.Move(resolvedSourcePath, resolvedDestinationPath, false);
        return new OkResponse();
    }
}
