/*
 * Deletes a directory and everything beneath it at a PathGuard-validated path.
 */
namespace JalsaNex.Commands;

class PathRemoveCommand : Command
{
    string _path;

    public PathRemoveCommand(string path, long dt) : base(dt)
    {
        _path = path;
    }

    public override NativeMessaging.Response Execute()
    {
        RemoveDirectoryIfPresent(PathGuard.ResolveAndValidatePath(_path));
        return new NativeMessaging.OkResponse();
    }

    internal static void RemoveDirectoryIfPresent(string resolvedPath)
    {
        // A file path is rejected rather than deleted, while a path that does not exist is not an
        // error, so removal succeeds when nothing is there.
        if (File.Exists(resolvedPath))
        {
            throw new IOException(FenvivikConfiguration.LocalizedText.DirectoryExpected);
        }

        if (Directory.Exists(resolvedPath))
        {
            Directory.Delete(resolvedPath, true);
        }
    }
}
