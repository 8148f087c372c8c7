using System.Text;
using FenvivikConfiguration;

namespace JalsaNex.Commands;

/// <summary>
/// A path that breaks one of PathGuard's name rules; the message names the rule.
/// </summary>
internal sealed class InvalidFilenameException(string message) : Exception(message);

/// <summary>
/// The path rules of every file command. Paths are relative to the project folder, and the same
/// names are refused on every OS, so a path accepted here is valid on Windows and macOS too.
/// </summary>
internal static class PathGuard
{
    private const int MaximumNameLength = 255;
    /// <summary>
    /// How many links one resolution follows before it gives up, as a guard against link loops.
    /// </summary>
    private const int MaximumLinkHops = 40;

    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private static readonly HashSet<string> ReservedDeviceNames = new[] { "CON", "PRN", "AUX", "NUL" }
        .Concat(Enumerable.Range(1, 9).SelectMany(number => new[] { $"COM{number}", $"LPT{number}" }))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// NTFS keeps its own metadata files under these names in the volume root and in $Extend.
    /// </summary>
    private static readonly HashSet<string> WindowsMetadataNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "$MFT", "$MFTMirr", "$LogFile", "$Volume", "$AttrDef", "$Bitmap", "$Boot", "$BadClus", "$Secure",
        "$UpCase", "$Extend", "$Quota", "$ObjId", "$Reparse", "$RmMetadata", "$Repair", "$Tops", "$TxfLog",
        "$Txf", "$UsnJrnl", "$Deleted"
    };

    /// <summary>
    /// Names that macOS creates for its own bookkeeping; AppleDouble files ("._name") are matched
    /// by their prefix.
    /// </summary>
    private static readonly HashSet<string> MacMetadataNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".DS_Store", ".Trashes", ".Spotlight-V100", ".fseventsd", ".DocumentRevisions-V100", ".TemporaryItems",
        ".VolumeIcon.icns", ".apdisk", ".AppleDouble", ".AppleDB", ".AppleDesktop", ".com.apple.timemachine.donotpresent"
    };

    /// <summary>
    /// File operations refuse to run until settings were saved.
    /// </summary>
    internal static string GetFullBasePath() =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(ConfigStore.LoadForFileOperations().BasePath));

    /// <summary>
    /// Checks a path relative to the project folder name by name, and returns it with '/' and '\'
    /// both turned into the platform's separator, with no empty names and no trailing separator.
    /// </summary>
    internal static string NormalizeAndValidateRelativePath(string path)
    {
        string backslashed = path.Replace('/', '\\');
        // Device and long-path namespaces (\\?\, \\.\, \??\) and home-relative paths.
        if (backslashed.StartsWith(@"\\?\", StringComparison.Ordinal)
            || backslashed.StartsWith(@"\\.\", StringComparison.Ordinal)
            || backslashed.StartsWith(@"\??\", StringComparison.Ordinal)
            || path.StartsWith('~'))
        {
            throw new InvalidFilenameException(LocalizedText.DisallowedPathPrefix(path));
        }
        if (backslashed.StartsWith('\\')
            || path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':'
            || Path.IsPathRooted(path))
        {
            throw new InvalidFilenameException(LocalizedText.AbsolutePath(path));
        }
        try
        {
            // The strict encoder throws on malformed UTF-16 such as a lone surrogate.
            StrictUtf8.GetByteCount(path);
        }
        catch (EncoderFallbackException)
        {
            throw new InvalidFilenameException(LocalizedText.InvalidUnicodeFilename(path));
        }

        string[] names = backslashed.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (names.Length == 0)
        {
            throw new InvalidFilenameException(LocalizedText.EmptyPath);
        }
        foreach (string name in names)
        {
            ValidateName(name, path);
        }
        return string.Join(Path.DirectorySeparatorChar, names);
    }

    private static void ValidateName(string name, string path)
    {
        if (name.Contains(':'))
            throw new InvalidFilenameException(LocalizedText.ColonInPath(path));
        if (name.Any(character => char.IsControl(character) || character is '<' or '>' or '"' or '|' or '?' or '*'))
            throw new InvalidFilenameException(LocalizedText.InvalidWindowsCharacter(path));
        if (name is "." or "..")
            throw new InvalidFilenameException(LocalizedText.DotPathElement(path));
        if (name.StartsWith(' ') || name.EndsWith(' ') || name.EndsWith('.'))
            throw new InvalidFilenameException(LocalizedText.InvalidTrailingCharacter(path));
        // Windows ignores the extension and trailing spaces when it matches device names.
        int extension = name.IndexOf('.');
        if (ReservedDeviceNames.Contains((extension < 0 ? name : name[..extension]).TrimEnd(' ')))
            throw new InvalidFilenameException(LocalizedText.ReservedDeviceName(path));
        if (WindowsMetadataNames.Contains(name))
            throw new InvalidFilenameException(LocalizedText.ReservedWindowsMetadataName(path));
        if (MacMetadataNames.Contains(name) || name.StartsWith("._", StringComparison.Ordinal))
            throw new InvalidFilenameException(LocalizedText.ReservedMacMetadataName(path));
        if (name.Length > MaximumNameLength)
            throw new InvalidFilenameException(LocalizedText.PathElementTooLong(path));
    }

    /// <summary>
    /// The checked path joined to the project folder, as a full path. It may not exist yet, but
    /// none of its parts that exist may lead out of the project folder through a link.
    /// </summary>
    internal static string ResolveAndValidatePath(string path) => Resolve(path, GetFullBasePath());

    /// <summary>
    /// As ResolveAndValidatePath, except that an empty path names the project folder itself.
    /// </summary>
    internal static string ResolveForInspection(string path) =>
        path.Length == 0 ? GetFullBasePath() : ResolveAndValidatePath(path);

    /// <summary>
    /// An existing folder inside the project folder, reached through no symbolic link or junction.
    /// </summary>
    internal static string ResolveExistingDirectoryForOpen(string path)
    {
        string fullBasePath = GetFullBasePath();
        string fullPath = Resolve(path, fullBasePath);
        if (!Directory.Exists(fullPath))
            throw new DirectoryNotFoundException(LocalizedText.DirectoryExpected);
        if (PartsBelow(fullBasePath, fullPath).Any(part => new DirectoryInfo(part).LinkTarget is not null))
            throw new UnauthorizedAccessException(LocalizedText.LinkedDirectoryRefused);
        return fullPath;
    }

    internal static string ToBaseRelativePath(string fullPath, string fullBasePath)
    {
        string relativePath = Path.GetRelativePath(fullBasePath, fullPath);
        // The project folder itself is reported as the empty path that names it.
        return relativePath == "." ? "" : relativePath;
    }

    private static string Resolve(string path, string fullBasePath)
    {
        string fullPath = Path.GetFullPath(Path.Combine(fullBasePath, NormalizeAndValidateRelativePath(path)));
        if (!StaysInside(fullPath, fullBasePath, MaximumLinkHops))
            throw new UnauthorizedAccessException(LocalizedText.OutsideBasePath(path));
        return fullPath;
    }

    /// <summary>
    /// Follows the links among the parts of fullPath below the project folder, one hop at a time,
    /// and tells whether every target still lies inside it.
    /// </summary>
    private static bool StaysInside(string fullPath, string fullBasePath, int hopsLeft)
    {
        if (!IsInside(fullPath, fullBasePath))
            return false;
        foreach (string part in PartsBelow(fullBasePath, fullPath))
        {
            FileSystemInfo info = Directory.Exists(part) ? new DirectoryInfo(part) : new FileInfo(part);
            if (info.LinkTarget is not { } linkTarget)
                continue;
            if (hopsLeft == 0)
                return false;
            string target = Path.GetFullPath(linkTarget, Path.GetDirectoryName(part)!);
            return StaysInside(Path.GetFullPath(Path.Combine(target, Path.GetRelativePath(part, fullPath))), fullBasePath, hopsLeft - 1);
        }
        return true;
    }

    internal static bool IsInside(string fullPath, string fullBasePath)
    {
        string relativePath = Path.GetRelativePath(fullBasePath, fullPath);
        return relativePath == "."
            || !Path.IsPathRooted(relativePath)
            && relativePath != ".."
            && !relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Each path from the first name below the project folder down to fullPath, which lies inside
    /// it.
    /// </summary>
    private static IEnumerable<string> PartsBelow(string fullBasePath, string fullPath)
    {
        string relativePath = Path.GetRelativePath(fullBasePath, fullPath);
        if (relativePath == ".")
            yield break;
        string part = fullBasePath;
        foreach (string name in relativePath.Split(Path.DirectorySeparatorChar))
        {
            part = Path.Combine(part, name);
            yield return part;
        }
    }
}
