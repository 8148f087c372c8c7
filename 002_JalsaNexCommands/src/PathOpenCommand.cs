/*
 * Opens an existing directory in the shell's default viewer, using a resolver dedicated to opening
 * directories, and reports success once the process has started.
 */
namespace JalsaNex.Commands;

class PathOpenCommand : Command
{
    string _path;

    public PathOpenCommand(string path, long dt) : base(dt)
    {
        _path = path;
    }

    public override NativeMessaging.Response Execute()
    {
        string safePath = PathGuard.ResolveExistingDirectoryForOpen(_path);
        using System.Diagnostics.Process process = new System.Diagnostics.Process()
        {
            StartInfo = new System.Diagnostics.ProcessStartInfo()
            {
                UseShellExecute = true,
                FileName = safePath
            }
        };
        process.Start();
        return new NativeMessaging.OkResponse();
    }
}
