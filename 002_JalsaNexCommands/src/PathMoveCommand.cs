/*
 * Moves a directory to a new path after PathGuard validates both paths. All checks run before
 * anything changes: the source must be a directory, and the target must not exist and must lie
 * outside the source.
 */
namespace JalsaNex.Commands;

class PathMoveCommand : Command
{
    string _source;
    string _target;

    public PathMoveCommand(string source, string target, long dt) : base(dt)
    {
        _source = source;
        _target = target;
    }

    public override NativeMessaging.Response Execute()
    {
        string safeSource = PathGuard.ResolveAndValidatePath(_source);
        string safeTarget = PathGuard.ResolveAndValidatePath(_target);
        if (!Directory.Exists(safeSource))
        {
            throw new DirectoryNotFoundException(FenvivikConfiguration.LocalizedText.DirectoryExpected);
        }

        if (File.Exists(safeTarget) || Directory.Exists(safeTarget))
        {
            throw new IOException(FenvivikConfiguration.LocalizedText.DestinationExists);
        }

        if (PathGuard.IsInside(safeTarget, safeSource))
        {
            throw new IOException(FenvivikConfiguration.LocalizedText.CopyDestinationInsideSource);
        }

        // Creates the target's parent folders first, because Directory.Move needs an existing
        // parent; e.g. moving to /base/new/sub creates /base/new.
        Directory.CreateDirectory(Path.GetDirectoryName(safeTarget)!);
        Directory.Move(safeSource, safeTarget);
        return new NativeMessaging.OkResponse();
    }
}
