/*
 * Deletes one file at a path that PathGuard has resolved and validated, and refuses directories;
 * the internal static helper expects a path that is already resolved.
 */
namespace JalsaNex.Commands;

class FileRemoveCommand : Command
{
    string _path;

    public FileRemoveCommand(string path, long dt) : base(dt)
    {
        _path = path;
    }

    public override NativeMessaging.Response Execute()
    {
        RemoveFileIfPresent(PathGuard.ResolveAndValidatePath(_path));
        return new NativeMessaging.OkResponse();
    }

    internal static void RemoveFileIfPresent(string resolvedPath)
    {
        // File.Delete does not remove directories, so a directory path gets its own error; a
        // missing file falls through to File.Delete, which does nothing when the file is absent.
        if (Directory.Exists(resolvedPath))
        {
            throw new IOException(FenvivikConfiguration.LocalizedText.FileExpected);
        }

        File.Delete(resolvedPath);
    }
}
