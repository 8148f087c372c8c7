/*
 * Opens a single file with the operating system's default handler after resolving the requested
 * path through PathGuard and passing it to ExecutableGuard, then reports success.
 */
namespace JalsaNex.Commands;

class FileOpenCommand : Command
{
    string _path;

    public FileOpenCommand(string path, long dt) : base(dt)
    {
        _path = path;
    }

    public override NativeMessaging.Response Execute()
    {
        string safePath = PathGuard.ResolveAndValidatePath(_path);

        ExecutableGuard.EnsureSafeToOpen(safePath);
        using System.Diagnostics.Process process = new System.Diagnostics.Process()
        {
            StartInfo = new System.Diagnostics.ProcessStartInfo() { UseShellExecute = true, FileName = safePath }
        };
        process.Start();
        return new NativeMessaging.OkResponse();
    }

}
