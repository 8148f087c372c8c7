/*
 * Builds one PathEntry for a file or a directory, holding its path relative to the base, a kind
 * string, a size for files only, and the last write time in UTC.
 */
namespace JalsaNex.Commands;

static class PathMetadata
{
    internal static PathEntry Create(string fullPath, string fullBasePath)
    {
        if (Directory.Exists(fullPath))
        {
            DirectoryInfo directory = new DirectoryInfo(fullPath);
            return new PathEntry(
                PathGuard.ToBaseRelativePath(fullPath, fullBasePath),
                "directory",
                null,
                directory.LastWriteTimeUtc);
        }

        // Anything that is not a directory is treated as a file; for a path that does not exist,
        // FileInfo.Length throws.
        FileInfo file = new FileInfo(fullPath);
        return new PathEntry(
            PathGuard.ToBaseRelativePath(fullPath, fullBasePath),
            "file",
            file.Length,
            file.LastWriteTimeUtc);
    }
}
