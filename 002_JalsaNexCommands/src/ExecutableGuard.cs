using FenvivikConfiguration;

namespace JalsaNex.Commands;

/// <summary>
/// Keeps file-open from handing a program or script to the desktop's default opener, which would
/// run it.
/// </summary>
internal static class ExecutableGuard
{
    /// <summary>
    /// Executable, installer, script and shortcut types of Windows and macOS.
    /// </summary>
    private static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".bat", ".cmd", ".msi", ".msp", ".scr", ".pif", ".cpl", ".hta", ".ps1", ".psm1", ".vbs",
        ".vbe", ".js", ".jse", ".wsf", ".wsh", ".jar", ".lnk", ".reg", ".url", ".scf", ".inf", ".msc",
        ".app", ".command", ".sh", ".tool", ".pkg", ".mpkg", ".terminal", ".scpt", ".workflow"
    };

    private const UnixFileMode AnyExecute = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;

    internal static void EnsureSafeToOpen(string path)
    {
        if (Directory.Exists(path))
            throw new IOException(LocalizedText.FileExpected);
        if (!File.Exists(path))
            throw new FileNotFoundException(LocalizedText.FileNotFound, path);
        // Off Windows the opener starts any file with an execute bit itself.
        if (ExecutableExtensions.Contains(Path.GetExtension(path))
            || !OperatingSystem.IsWindows() && (File.GetUnixFileMode(path) & AnyExecute) != 0)
        {
            throw new UnauthorizedAccessException(LocalizedText.ExecutableRefused);
        }
    }
}
