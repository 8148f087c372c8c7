/*
 * Extracts a zip archive into the directory that holds it. ExtractArchive refuses the whole
 * archive up front when the entry count or the declared uncompressed total is over its limit.
 * Otherwise it handles entries one at a time, recording the full name of each skipped or failed
 * entry in the returned ExtractResponse instead of stopping. TryResolveEntry keeps every
 * destination inside that directory and skips Unix symbolic links; ExtractFile writes through a
 * temporary file and checks the byte count.
 */
using System.IO;
using System.IO.Compression;
using FenvivikConfiguration;

namespace JalsaNex.Commands;

internal class FileExtractCommand(string path, bool overwrite, long dt) : Command(dt)
{
    private const int MaximumEntries = 10_000;
    /// <summary>
    /// 1024 × 1024 × 1024 bytes, that is 1 GiB of declared uncompressed data across all entries.
    /// </summary>
    private const long MaximumExtractedBytes = 1024L * 1024 * 1024;

    public override Response Execute()
    {
        var resolvedPath = PathGuard.ResolveAndValidatePath(path);

        if (!File.Exists(resolvedPath))
            throw new FileNotFoundException(LocalizedText.FileNotFound, resolvedPath);

        return ExtractArchive(resolvedPath, overwrite);
    }

    internal static ExtractResponse ExtractArchive(string archivePath, bool overwrite = false)
    {
        var destinationRoot = Path.GetDirectoryName(Path.GetFullPath(archivePath))
            ?? throw new InvalidOperationException(LocalizedText.ConfigurationParentMissing);
        var errors = new List<string>();
        using var archive = ZipFile.OpenRead(archivePath);
        // The sum uses each entry's declared Length; ExtractFile later checks that the decoded
        // bytes match it.
        if (archive.Entries.Count > MaximumEntries
            || archive.Entries.Sum(entry => entry.Length) > MaximumExtractedBytes)
        {
            throw new InvalidDataException(LocalizedText.ArchiveTooLarge);
        }
        foreach (var entry in archive.Entries)
        {
            if (!TryResolveEntry(destinationRoot, entry, out var destination))
            {
                errors.Add(entry.FullName);
                continue;
            }
            try
            {
                // An empty Name means the entry path ends in a separator, so the entry is a
                // directory.
                if (entry.Name.Length == 0)
                {
                    if (File.Exists(destination))
                    {
                        errors.Add(entry.FullName);
                        continue;
                    }

                    Directory.CreateDirectory(destination!);
                    continue;
                }

                // The same rule as the download and copy commands applies: a directory is always
                // refused, and an existing file is refused unless overwrite is set.
                if (Directory.Exists(destination) || !overwrite && File.Exists(destination))
                {
                    errors.Add(entry.FullName);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                ExtractFile(entry, destination!, overwrite);
            }
            catch (IOException)
            {
                errors.Add(entry.FullName);
            }
            catch (UnauthorizedAccessException)
            {
                errors.Add(entry.FullName);
            }
            catch (InvalidDataException)
            {
                // A corrupt entry or one with an unsupported compression method.
                errors.Add(entry.FullName);
            }
        }

        return new ExtractResponse(errors);
    }

    private static void ExtractFile(ZipArchiveEntry entry, string destination, bool overwrite)
    {
        // The entry is written to a temporary file that takes the destination's place only once
        // complete; without overwrite the move fails if a file appeared.
        var temporaryPath =
            Path.Combine(Path.GetDirectoryName(destination)!, $".fenvivik-extract-{Guid.NewGuid():N}.tmp");
        try
        {
            using var source = entry.Open();
            using (var target = new FileStream(
                       temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(target);
                // Damaged data can decode to fewer bytes than the archive declares.
                if (target.Length != entry.Length)
                    throw new InvalidDataException();
                target.Flush(true);
            }
            File.Move(temporaryPath, destination, overwrite);
        }
        finally
        {
            // After a successful move the temporary file is gone and this delete does nothing; on
            // failure it removes the partial file.
            File.Delete(temporaryPath);
        }
    }

    private static bool TryResolveEntry(string destinationRoot, ZipArchiveEntry entry, out string? destination)
    {
        destination = null;
        // An entry with an empty name or marked as a symbolic link is skipped and reported as an
        // error.
        if (string.IsNullOrEmpty(entry.FullName) || IsUnixSymbolicLink(entry))
            return false;
        try
        {
            var relativePath = PathGuard.NormalizeAndValidateRelativePath(entry.FullName);
            var resolvedDestination = Path.GetFullPath(Path.Combine(destinationRoot, relativePath));
            var relative = Path.GetRelativePath(destinationRoot, resolvedDestination);
            // A result of ".." or one starting with "../" lies outside the root; for example, root
            // /data and a destination of /etc/x gives "../etc/x". A rooted result means a
            // different volume.
            if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar)
                || Path.IsPathRooted(relative))
            {
                return false;
            }

            destination = resolvedDestination;
            return true;
        }
        catch (Exception exception) when (exception is InvalidFilenameException
            or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// In zip files made on Unix, the upper 16 bits of ExternalAttributes hold the file mode;
    /// masking with 0xF000 keeps the type bits, and 0xA000 is the symbolic-link type.
    /// </summary>
    private static bool IsUnixSymbolicLink(ZipArchiveEntry entry) =>
        (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000;
}
