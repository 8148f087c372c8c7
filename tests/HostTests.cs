/*
 * Runs the native messaging host on frames built by StandIn and checks the JSON answers it writes
 * back, one answer per frame. Each test first calls CreateProject for saved settings. It then
 * sends a frame that is either correctly signed with the test key or broken in exactly one way, so
 * every refusal shows its own exception class name and localized message.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ExtensionStandIn;
using FenvivikConfiguration;
using static Fenvivik.Tests.TestEnvironment;

namespace Fenvivik.Tests;

public class HostTests
{
    /// <summary>
    /// A refusal answer carries success false, the exception's short class name and its message.
    /// </summary>
    private static void AssertRefused(JsonNode answer, string exceptionClass, string message)
    {
        Assert.False((bool)answer["success"]!);
        Assert.Equal(exceptionClass, (string?)answer["exceptionClass"]);
        Assert.Equal(message, (string?)answer["errorMessage"]);
    }

    [Fact]
    public void PingAnswersSuccess()
    {
        CreateProject();

        // A successful ping answer holds nothing but the success flag, compared as exact JSON
        // text.
        JsonNode answer = Assert.Single(RunHost(StandIn.Frame(TestPrivateKeyPem, "ping", "{}")));

        Assert.Equal("""{"success":true}""", answer.ToJsonString());
    }

    [Fact]
    public void MalformedFrameIsRefused()
    {
        CreateProject();

        // Encode wraps raw JSON without signing it, and this object has no signature field at all.
        AssertRefused(RunHost(StandIn.Encode("""{"message":"{}"}"""))[0], "JsonException", LocalizedText.InvalidNativeFrame);
    }

    [Fact]
    public void SignatureThatIsNotBase64IsRefused()
    {
        CreateProject();

        // The message itself is well formed, so the unreadable signature is the only cause of the
        // refusal.
        byte[] frame = StandIn.Encode("""{"message":"{\"cmd\":\"ping\",\"dt\":0,\"args\":{}}","signature":"not base64!"}""");

        AssertRefused(RunHost(frame)[0], "FormatException", LocalizedText.SignatureNotBase64);
    }

    [Fact]
    public void SignatureByAnotherKeyIsRefused()
    {
        CreateProject();
        using RSA otherKey = RSA.Create(4096);

        JsonNode answer = RunHost(StandIn.Frame(otherKey.ExportPkcs8PrivateKeyPem(), "ping", "{}"))[0];

        AssertRefused(answer, "CryptographicException", LocalizedText.InvalidSignature);
    }

    [Fact]
    public void EmbeddedKeyRefusesTheTestKey()
    {
        // With an empty stored key the host checks against a different key, which the test key
        // does not match.
        CreateProject(publicKeyPem: "");

        JsonNode answer = RunHost(StandIn.Frame(TestPrivateKeyPem, "ping", "{}"))[0];

        AssertRefused(answer, "CryptographicException", LocalizedText.InvalidSignature);
    }

    [Fact]
    public void StaleTimestampIsRefused()
    {
        CreateProject();
        // The timestamp is thirty-one minutes in the past. Only the start of the message, which
        // names the timestamp, is checked.
        long dt = DateTimeOffset.UtcNow.AddMinutes(-31).ToUnixTimeSeconds();

        JsonNode answer = RunHost(StandIn.Frame(TestPrivateKeyPem, "ping", "{}", dt: dt))[0];

        Assert.Equal("InvalidDataException", (string?)answer["exceptionClass"]);
        Assert.StartsWith($"Timestamp {dt} ", (string?)answer["errorMessage"]);
    }

    [Fact]
    public void ReplayedFrameIsRefusedInTheSameRun()
    {
        CreateProject();
        byte[] frame = StandIn.Frame(TestPrivateKeyPem, "ping", "{}");

        // Both frames go to a single host run. The first succeeds, and the identical second frame
        // is refused.
        List<JsonNode> answers = RunHost(frame, frame);

        Assert.True((bool)answers[0]["success"]!);
        AssertRefused(answers[1], "InvalidOperationException", LocalizedText.ReplayedRequest);
    }

    [Fact]
    public void UnknownCommandIsRefused()
    {
        CreateProject();

        // Signature and timestamp are valid, so only the unknown name is refused, reported with
        // the general Exception class.
        JsonNode answer = RunHost(StandIn.Frame(TestPrivateKeyPem, "file-burn", "{}"))[0];

        AssertRefused(answer, "Exception", LocalizedText.UnknownCommand("file-burn"));
    }
}
