/*
 * Produces and checks signed license keys. A P-256 ECDSA key signs the base64 of the
 * JSON-serialized LicenseKeyData, and the result is wrapped in an indented JSON envelope holding
 * the payload, signature, algorithm and version. Validation reverses these steps and returns the
 * data only when the signature matches the public key.
 */
using MelneVex.Licensing.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelneVex.Licensing.Crypto;

public static class LicenseKeyGenerator
{
    public static (string privateKeyPem, string publicKeyPem) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var privateKeyPem = ecdsa.ExportECPrivateKeyPem();
        var publicKeyPem = ecdsa.ExportSubjectPublicKeyInfoPem();
        return (privateKeyPem, publicKeyPem);
    }

    /// <summary>
    /// The signature covers the UTF-8 bytes of the base64 payload string, not the raw JSON, so
    /// validation must hash exactly the same text.
    /// </summary>
    public static string GenerateLicenseKey(LicenseKeyData data, string privateKeyPem)
    {
        var payload = JsonSerializer.Serialize(data);
        var payloadBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem.AsSpan());
        var payloadBytes = Encoding.UTF8.GetBytes(payloadBase64);
        var signature = Convert.ToBase64String(ecdsa.SignData(payloadBytes, HashAlgorithmName.SHA256));

        var keyFile = new LicenseKeyFile
        {
            Payload = payloadBase64,
            Signature = signature,
            Algorithm = "ECDSA-P256",
            Version = 1
        };

        return JsonSerializer.Serialize(keyFile, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Returns null when the envelope deserializes to null or the signature does not verify.
    /// Malformed JSON or base64 throws instead of returning null.
    /// </summary>
    public static LicenseKeyData? ValidateLicenseKey(string licenseKeyContent, string publicKeyPem)
    {
        var keyFile = JsonSerializer.Deserialize<LicenseKeyFile>(licenseKeyContent);
        if (keyFile is null)
            return null;

        var payloadBytes = Convert.FromBase64String(keyFile.Payload);
        var signatureBytes = Convert.FromBase64String(keyFile.Signature);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publicKeyPem.AsSpan());
        var signedBytes = Encoding.UTF8.GetBytes(keyFile.Payload);
        var valid = ecdsa.VerifyData(signedBytes, signatureBytes, HashAlgorithmName.SHA256);

        if (!valid)
            return null;

        var decoded = Encoding.UTF8.GetString(payloadBytes);
        return JsonSerializer.Deserialize<LicenseKeyData>(decoded);
    }
}
