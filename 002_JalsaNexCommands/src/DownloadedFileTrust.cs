using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using FenvivikConfiguration;

namespace JalsaNex.Commands;

/// <summary>
/// Marks a downloaded file as coming from the internet, so the OS warns before it is opened.
/// </summary>
internal static class DownloadedFileTrust
{
    internal static void Mark(string path, Uri uri)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The mark of the web: zone 3 is the Internet zone.
                File.WriteAllText(path + ":Zone.Identifier", $"[ZoneTransfer]\r\nZoneId=3\r\nHostUrl={uri.AbsoluteUri}\r\n");
            }
            else if (OperatingSystem.IsMacOS())
            {
                // Flags, download time in hexadecimal seconds, and the agent that downloaded it.
                byte[] value = Encoding.UTF8.GetBytes($"0081;{DateTimeOffset.UtcNow.ToUnixTimeSeconds():x8};JalsaNex;");
                if (setxattr(path, "com.apple.quarantine", value, (nuint)value.Length, 0, 0) != 0)
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
            }
            // Elsewhere there is no such metadata to attach.
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            throw new IOException(LocalizedText.DownloadTrustMetadataFailed, exception);
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int setxattr(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        byte[] value, nuint size, uint position, int options);
}
