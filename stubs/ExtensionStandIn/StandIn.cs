// Stand-in for the browser with the Fenvivik web extension, for the server that signs the
// extension's requests, and for the download server; none of them is part of this project.
//   keygen KEYFILE                          new 4096-bit RSA private key; prints its public key
//   send HOST KEYFILE CMD ARGS-JSON [URL]   starts HOST as a browser does and sends one request
//   serve FOLDER PORT                       serves FOLDER's files on 127.0.0.1:PORT, also as a proxy
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ExtensionStandIn;

public static class StandIn
{
    public static int Main(string[] args)
    {
        switch (args)
        {
            case ["keygen", var keyFile]:
                using (RSA rsa = RSA.Create(4096))
                {
                    File.WriteAllText(keyFile, rsa.ExportPkcs8PrivateKeyPem());
                    Console.WriteLine(rsa.ExportSubjectPublicKeyInfoPem());
                }
                return 0;
            case ["send", var host, var keyFile, var command, var arguments, .. var url] when url.Length <= 1:
                Console.WriteLine(Send(host, File.ReadAllText(keyFile), command, arguments, url.FirstOrDefault()));
                return 0;
            case ["serve", var folder, var port]:
                var listener = new TcpListener(IPAddress.Loopback, int.Parse(port));
                listener.Start();
                Serve(listener, folder).Wait();
                return 0;
            default:
                Console.Error.WriteLine("usage: keygen KEYFILE | send HOST KEYFILE CMD ARGS-JSON [URL] | serve FOLDER PORT");
                return 2;
        }
    }

    /// <summary>
    /// One request frame as the extension sends it: the message, signed with RSA-PSS and SHA-256
    /// over its UTF-8 bytes.
    /// </summary>
    public static byte[] Frame(string privateKeyPem, string command, string arguments, string? url = null, long? dt = null)
    {
        var message = new JsonObject
        {
            ["cmd"] = command,
            ["dt"] = dt ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["args"] = JsonNode.Parse(arguments)
        };
        if (url is not null)
            message["url"] = url;
        string text = message.ToJsonString();
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        byte[] signature = rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return Encode(new JsonObject { ["message"] = text, ["signature"] = Convert.ToBase64String(signature) }.ToJsonString());
    }

    /// <summary>
    /// A native-messaging frame: a 32-bit length in native byte order, then UTF-8 JSON.
    /// </summary>
    public static byte[] Encode(string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        return [.. BitConverter.GetBytes(body.Length), .. body];
    }

    /// <summary>
    /// The JSON of the next frame, or null where the stream ends.
    /// </summary>
    public static string? ReadFrame(Stream stream)
    {
        byte[] length = new byte[4];
        if (stream.ReadAtLeast(length, 4, throwOnEndOfStream: false) < 4)
            return null;
        byte[] body = new byte[BitConverter.ToInt32(length)];
        stream.ReadExactly(body);
        return Encoding.UTF8.GetString(body);
    }

    private static string Send(string host, string privateKeyPem, string command, string arguments, string? url)
    {
        using Process process = Process.Start(new ProcessStartInfo(host)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;
        Stream input = process.StandardInput.BaseStream;
        input.Write(Frame(privateKeyPem, command, arguments, url));
        input.Flush();
        string answer = ReadFrame(process.StandardOutput.BaseStream) ?? throw new EndOfStreamException();
        process.StandardInput.Close();
        process.WaitForExit();
        return answer;
    }

    /// <summary>
    /// Answers each GET with the file under folder at the address's path, as an attachment, else
    /// 404. Reached as an HTTP proxy, the request line carries the whole address.
    /// </summary>
    public static async Task Serve(TcpListener listener, string folder)
    {
        string root = Path.GetFullPath(folder);
        while (true)
        {
            using TcpClient client = await listener.AcceptTcpClientAsync();
            try
            {
                using NetworkStream stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
                string[] request = (await reader.ReadLineAsync() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                {
                }

                string target = request.Length == 3 ? request[1] : "/";
                string path = Uri.TryCreate(target, UriKind.Absolute, out Uri? uri) ? uri.AbsolutePath : target;
                string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/')));
                bool found = request[0] == "GET" && file.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(file);
                byte[] body = found ? await File.ReadAllBytesAsync(file) : [];
                string head = found
                    ? $"HTTP/1.1 200 OK\r\nContent-Disposition: attachment; filename=\"{Path.GetFileName(file)}\"\r\n"
                    : "HTTP/1.1 404 Not Found\r\n";
                await stream.WriteAsync(Encoding.UTF8.GetBytes($"{head}Content-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            }
            catch (IOException exception)
            {
                Console.Error.WriteLine(exception.Message);
            }
        }
    }
}
