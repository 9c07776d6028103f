/*
 * Exchanges a refresh token for a new access and refresh token pair through MediatR. The handler
 * asks ITokenGenerator to validate the token and to read a user ID from it, then loads the user
 * and resolves each role ID to a role name through the role repository. It builds the new access
 * token from the user ID, the role names and the claim values. Every failure returns a result with
 * Success false and an ErrorCode instead of throwing.
 */
namespace MelneVex.Identity.Application.Authentication.Commands.RefreshToken;

using MelneVex.Identity.Application.Common.Interfaces;
using MediatR;

/// <summary>
/// Command to refresh an access token using a refresh token.
/// Returns a new pair of access and refresh tokens.
///
/// Request parameters:
/// - RefreshToken: The refresh token obtained from login
/// - ClientId: The OAuth 2.0 client identifier
/// - ClientSecret: The OAuth 2.0 client secret (optional for public clients)
/// </summary>
/// <param name="RefreshToken">The refresh token to exchange for new tokens</param>
/// <param name="ClientId">The OAuth 2.0 client identifier</param>
/// <param name="ClientSecret">The OAuth 2.0 client secret (optional for public clients)</param>
public sealed record RefreshTokenCommand(
    string RefreshToken,
    string ClientId,
    string? ClientSecret = null
) : ICommand<RefreshTokenResult>;

/// <summary>
/// Result of a successful refresh token operation
/// </summary>
public sealed record RefreshTokenResult
{
    /// <summary>
    /// Whether the refresh was successful
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// New JWT access token
    /// </summary>
    public string? AccessToken { get; init; }

    /// <summary>
    /// New refresh token (rotating refresh tokens provide better security)
    /// </summary>
    public string? RefreshToken { get; init; }

    /// <summary>
    /// Token expiration time in seconds
    /// </summary>
    public int ExpiresIn { get; init; }

    /// <summary>
    /// Error message if refresh failed
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Error code for programmatic handling
    /// </summary>
    public string? ErrorCode { get; init; }
}

/// <summary>
/// Handler for refresh token command
/// </summary>
public class RefreshTokenCommandHandler : IRequestHandler<RefreshTokenCommand, RefreshTokenResult>
{
    /// <summary>
    /// Loads the user named by the user ID read from the refresh token.
    /// </summary>
    private readonly Domain.Users.IUserRepository _userRepository;
    private readonly ITokenGenerator _tokenGenerator;
    /// <summary>
    /// Resolves the user's role IDs to role names, one ID at a time.
    /// </summary>
    private readonly Domain.Roles.IRoleRepository _roleRepository;

    public RefreshTokenCommandHandler(
        Domain.Users.IUserRepository userRepository,
        ITokenGenerator tokenGenerator,
        Domain.Roles.IRoleRepository roleRepository)
    {
        _userRepository = userRepository;
        _tokenGenerator = tokenGenerator;
        _roleRepository = roleRepository;
    }

    /// <summary>
    /// The checks run in a fixed order and the first failure returns. Both token checks use
    /// INVALID_REFRESH_TOKEN, so only the Error text tells the two cases apart.
    /// </summary>
    public async Task<RefreshTokenResult> Handle(
        RefreshTokenCommand request,
        CancellationToken cancellationToken)
    {
        // 1. Validate refresh token
        if (!_tokenGenerator.ValidateRefreshToken(request.RefreshToken))
        {
            return new RefreshTokenResult
            {
                Success = false,
                ErrorCode = "INVALID_REFRESH_TOKEN",
                Error = "Invalid or expired refresh token"
            };
        }

        // 2. Extract user ID from refresh token
        var userId = _tokenGenerator.GetUserIdFromToken(request.RefreshToken);
        // A token can pass validation and still yield no user ID. This guard returns early so that
        // UserId.From is never called without a value.
        if (userId is null)
        {
            return new RefreshTokenResult
            {
                Success = false,
                ErrorCode = "INVALID_REFRESH_TOKEN",
                Error = "Invalid refresh token"
            };
        }

        // 3. Find user
        var user = await _userRepository.GetByIdAsync(
            Domain.Users.UserId.From(userId.Value), cancellationToken);

        // Missing users and deactivated users get the same USER_NOT_FOUND code, so a caller cannot
        // tell which case applied.
        if (user is null || !user.IsActive)
        {
            return new RefreshTokenResult
            {
                Success = false,
                ErrorCode = "USER_NOT_FOUND",
                Error = "User not found or inactive"
            };
        }

        // 4. Get full role names from repository
        var roleNames = new System.Collections.Generic.List<string>();
        // Each role ID costs one repository call. A user with three roles makes three awaited
        // lookups in sequence.
        foreach (var roleId in user.RoleIds)
        {
            // An exception for one role is swallowed so that the remaining roles are still read.
            // The token then carries fewer role names than the user has role IDs.
            try
            {
                var role = await _roleRepository.GetByIdAsync(roleId, cancellationToken);
                if (role is not null)
                {
                    var name = role.Name?.Value;
                    // Null, empty and whitespace-only names are dropped, so the list holds only
                    // usable names.
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        roleNames.Add(name!);
                    }
                }
            }
            catch
            {
                // ignore failures fetching role names
            }
        }

        // Generate new access token
        var accessToken = _tokenGenerator.GenerateAccessToken(
            user.Id.Value,
            roleNames,
            user.Claims.Select(c => c.ClaimValue));

        // Generate new refresh token (rotating refresh tokens)
        var refreshToken = _tokenGenerator.GenerateRefreshToken();

        // ExpiresIn is a fixed value set here, not one read from the token generator.
        return new RefreshTokenResult
        {
            Success = true,
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpiresIn = 3600 // 1 hour
        };
    }
}
