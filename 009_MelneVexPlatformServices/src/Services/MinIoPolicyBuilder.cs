/*
 * Secrets for per-app MinIO service accounts. MinIO accepts secret keys of 8 to 40 characters;
 * GenerateServiceSecret draws them from a URL- and shell-safe alphabet with a cryptographic RNG,
 * so the value can sit in .env files and mc command lines unquoted.
 */
using System.Security.Cryptography;

namespace MelneVex.Platform.Services.Services;

public static class MinIoPolicyBuilder
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    /// <param name="length">8..40, the range MinIO accepts for a secret key.</param>
    public static string GenerateServiceSecret(int length = 40)
    {
        if (length is < 8 or > 40)
            throw new ArgumentOutOfRangeException(nameof(length), "MinIO secret keys are 8 to 40 characters long");
        return RandomNumberGenerator.GetString(Alphabet, length);
    }
}
