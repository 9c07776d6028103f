/*
 * Reads a JSON licence file and accepts its fields only when an RSA signature over them verifies
 * against an embedded public key (SHA-256, PKCS#1 padding). The file path comes from
 * configuration, otherwise from SSO_BASE_PATH or /app followed by data/license.key. A missing
 * file, any read or parse failure, or a bad signature yields LicenseInfo.CommunityDefault()
 * instead of null.
 */
using System.Security.Cryptography;
using System.Text;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Licensing;
using Microsoft.Extensions.Configuration;

namespace MelneVex.Identity.Infrastructure.Licensing;

public class StandaloneLicenseProvider : ILicenseProvider
{
    private readonly IConfiguration _configuration;
    private readonly string _licensePath;
    private static readonly string EmbeddedPublicKeyXml = "<RSAKeyValue><Modulus>zIDyugSsJHV1+iNX3QeNPwHK5IgG0qgZAH8RvTJNbbm3DxxKDmjGT/PoRYLSaiym4F9h8qJ5fDsuQxwDDsVnNGH+NHKz8EcfIzZ6zgy7xI8YUp4ABkYO2Eko1WmUZ1fG+j4bfRWGAyamX58XbTVVq8Qawzm9KhEpYQYMHK5mQdHG+Jqabat4WvDC5bpVfM/8Dyuc9dAthOCIu2TOfcDkMUHoxxhHg7K1Ev3c4iXtfKsTxWuQvtKKI7qmSUvOnDhgiaGPmDMJEhH3/ezzwd0fb/lublhbklxk5U0/bbGnpOfB9ncL1SqQW7bb/mq9S1I5GvY5XINKijWzvEJFB992TQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    public StandaloneLicenseProvider(IConfiguration configuration)
    {
        _configuration = configuration;
        // For example, with no License:FilePath and SSO_BASE_PATH unset, the path is
        // /app/data/license.key on Linux.
        _licensePath = configuration["License:FilePath"]
            ?? Path.Combine(
                Environment.GetEnvironmentVariable("SSO_BASE_PATH") ?? "/app",
                "data", "license.key");
    }

    public async Task<LicenseInfo?> GetLicenseInfoAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_licensePath))
            return LicenseInfo.CommunityDefault();

        try
        {
            var json = await File.ReadAllTextAsync(_licensePath, cancellationToken);
            var root = System.Text.Json.JsonDocument.Parse(json).RootElement;

            // Enum.Parse is case-sensitive here, so an unknown edition name throws and the catch
            // below returns the Community default.
            var edition = Enum.Parse<ProductEdition>(root.GetProperty("edition").GetString()!);
            var expiresAt = root.GetProperty("expiresAt").GetDateTimeOffset();
            // maxUsers is optional; when absent it stays null and appears as an empty field in the
            // signed string.
            int? maxUsers = root.TryGetProperty("maxUsers", out var maxUsersProp) ? maxUsersProp.GetInt32() : null;
            var customerName = root.GetProperty("customerName").GetString()!;
            var issuedAt = root.GetProperty("issuedAt").GetDateTimeOffset();
            var signature = root.GetProperty("signature").GetString()!;

            // The signed payload joins the fields with pipes in a fixed order and writes dates in
            // the round-trip "O" format. Changing the order or any field's formatting makes every
            // existing signature fail.
            var dataToVerify = $"{edition}|{expiresAt:O}|{maxUsers}|{customerName}|{issuedAt:O}";
            var dataBytes = Encoding.UTF8.GetBytes(dataToVerify);
            var signatureBytes = Convert.FromBase64String(signature);

            using var rsa = RSA.Create();
            rsa.FromXmlString(EmbeddedPublicKeyXml);

            var isValid = rsa.VerifyData(
                dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            // A signature that does not match falls back to Community rather than trusting the
            // file's edition.
            if (!isValid)
                return LicenseInfo.CommunityDefault();

            return LicenseInfo.Create(edition, expiresAt, maxUsers, customerName, issuedAt);
        }
        catch
        {
            // A missing property, malformed JSON, invalid base64 or unreadable file all end here
            // and fall back to Community.
            return LicenseInfo.CommunityDefault();
        }
    }
}
