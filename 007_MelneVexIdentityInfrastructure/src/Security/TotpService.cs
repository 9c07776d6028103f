/*
 * Handles authenticator-app codes: it creates a Base32 secret, checks six-digit time-based codes
 * against it, builds the otpauth setup link carrying the secret, and makes recovery codes.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using OtpNet;

namespace MelneVex.Identity.Infrastructure.Security;

public class TotpService : ITotpService
{
    public string GenerateSecretKey()
    {
        // 160 bits encode to 32 Base32 characters.
        var key = KeyGeneration.GenerateRandomKey(20); // 20 bytes = 160 bits
        return Base32Encoding.ToString(key);
    }

    public bool VerifyCode(string secretKey, string code)
    {
        if (string.IsNullOrEmpty(secretKey) || string.IsNullOrEmpty(code))
            return false;

        // The shape check rejects wrong lengths and non-digits before the secret is decoded.
        if (code.Length != 6 || !code.All(char.IsDigit))
            return false;

        var key = Base32Encoding.ToBytes(secretKey);
        // With Otp.NET's default 30-second step, the window accepts the previous, current and next
        // codes, about 90 seconds in all.
        var totp = new Totp(key);

        // Allow 1 step window for clock drift
        return totp.VerifyTotp(code, out _, new VerificationWindow(previous: 1, future: 1));
    }

    public string GenerateAuthenticatorUri(string secretKey, string email, string issuer)
    {
        return $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(email)}?secret={secretKey}&issuer={Uri.EscapeDataString(issuer)}&digits=6";
    }

    public List<string> GenerateRecoveryCodes(int count = 10)
    {
        var codes = new List<string>();
        for (int i = 0; i < count; i++)
        {
            // A new GUID's 32 hex digits are cut to the first 8 and uppercased, e.g. 3f2a9c1b
            // becomes 3F2A-9C1B.
            var code = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            // Format as XXXX-XXXX
            var formattedCode = $"{code[..4]}-{code[4..]}";
            codes.Add(formattedCode);
        }
        return codes;
    }
}
