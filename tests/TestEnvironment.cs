using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Headless;
using ExtensionStandIn;
using FenvivikConfiguration;
using JalsaNex.Commands;
using JalsaNex.NativeMessaging;

[assembly: AvaloniaTestApplication(typeof(Fenvivik.Tests.TestEnvironment))]
// Every test shares the one configuration file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenvivik.Tests;

internal static class TestEnvironment
{
    private static readonly RSA TestKey = RSA.Create(4096);
    public static readonly string TestPrivateKeyPem = TestKey.ExportPkcs8PrivateKeyPem();
    public static readonly string TestPublicKeyPem = TestKey.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Holds every folder the tests make; it is removed when the run ends.
    /// </summary>
    private static readonly string RunFolder = Directory.CreateTempSubdirectory("fenvivik-tests-").FullName;

    /// <summary>
    /// Keeps the tests away from the real user's configuration, once for the whole run.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryUserData()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(RunFolder, recursive: true);
    }

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(RunFolder, Guid.NewGuid().ToString("N"))).FullName;

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<VelteLin.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// A new empty project folder, saved in the settings with the given key (the test key when
    /// null, the embedded one when empty).
    /// </summary>
    public static string CreateProject(string? publicKeyPem = null)
    {
        string folder = NewFolder();
        ConfigStore.Save(new AppConfig { BasePath = folder, PublicKeyPem = publicKeyPem ?? TestPublicKeyPem });
        return folder;
    }

    /// <summary>
    /// Runs the host's loop over the frames and returns its answers.
    /// </summary>
    public static List<JsonNode> RunHost(params byte[][] frames)
    {
        using var input = new MemoryStream(frames.SelectMany(frame => frame).ToArray());
        using var output = new MemoryStream();
        NativeHost.Run(input, output);
        output.Position = 0;
        var answers = new List<JsonNode>();
        while (StandIn.ReadFrame(output) is { } answer)
            answers.Add(JsonNode.Parse(answer)!);
        return answers;
    }

    /// <summary>
    /// Runs one command as the host does once the frame is checked.
    /// </summary>
    public static Response Execute(string command, string arguments, string? url = null) =>
        Command.ToCommand(command, arguments, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), url).Execute();

    /// <summary>
    /// Puts the opener stand-in in stubs/ first on PATH and points it at a new, empty log.
    /// </summary>
    public static string UseOpenerStandIn()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "xdg-open")))
            root = root.Parent!;
        string stubs = Path.Combine(root.FullName, "stubs");
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(stubs + Path.PathSeparator, StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        string log = Path.Combine(NewFolder(), "opened.log");
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
        return log;
    }

    /// <summary>
    /// The lines the opener stand-in logged, once it has logged at least count of them.
    /// </summary>
    public static string[] OpenedPaths(string log, int count = 1)
    {
        // The opener runs as its own process, so its log is polled for a while.
        for (int attempt = 0; attempt < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < count); attempt++)
            Thread.Sleep(50);
        return File.Exists(log) ? File.ReadAllLines(log) : [];
    }
}
