/*
 * Checks file-download by sending every HttpClient request through a loopback TCP listener, which
 * StandIn.Serve answers from a temporary folder, so the URL's host name is never resolved. The
 * static constructor sets this up once for the class. Each test then downloads into a fresh
 * project folder and checks either the saved file or the refusal.
 */
using System.Net;
using System.Net.Sockets;
using ExtensionStandIn;
using FenvivikConfiguration;
using static Fenvivik.Tests.TestEnvironment;

namespace Fenvivik.Tests;

public class DownloadTests
{
    private readonly string project = CreateProject();

    /// <summary>
    /// Starts the loopback server that every download reaches as HttpClient's proxy.
    /// </summary>
    static DownloadTests()
    {
        string folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "report.txt"), "served bytes");
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint to
        // build the proxy address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The serving task is not awaited, so the constructor returns while the listener keeps
        // answering.
        _ = StandIn.Serve(listener, folder);
        // This is the process-wide default proxy, so it applies to every client that does not set
        // a proxy of its own.
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
    }

    private static void Download(string url, string target) =>
        Execute("file-download", $$"""{"target":"{{target}}","sessionId":""}""", url);

    [Fact]
    public void DownloadIntoAFolderTakesTheServersName()
    {
        // A target ending in a slash is a folder, so the file name comes from the requested URL.
        Download("http://dev-transfer.example:8080/report.txt", "inbox/");

        Assert.Equal("served bytes", File.ReadAllText(Path.Combine(project, "inbox", "report.txt")));
    }

    [Fact]
    public void DownloadIntoAFileTakesTheTargetName()
    {
        Download("http://dev-transfer.example:8080/report.txt", "saved.txt");

        Assert.Equal("served bytes", File.ReadAllText(Path.Combine(project, "saved.txt")));
    }

    [Fact]
    public void DownloadIsRefusedFromAnotherHostOrWhenMissing()
    {
        // Only the expected host is accepted. A 404 answer surfaces as HttpRequestException
        // carrying the status code.
        var otherHost = Assert.Throws<ArgumentException>(() => Download("http://elsewhere.example:8080/report.txt", "a.txt"));
        var missing = Assert.Throws<HttpRequestException>(() => Download("http://dev-transfer.example:8080/none.txt", "b.txt"));

        Assert.Equal(LocalizedText.InvalidDownloadUrl, otherHost.Message);
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        // Neither refusal may leave a file or folder behind in the project.
        Assert.Empty(Directory.GetFileSystemEntries(project));
    }
}
