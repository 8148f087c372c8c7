/*
 * Downloads a resource from an allowed host into a validated local path. Execute validates the
 * target, URL and session id first, then sends a single GET that does not follow redirects and
 * carries the optional session cookie. It writes either to the target itself or to a server-chosen
 * name inside it, streaming the body into a temporary file in the destination directory under a
 * byte cap. The finished file is marked through DownloadedFileTrust, moved into place under the
 * overwrite rule, and the finally block removes any leftover temporary file.
 * SelectDownloadFileName, DecodeExtendedFileName and ValidateDownloadFileName turn
 * Content-Disposition or the URL's last segment into one checked name.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using FenvivikConfiguration;

namespace JalsaNex.Commands;

internal class FileDownloadCommand(string url, string target, string sessionId, bool overwrite, long dt) : Command(dt)
{
    /// <summary>
    /// 104857600 bytes is 100 × 1024 × 1024, applied both to the declared Content-Length and to the
    /// bytes actually read.
    /// </summary>
    private const long MaximumDownloadBytes = 104857600;

    /// <summary>
    /// One HttpClient is shared by every download, and every request gets the 30-second timeout.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        // The URL is validated before the request is created. Redirects are not
        // followed automatically because each redirect target would need validation too.
        AllowAutoRedirect = false
    })
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    public override Response Execute()
    {
        // Determine if the target is a directory path (has a trailing separator)
        // before resolving — GetFullPath normalises trailing slashes away.
        var useServerFilename = target.EndsWith('/') || target.EndsWith('\\');

        var resolvedPath = PathGuard.ResolveAndValidatePath(target);
        var downloadUri = ValidateDownloadUri(url);
        ValidateSessionId(sessionId);

        string? temporaryPath = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, downloadUri);
            // ValidateSessionId accepts an empty string, and in that case no Cookie header is
            // sent.
            if (sessionId.Length > 0)
                request.Headers.TryAddWithoutValidation("Cookie", $"session1={sessionId}");

            // ResponseHeadersRead returns before the body is buffered, so the size check can run
            // first. Because redirects are not followed, a 3xx status fails
            // EnsureSuccessStatusCode.
            using var response = Client.Send(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // A missing Content-Length compares as false and passes here; the counting loop below
            // still enforces the cap.
            if (response.Content.Headers.ContentLength > MaximumDownloadBytes)
                throw new InvalidDataException(LocalizedText.DownloadTooLarge);

            var destinationPath = useServerFilename
                ? Path.Combine(resolvedPath, SelectDownloadFileName(response.Content.Headers.ContentDisposition, downloadUri))
                : resolvedPath;
            // The check is repeated in MoveCompletedDownload, because a file may appear at the
            // destination while the body is being streamed.
            if (Directory.Exists(destinationPath) || !overwrite && File.Exists(destinationPath))
                throw new IOException(LocalizedText.DestinationExists);

            var destinationDirectory = Path.GetDirectoryName(destinationPath)
                ?? throw new InvalidOperationException(LocalizedText.ConfigurationParentMissing);
            Directory.CreateDirectory(destinationDirectory);

            // Keep the temporary file in the destination directory so failures on the
            // same volume leave the original destination untouched. The final move uses
            // the same overwrite rule as the other transfer commands.
            temporaryPath = Path.Combine(
                destinationDirectory, $".fenvivik-download-{Guid.NewGuid():N}.tmp");
            using var source = response.Content.ReadAsStream();
            using (var destination = new FileStream(
                       temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[64 * 1024];
                long writtenBytes = 0;
                while (true)
                {
                    // The running total is checked before each write, so a chunk that would push
                    // the file past the cap is never written.
                    var read = source.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                        break;
                    writtenBytes += read;
                    if (writtenBytes > MaximumDownloadBytes)
                        throw new InvalidDataException(LocalizedText.DownloadTooLarge);
                    destination.Write(buffer, 0, read);
                }
                // Flush(true) also asks the OS to write the file through to disk before it is
                // marked and moved.
                destination.Flush(true);
            }
            DownloadedFileTrust.Mark(temporaryPath, downloadUri);
            MoveCompletedDownload(temporaryPath, destinationPath, overwrite);
            return new OkResponse();
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and File.Delete on a
            // missing file does nothing, so this cleanup only matters on failure.
            if (temporaryPath is not null)
                File.Delete(temporaryPath);
        }
    }

    internal static void MoveCompletedDownload(string temporaryPath, string destinationPath, bool overwrite)
    {
        if (Directory.Exists(destinationPath) || !overwrite && File.Exists(destinationPath))
            throw new IOException(LocalizedText.DestinationExists);
        File.Move(temporaryPath, destinationPath, overwrite);
    }

    internal static string SelectDownloadFileName(ContentDispositionHeaderValue? contentDisposition, Uri downloadUri)
    {
        string? fileName = null;
        // Only an "attachment" disposition supplies a name; an "inline" disposition or no header
        // falls through to the URL.
        if (contentDisposition?.DispositionType.Equals("attachment", StringComparison.OrdinalIgnoreCase) == true)
        {
            // RFC 6266 priority: encoded parameter first, then the compatibility
            // fallback the parser already unquoted, then the unquoted basic name.
            fileName = DecodeExtendedFileName(contentDisposition.Parameters.FirstOrDefault(
                           parameter => parameter.Name.Equals("filename*", StringComparison.OrdinalIgnoreCase))?.Value)
                       ?? contentDisposition.FileNameStar
                       ?? contentDisposition.FileName;
        }
        if (string.IsNullOrWhiteSpace(fileName))
        {
            // The fallback is the last URL path segment, unescaped, so "/files/report%20v2.pdf"
            // gives "report v2.pdf". A path ending in "/" gives an empty name, which
            // ValidateDownloadFileName rejects.
            var separator = downloadUri.AbsolutePath.LastIndexOf('/');
            fileName = Uri.UnescapeDataString(downloadUri.AbsolutePath[(separator + 1)..]);
        }
        return ValidateDownloadFileName(Unquote(fileName.Trim()));
    }

    internal static string ValidateDownloadFileName(string fileName)
    {
        // Server-derived names must remain single tree entries.
        if (fileName.Length == 0 || fileName.Contains('/') || fileName.Contains('\\'))
            throw new InvalidFilenameException(LocalizedText.InvalidDownloadFilename);
        var validatedName = PathGuard.NormalizeAndValidateRelativePath(fileName);
        if (validatedName.IndexOf(Path.DirectorySeparatorChar) >= 0)
            throw new InvalidFilenameException(LocalizedText.InvalidDownloadFilename);
        return validatedName;
    }

    private static string? DecodeExtendedFileName(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return null;
        value = Unquote(value);
        // An extended value has the form charset'language'value, for example UTF-8''na%C3%AFve.txt
        // decodes to "naïve.txt". A split count of 3 keeps any apostrophes inside the value part.
        var components = value.Split('\'', 3);
        if (components.Length != 3 ||
            !components[0].Equals("UTF-8", StringComparison.OrdinalIgnoreCase) &&
            !components[0].Equals("UTF8", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            var bytes = new List<byte>(components[2].Length);
            for (var offset = 0; offset < components[2].Length; offset++)
            {
                var character = components[2][offset];
                if (character == '%')
                {
                    // A percent sign needs two following characters: "%4" at the end of the value
                    // returns null.
                    if (offset + 2 >= components[2].Length)
                        return null;
                    // Non-hex digits make Convert.ToByte throw FormatException, which the catch
                    // below turns into null.
                    bytes.Add(Convert.ToByte(components[2].Substring(offset + 1, 2), 16));
                    offset += 2;
                }
                else if (character <= 0x7f)
                {
                    bytes.Add((byte)character);
                }
                else
                {
                    return null;
                }
            }
            // throwOnInvalidBytes is true, so malformed UTF-8 raises DecoderFallbackException and
            // the name is discarded rather than containing replacement characters.
            return new UTF8Encoding(false, true).GetString(bytes.ToArray());
        }
        catch (Exception exception) when (exception is FormatException or DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// Strips one pair of surrounding double quotes only when both ends have one; a lone quote is
    /// left in place.
    /// </summary>
    private static string Unquote(string value) =>
        value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1] : value;

    /// <summary>
    /// The host must equal a listed domain or end with "." plus it, so a host such as
    /// "xtransfer-service.example" does not match. HTTPS is allowed only on its default port, HTTP
    /// on its default port or 7070 or 8080, and user info is refused.
    /// </summary>
    internal static Uri ValidateDownloadUri(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || !new[] { "transfer-service.example", "dev-transfer.example" }
                .Any(domain => uri.Host.Equals(domain, StringComparison.OrdinalIgnoreCase)
                               || uri.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase))
            || !(uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
                 || uri.Scheme == Uri.UriSchemeHttp
                 && (uri.IsDefaultPort || uri.Port is 7070 or 8080))
            || uri.UserInfo.Length > 0)
        {
            throw new ArgumentException(LocalizedText.InvalidDownloadUrl);
        }
        return uri;
    }

    internal static void ValidateSessionId(string value)
    {
        const int maximumLength = 4096;
        // Allows at most 4096 characters drawn from ASCII letters, digits and - . _ ~, so the
        // value cannot add separators such as ';' to the Cookie header.
        if (value.Length > maximumLength || value.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '.' or '_' or '~')))
        {
            throw new ArgumentException(LocalizedText.InvalidSessionId);
        }
    }
}
