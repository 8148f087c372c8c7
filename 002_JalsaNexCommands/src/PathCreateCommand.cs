/*
 * Creates a directory and any missing parents at a PathGuard-validated path; a directory that
 * already exists still yields success.
 */
namespace JalsaNex.Commands;

class PathCreateCommand : Command
{
    string _path;

    public PathCreateCommand(string path, long dt) : base(dt)
    {
        _path = path;
    }

    public override NativeMessaging.Response Execute()
    {
        Directory.CreateDirectory(PathGuard.ResolveAndValidatePath(_path));
        return new NativeMessaging.OkResponse();
    }
}
