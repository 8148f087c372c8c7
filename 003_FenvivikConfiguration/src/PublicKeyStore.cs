/*
 * Chooses the RSA public key used to verify signed requests and checks key text before it is
 * stored. A key kept in AppConfig is used when it is not blank; otherwise the key embedded in the
 * assembly is used. Both keys pass through NormalizeAndValidate, and CreateEffectiveRsa checks the
 * key size again before returning a provider.
 */
using System.Security.Cryptography;

namespace FenvivikConfiguration;

/// <summary>Encapsulates the public-key selection used for every signed native request.</summary>
public static class PublicKeyStore
{
    private const string ResourceName = "FenvivikConfiguration.addon_public.pem";
    /// <summary>
    /// The embedded key is read and validated once, on first access. Lazy's default mode caches an
    /// exception thrown by the loader, so every later access rethrows it.
    /// </summary>
    private static readonly Lazy<string> EmbeddedKey = new(LoadEmbeddedKey);

    public static string DefaultPublicKeyPem => EmbeddedKey.Value;

    public static string EffectivePublicKeyPem(AppConfig? config = null)
    {
        // With no config passed, the settings are read from disk through ConfigStore.Load on every
        // call.
        string customKey = (config ?? ConfigStore.Load()).PublicKeyPem;
        return string.IsNullOrWhiteSpace(customKey) ? DefaultPublicKeyPem : customKey;
    }

    /// <summary>Creates the RSA provider that verifies all inbound requests.</summary>
    public static RSA CreateEffectiveRsa(AppConfig? config = null)
    {
        RSA rsa = CreateRsa(EffectivePublicKeyPem(config));
        // Load does not validate the stored key, so its size is checked here, and the caller owns
        // and must dispose the returned provider.
        if (rsa.KeySize >= 4096)
        {
            return rsa;
        }

        rsa.Dispose();
        throw new ArgumentException(LocalizedText.PublicKeyTooSmall);
    }

    /// <summary>Validates exactly one PEM-encoded RSA public key before it is stored.</summary>
    public static string NormalizeAndValidate(string pem)
    {
        string normalized = pem.Trim();
        if (normalized.Length == 0)
        {
            // An empty result means "use the embedded key" to EffectivePublicKeyPem.
            return "";
        }
        if (normalized.Length > 16 * 1024)
        {
            throw new ArgumentException(LocalizedText.InvalidPublicKey);
        }

        ReadOnlySpan<char> input = normalized.AsSpan();
        // TryFind locates the first PEM block. Any text before or after it must be whitespace, so
        // a second block or trailing text is rejected.
        if (!PemEncoding.TryFind(input, out PemFields fields) ||
            input[fields.Label].ToString() is not ("PUBLIC KEY" or "RSA PUBLIC KEY") ||
            !input[..fields.Location.Start].Trim().IsEmpty ||
            !input[fields.Location.End..].Trim().IsEmpty)
        {
            throw new ArgumentException(LocalizedText.InvalidPublicKey);
        }

        using RSA rsa = CreateRsa(normalized);
        if (rsa.KeySize < 4096)
        {
            throw new ArgumentException(LocalizedText.PublicKeyTooSmall);
        }
        // Trimmed text gets one newline appended. For example, a key pasted with surrounding blank
        // lines is stored ending in exactly one newline.
        return normalized + Environment.NewLine;
    }

    private static RSA CreateRsa(string pem)
    {
        var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(pem);
            return rsa;
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            rsa.Dispose();
            throw new ArgumentException(LocalizedText.InvalidPublicKey, ex);
        }
    }

    private static string LoadEmbeddedKey()
    {
        using Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(LocalizedText.DefaultPublicKeyMissing);
        using var reader = new StreamReader(stream);
        return NormalizeAndValidate(reader.ReadToEnd());
    }
}
