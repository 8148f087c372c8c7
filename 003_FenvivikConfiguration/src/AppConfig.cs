/*
 * Serialized settings: custom public key text and project folder path.
 */
using System.Text.Json.Serialization;

namespace FenvivikConfiguration;

public sealed class AppConfig
{
    public string PublicKeyPem { get; set; } = "";
    public string BasePath { get; set; } = ConfigStore.DefaultBasePath;
}
