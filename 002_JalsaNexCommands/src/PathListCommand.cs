/*
 * Lists a directory's entries, or its whole subtree when recursive, as metadata with base-relative
 * paths. Entries are sorted in ordinal order. The listing fails when the path is not a directory
 * or when it grows past a fixed cap.
 */
namespace JalsaNex.Commands;

class PathListCommand : Command
{
    string _path;
    bool _recursive;
    /// <summary>
    /// The entry cap aborts the whole listing instead of truncating it: the 5001st entry throws and
    /// returns nothing.
    /// </summary>
    const int MaximumEntries = 5000;

    public PathListCommand(string path, bool recursive, long dt) : base(dt)
    {
        _path = path;
        _recursive = recursive;
    }

    public override NativeMessaging.Response Execute()
    {
        string fullPath = PathGuard.ResolveForInspection(_path);
        string fullBasePath = PathGuard.GetFullBasePath();
        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException(FenvivikConfiguration.LocalizedText.DirectoryExpected);
        }

        List<PathEntry> entries = new List<PathEntry>();
        SearchOption searchOption = _recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        foreach (string entryPath in Directory.EnumerateFileSystemEntries(fullPath, "*", searchOption))
        {
            if (entries.Count >= MaximumEntries)
            {
                throw new InvalidOperationException(FenvivikConfiguration.LocalizedText.TooManyPathEntries);
            }

            entries.Add(PathMetadata.Create(entryPath, fullBasePath));
        }

        // Enumeration order is not guaranteed, so an ordinal sort gives a case-sensitive,
        // culture-independent order by path.
        entries.Sort((left, right) => StringComparer.Ordinal.Compare(left.Path, right.Path));
        return new PathListResponse(entries);
    }
}
