/*
 * Authenticator support: it creates secrets, verifies codes, builds the setup URI and generates
 * ten recovery codes by default.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

public interface ITotpService
{
    string GenerateSecretKey();
    bool VerifyCode(string secretKey, string code);
    string GenerateAuthenticatorUri(string secretKey, string email, string issuer);
    List<string> GenerateRecoveryCodes(int count = 10);
}
