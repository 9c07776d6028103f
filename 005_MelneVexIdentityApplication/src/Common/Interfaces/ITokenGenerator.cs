/*
 * Builds access tokens from a user id, roles and claims, and issues and validates refresh tokens.
 * It reads a user id back as a Guid that is null when none is found.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

public interface ITokenGenerator
{
    string GenerateAccessToken(Guid userId, IEnumerable<string> roles, IEnumerable<string> claims);
    string GenerateRefreshToken();
    bool ValidateRefreshToken(string token);
    Guid? GetUserIdFromToken(string token);
}
