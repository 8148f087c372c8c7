/*
 * Exercises each file command end to end. Every test writes files under its own project folder
 * from CreateProject, runs the command by name through Execute with a JSON argument string whose
 * paths are relative to that folder, and then checks the disk or the typed response. The later
 * tests check refusals: an existing target, a folder copied into itself, a symbolic link leading
 * outside, missing saved settings, and a table of malformed paths. For that table, the expected
 * message is built from LocalizedText by reflection.
 */
using System.IO.Compression;
using System.Reflection;
using FenvivikConfiguration;
using JalsaNex;
using JalsaNex.Commands;
using JalsaNex.NativeMessaging;
using Newtonsoft.Json;
using static Fenvivik.Tests.TestEnvironment;

namespace Fenvivik.Tests;

public class CommandTests
{
    /// <summary>
    /// xUnit builds a new instance for every test method, so each test gets a fresh folder and no
    /// files are shared between tests.
    /// </summary>
    private readonly string project = CreateProject();

    private string InProject(string relativePath) => Path.Combine(project, relativePath);

    /// <summary>
    /// Creates any missing parent folders first, so nested relative paths such as src/sub/a.txt
    /// work, and returns the absolute path for assertions. The default text gives a three-byte
    /// file, which the hash, list and info tests count on.
    /// </summary>
    private string Write(string relativePath, string text = "abc")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(InProject(relativePath))!);
        File.WriteAllText(InProject(relativePath), text);
        return InProject(relativePath);
    }

    [Fact]
    public void FileCopyCopiesIntoNewFolders()
    {
        Write("a.txt");

        // Folder b does not exist yet, so this also shows that file-copy creates the target's
        // folders. The source must still be present afterwards.
        Execute("file-copy", """{"source":"a.txt","target":"b/c.txt"}""");

        Assert.Equal("abc", File.ReadAllText(InProject("b/c.txt")));
        Assert.True(File.Exists(InProject("a.txt")));
    }

    [Fact]
    public void PathCopyCopiesTheTree()
    {
        Write("src/sub/a.txt");

        Execute("path-copy", """{"source":"src","target":"dst"}""");

        Assert.Equal("abc", File.ReadAllText(InProject("dst/sub/a.txt")));
    }

    [Fact]
    public void PathCreateMakesNestedFoldersFromEitherSeparator()
    {
        // After JSON unescaping the path is x\y//z/, which mixes a backslash, a doubled slash and
        // a trailing slash. It must still yield exactly three nested folders.
        Execute("path-create", """{"path":"x\\y//z/"}""");

        Assert.True(Directory.Exists(InProject("x/y/z")));
    }

    [Fact]
    public void FileRemoveDeletesTheFile()
    {
        string file = Write("a.txt");

        Execute("file-remove", """{"path":"a.txt"}""");

        Assert.False(File.Exists(file));
    }

    [Fact]
    public void PathRemoveDeletesTheTree()
    {
        Write("dir/sub/a.txt");

        Execute("path-remove", """{"path":"dir"}""");

        Assert.False(Directory.Exists(InProject("dir")));
    }

    [Fact]
    public void FileMoveMovesTheFile()
    {
        string source = Write("a.txt");

        // Folder b is missing here too, so the move has to create it.
        Execute("file-move", """{"source":"a.txt","target":"b/a.txt"}""");

        Assert.False(File.Exists(source));
        Assert.Equal("abc", File.ReadAllText(InProject("b/a.txt")));
    }

    [Fact]
    public void PathMoveMovesTheTree()
    {
        Write("dir/a.txt");

        Execute("path-move", """{"source":"dir","target":"other/dir"}""");

        Assert.False(Directory.Exists(InProject("dir")));
        Assert.True(File.Exists(InProject("other/dir/a.txt")));
    }

    [Fact]
    public void FileHashAnswersSha256AndSize()
    {
        Write("a.txt");

        // The expected digest is the hex SHA-256 of the default text abc, and Size is its three
        // bytes.
        var answer = Assert.IsType<FileHashResponse>(Execute("file-hash", """{"path":"a.txt"}"""));

        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", answer.Hash);
        Assert.Equal(3, answer.Size);
    }

    [Fact]
    public void FileExtractWritesEntriesAndReportsUnreadableOrLeavingOnes()
    {
        Directory.CreateDirectory(InProject("in"));
        // Builds an archive with one stored entry, one compressed entry, a folder entry, a file
        // inside that folder, and an entry whose name climbs out of the extraction folder.
        using (ZipArchive zip = ZipFile.Open(InProject("in/archive.zip"), ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("odd.txt", CompressionLevel.NoCompression).Open()))
                writer.Write("odd");
            using (var writer = new StreamWriter(zip.CreateEntry("short.txt").Open()))
                writer.Write("short");
            // A name ending in a slash marks a folder entry, which carries no data.
            zip.CreateEntry("dir/");
            using (var writer = new StreamWriter(zip.CreateEntry("dir/a.txt").Open()))
                writer.Write("abc");
            using (var writer = new StreamWriter(zip.CreateEntry("../evil.txt").Open()))
                writer.Write("evil");
        }

        // The first entry's compression method becomes one that no reader knows, and the second
        // declares one byte more than its data holds.
        var bytes = File.ReadAllBytes(InProject("in/archive.zip"));
        // Under the ZIP layout the same field is set both in the first local header and in the
        // first central directory record, so the two copies of the entry's metadata agree.
        bytes[8] = bytes[bytes.AsSpan().IndexOf("PK\u0001\u0002"u8) + 10] = 99;
        // LastIndexOf finds the name in the central directory record, the later of its two copies,
        // and the patched size field sits a fixed distance before that name.
        bytes[bytes.AsSpan().LastIndexOf("short.txt"u8) - 22]++;
        File.WriteAllBytes(InProject("in/archive.zip"), bytes);

        // Extraction continues past failures. The answer lists the failed entries in archive
        // order, while the good entries are still written beside the archive under in/.
        var answer = Assert.IsType<ExtractResponse>(Execute("file-extract", """{"path":"in/archive.zip"}"""));

        Assert.Equal(["odd.txt", "short.txt", "../evil.txt"], answer.Errors);
        // The entry whose data falls short must leave no partial file behind.
        Assert.False(File.Exists(InProject("in/short.txt")));
        Assert.Equal("abc", File.ReadAllText(InProject("in/dir/a.txt")));
        // If it were resolved, ../evil.txt would land in the project root, so its absence shows
        // the entry was refused.
        Assert.False(File.Exists(InProject("evil.txt")));
    }

    [Fact]
    public void PathListListsTopOrWholeTree()
    {
        Write("dir/a.txt");
        Write("b.txt");

        // An empty path names the project folder itself.
        var top = Assert.IsType<PathListResponse>(Execute("path-list", """{"path":"","recursive":false}"""));
        var all = Assert.IsType<PathListResponse>(Execute("path-list", """{"path":"","recursive":true}"""));

        // Names come in order, and a folder's contents follow right after it in the recursive
        // listing. Nested paths use the platform separator, which is why Path.Combine builds the
        // expected value.
        Assert.Equal(["b.txt", "dir"], top.Entries.Select(entry => entry.Path));
        Assert.Equal(["b.txt", "dir", Path.Combine("dir", "a.txt")], all.Entries.Select(entry => entry.Path));
        // The first entry is b.txt with its three bytes, and folders report their type as the word
        // directory.
        Assert.Equal(3, all.Entries[0].Size);
        Assert.Equal("directory", all.Entries[1].Type);
    }

    [Fact]
    public void PathInfoDescribesPresentAndMissingPaths()
    {
        Write("a.txt");

        var present = Assert.IsType<PathInfoResponse>(Execute("path-info", """{"path":"a.txt"}"""));
        var missing = Assert.IsType<PathInfoResponse>(Execute("path-info", """{"path":"none.txt"}"""));

        Assert.True(present.Exists);
        // PathEntry is compared by value, so the path, type, size and the file's UTC write time
        // must all match.
        Assert.Equal(new PathEntry("a.txt", "file", 3, File.GetLastWriteTimeUtc(InProject("a.txt"))), present.Entry);
        Assert.False(missing.Exists);
        Assert.Null(missing.Entry);
    }

    [Fact]
    public void CopyWithoutOverwriteKeepsTheExistingFile()
    {
        Write("a.txt");
        Write("b.txt", "kept");

        // file-copy does not overwrite. An existing target raises IOException with the localized
        // text and keeps its content.
        var exception = Assert.Throws<IOException>(() => Execute("file-copy", """{"source":"a.txt","target":"b.txt"}"""));

        Assert.Equal(LocalizedText.DestinationExists, exception.Message);
        Assert.Equal("kept", File.ReadAllText(InProject("b.txt")));
    }

    [Fact]
    public void FolderIsNotCopiedIntoItself()
    {
        Write("src/a.txt");

        // The folder-inside-itself check happens before src/sub is created, so that folder must
        // not exist afterwards.
        var exception = Assert.Throws<IOException>(() => Execute("path-copy", """{"source":"src","target":"src/sub"}"""));

        Assert.Equal(LocalizedText.CopyDestinationInsideSource, exception.Message);
        Assert.False(Directory.Exists(InProject("src/sub")));
    }

    [Fact]
    public void LinkOutOfTheProjectFolderIsRefused()
    {
        string outside = NewFolder();
        File.WriteAllText(Path.Combine(outside, "secret.txt"), "secret");
        // The link lies inside the project but points outside it, so a relative path through the
        // link must still be refused.
        Directory.CreateSymbolicLink(InProject("link"), outside);

        var exception = Assert.Throws<UnauthorizedAccessException>(() => Execute("file-hash", """{"path":"link/secret.txt"}"""));

        Assert.Equal(LocalizedText.OutsideBasePath("link/secret.txt"), exception.Message);
    }

    [Fact]
    public void FileOperationsWaitForSavedSettings()
    {
        // With the saved settings file gone, even a command that needs no existing file fails with
        // its own exception type.
        File.Delete(ConfigStore.ConfigPath);

        var exception = Assert.Throws<ProjectFolderNotConfiguredException>(() => Execute("path-create", """{"path":"x"}"""));

        Assert.Equal(LocalizedText.ProjectFolderNotConfigured, exception.Message);
    }

    /// <summary>
    /// Each row pairs a bad path with the name of the LocalizedText member whose text the refusal
    /// carries. The rows cover an empty path, forbidden prefixes, absolute paths, bad characters, a
    /// dot element, a trailing dot or space, reserved names, a 256-character element and a lone
    /// surrogate.
    /// </summary>
    public static TheoryData<string, string> BrokenPaths => new()
    {
        { "", nameof(LocalizedText.EmptyPath) },
        { @"\\?\C:\x", nameof(LocalizedText.DisallowedPathPrefix) },
        { "~/x", nameof(LocalizedText.DisallowedPathPrefix) },
        { "/etc/passwd", nameof(LocalizedText.AbsolutePath) },
        { @"C:\x", nameof(LocalizedText.AbsolutePath) },
        { "a/b:c", nameof(LocalizedText.ColonInPath) },
        { "a/b?c", nameof(LocalizedText.InvalidWindowsCharacter) },
        { "a/../b", nameof(LocalizedText.DotPathElement) },
        { "a/b. ", nameof(LocalizedText.InvalidTrailingCharacter) },
        { "a/com1.txt", nameof(LocalizedText.ReservedDeviceName) },
        { "$Extend/x", nameof(LocalizedText.ReservedWindowsMetadataName) },
        { "a/._b", nameof(LocalizedText.ReservedMacMetadataName) },
        { "a/" + new string('b', 256), nameof(LocalizedText.PathElementTooLong) },
        { "a/b\uD800", nameof(LocalizedText.InvalidUnicodeFilename) },
    };

    /// <summary>
    /// DisableDiscoveryEnumeration keeps xUnit from listing the rows one by one at discovery.
    /// </summary>
    [Theory]
    [MemberData(nameof(BrokenPaths), DisableDiscoveryEnumeration = true)]
    public void PathRulesRefuseWithTheirMessage(string path, string rule)
    {
        // Members whose message names the path are methods, so they are invoked with that path. A
        // member that is not a method falls back to EmptyPath. Single requires each name to match
        // exactly one member.
        string expected = typeof(LocalizedText).GetMember(rule).Single() is MethodInfo method
            ? (string)method.Invoke(null, [path])!
            : LocalizedText.EmptyPath;

        var exception = Assert.Throws<InvalidFilenameException>(
            () => Execute("path-create", $$"""{"path":{{JsonConvert.SerializeObject(path)}}}"""));

        Assert.Equal(expected, exception.Message);
    }
}
