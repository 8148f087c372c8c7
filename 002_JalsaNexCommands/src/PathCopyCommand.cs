/*
 * Copies a whole directory tree to another location after PathGuard resolves and validates both
 * paths. CopyDirectory checks every conflict before it writes anything. The source must be a
 * directory, and the destination must not be a file or lie inside the source. No target may clash
 * in kind or, without overwrite, already exist. Only then does it build the folders and copy the
 * files.
 */
namespace JalsaNex.Commands;

class PathCopyCommand : Command
{
    string _source;
    string _target;
    bool _overwrite;

    public PathCopyCommand(string source, string target, bool overwrite, long dt) : base(dt)
    {
        _source = source;
        _target = target;
        _overwrite = overwrite;
    }

    public override NativeMessaging.Response Execute()
    {
        string safeSource = PathGuard.ResolveAndValidatePath(_source);
        string safeTarget = PathGuard.ResolveAndValidatePath(_target);
        CopyDirectory(safeSource, safeTarget, _overwrite);
        return new NativeMessaging.OkResponse();
    }

    internal static void CopyDirectory(string resolvedSource, string destination, bool overwrite)
    {
        if (!Directory.Exists(resolvedSource))
        {
            throw new DirectoryNotFoundException(FenvivikConfiguration.LocalizedText.DirectoryExpected);
        }

        if (File.Exists(destination))
        {
            throw new IOException(FenvivikConfiguration.LocalizedText.DirectoryExpected);
        }

        // Copying a tree into itself is rejected, e.g. a source of /base/a with a destination of
        // /base/a/b.
        if (PathGuard.IsInside(destination, resolvedSource))
        {
            throw new IOException(FenvivikConfiguration.LocalizedText.CopyDestinationInsideSource);
        }

        // Both lists are taken once, before any write, so the checks and the copy walk the same
        // snapshot and never pick up newly created entries.
        string[] directories = Directory.GetDirectories(resolvedSource, "*", SearchOption.AllDirectories);
        string[] files = Directory.GetFiles(resolvedSource, "*", SearchOption.AllDirectories);
        foreach (string directory in directories)
        {
            // Each entry maps by its relative path, e.g. a source of /s with an entry of /s/x/y
            // gives destination/x/y.
            string targetDirectory = Path.Combine(destination, Path.GetRelativePath(resolvedSource, directory));
            if (File.Exists(targetDirectory))
            {
                throw new IOException(FenvivikConfiguration.LocalizedText.DestinationExists);
            }
        }

        foreach (string sourcePath in files)
        {
            string targetPath = Path.Combine(destination, Path.GetRelativePath(resolvedSource, sourcePath));
            // A file may never replace a directory, even when overwrite is set.
            if (Directory.Exists(targetPath) || (!overwrite && File.Exists(targetPath)))
            {
                throw new IOException(FenvivikConfiguration.LocalizedText.DestinationExists);
            }
        }

        // Folders are created before files so that empty subfolders are copied too; creating a
        // folder that already exists changes nothing.
        Directory.CreateDirectory(destination);
        foreach (string directory in directories)
        {
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(resolvedSource, directory)));
        }

        foreach (string sourcePath in files)
        {
            string targetPath = Path.Combine(destination, Path.GetRelativePath(resolvedSource, sourcePath));
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            // With overwrite false, File.Copy still throws if a target file appeared after the
            // checks above.
            File.Copy(sourcePath, targetPath, overwrite);
        }
    }
}
