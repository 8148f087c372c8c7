/*
 * Copies one file after both paths pass PathGuard, refusing a destination that is a directory or,
 * without overwrite, an existing file, and creating missing parent directories first.
 */
using System.IO;
using FenvivikConfiguration;

namespace JalsaNex.Commands;

internal class FileCopyCommand(string source, string target, bool overwrite, long dt) : Command(dt)
{
    public override Response Execute()
    {
        var resolvedSourcePath = PathGuard.ResolveAndValidatePath(source);
        var resolvedDestinationPath = PathGuard.ResolveAndValidatePath(target);
        CopyFile(resolvedSourcePath, resolvedDestinationPath, overwrite);
        return new OkResponse();
    }

    internal static void CopyFile(string resolvedSourcePath, string resolvedDestinationPath, bool overwrite)
    {
        // && binds tighter than ||, so a directory destination is always refused, while an
        // existing file is refused only when overwrite is false.
        if (Directory.Exists(resolvedDestinationPath) || !overwrite && File.Exists(resolvedDestinationPath))
            throw new IOException(LocalizedText.DestinationExists);

        Directory.CreateDirectory(Path.GetDirectoryName(resolvedDestinationPath)!);
        File.Copy(resolvedSourcePath, resolvedDestinationPath, overwrite);
    }
}
