/*
 * Reports whether a path exists and, if it does, gives its metadata relative to the base path,
 * resolving through ResolveForInspection rather than the validating resolver.
 */
namespace JalsaNex.Commands;

class PathInfoCommand : Command
{
    string _path;

    public PathInfoCommand(string path, long dt) : base(dt)
    {
        _path = path;
    }

    public override NativeMessaging.Response Execute()
    {
        string fullPath = PathGuard.ResolveForInspection(_path);
        string fullBasePath = PathGuard.GetFullBasePath();
        // A missing path is a normal answer rather than an error: the response is false with no
        // metadata.
        if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
        {
            return new PathInfoResponse(false, null);
        }

        return new PathInfoResponse(true, PathMetadata.Create(fullPath, fullBasePath));
    }
}
