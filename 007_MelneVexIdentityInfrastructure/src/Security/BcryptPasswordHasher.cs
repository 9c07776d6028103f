/*
 * Hashes passwords with bcrypt at work factor 12 (2^12 rounds) using a fresh salt per call, and
 * checks a password against a stored hash, treating any error from the check as a mismatch.
 */
namespace MelneVex.Identity.Infrastructure.Security;

using MelneVex.Identity.Domain.Users;

public class BcryptPasswordHasher : IPasswordHasher
{
    private const int WorkFactor = 12;

    public (string Hash, string Salt) Hash(string password)
    {
        var salt = BCrypt.Net.BCrypt.GenerateSalt(WorkFactor, 'a');
        var hash = BCrypt.Net.BCrypt.HashPassword(password, salt);
        return (hash, salt);
    }

    public bool Verify(string password, string hash, string salt)
    {
        try
        {
            return BCrypt.Net.BCrypt.Verify(password, hash, false, BCrypt.Net.HashType.SHA384);
        }
        catch
        {
            return false;
        }
    }
}
