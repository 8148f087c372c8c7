using System.Security.Cryptography;
using System.Text;
using FenvivikConfiguration;
using JalsaNex.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace JalsaNex.NativeMessaging;

/// <summary>
/// The native-messaging host that the browser starts for the Fenvivik extension. Each frame, both
/// ways, is a 32-bit length in native byte order followed by that many bytes of UTF-8 JSON.
/// </summary>
internal static class NativeHost
{
    private static readonly TimeSpan MaximumClockSkew = TimeSpan.FromMinutes(30);

    private static readonly JsonSerializerSettings ResponseSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    public static int Main()
    {
        using Stream input = Console.OpenStandardInput();
        using Stream output = Console.OpenStandardOutput();
        Run(input, output);
        return 0;
    }

    /// <summary>
    /// Answers every frame read from input with one frame on output, until input ends. A signature
    /// is accepted once per call.
    /// </summary>
    internal static void Run(Stream input, Stream output)
    {
        var acceptedSignatures = new HashSet<string>(StringComparer.Ordinal);
        byte[] length = new byte[4];
        while (input.ReadAtLeast(length, length.Length, throwOnEndOfStream: false) == length.Length)
        {
            byte[] frame = new byte[BitConverter.ToInt32(length)];
            if (input.ReadAtLeast(frame, frame.Length, throwOnEndOfStream: false) < frame.Length)
                return;

            Response response;
            try
            {
                response = Handle(Encoding.UTF8.GetString(frame), acceptedSignatures);
            }
            catch (Exception exception)
            {
                response = new ErrorResponse(exception.GetType().Name, exception.Message);
            }

            byte[] answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response, ResponseSettings));
            output.Write(BitConverter.GetBytes(answer.Length));
            output.Write(answer);
            output.Flush();
        }
    }

    /// <summary>
    /// A frame is {"message": "&lt;JSON text&gt;", "signature": "&lt;Base64&gt;"}, signed with
    /// RSA-PSS and SHA-256 over the UTF-8 bytes of the message, which is
    /// {"cmd": "...", "dt": &lt;Unix seconds&gt;, "args": {...}} plus "url" for file-download.
    /// </summary>
    private static Response Handle(string frame, HashSet<string> acceptedSignatures)
    {
        JObject request = ParseObject(frame);
        if (request.Count != 2
            || request["message"]?.Type != JTokenType.String
            || request["signature"]?.Type != JTokenType.String)
        {
            throw new JsonException(LocalizedText.InvalidNativeFrame);
        }

        string message = request.Value<string>("message")!;
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(request.Value<string>("signature")!);
        }
        catch (FormatException)
        {
            throw new FormatException(LocalizedText.SignatureNotBase64);
        }

        // The key is read afresh for every frame, so a key saved in the settings app applies at
        // once.
        using (RSA rsa = PublicKeyStore.CreateEffectiveRsa())
        {
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(message), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                throw new CryptographicException(LocalizedText.InvalidSignature);
        }

        JObject body = ParseObject(message);
        if (body.Properties().Any(property => property.Name is not ("cmd" or "dt" or "args" or "url"))
            || body["cmd"]?.Type != JTokenType.String
            || body["dt"]?.Type != JTokenType.Integer
            || body["args"]?.Type != JTokenType.Object
            || body["url"] is { Type: not JTokenType.String })
        {
            throw new JsonException(LocalizedText.InvalidNativeFrame);
        }

        Command command = Command.ToCommand(
            body.Value<string>("cmd")!,
            body["args"]!.ToString(Formatting.None),
            body.Value<long>("dt"),
            body.Value<string>("url"));
        DateTime now = DateTime.UtcNow;
        if ((now - command.TimestampUtc).Duration() > MaximumClockSkew)
            throw new InvalidDataException(LocalizedText.TimestampOutsideRange(command.Timestamp, command.TimestampUtc, now));
        if (!acceptedSignatures.Add(Convert.ToBase64String(signature)))
            throw new InvalidOperationException(LocalizedText.ReplayedRequest);

        return command.Execute();
    }

    private static JObject ParseObject(string json)
    {
        try
        {
            return JObject.Parse(json, new JsonLoadSettings
            {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            });
        }
        catch (JsonReaderException)
        {
            throw new JsonException(LocalizedText.InvalidNativeFrame);
        }
    }
}
