/*
 * The requests that the account pages send for authenticator-app two-factor, and the setup result.
 * Each names the user by its Guid; the handlers are in MfaCommands.cs.
 */
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands.Mfa;

/// <summary>
/// The new secret key, the otpauth:// URI an authenticator app scans, and a first set of recovery
/// codes to show; enabling replaces these codes with the ones it stores.
/// </summary>
public sealed record MfaSetupResult
{
    public string SecretKey { get; init; } = string.Empty;
    public string AuthenticatorUri { get; init; } = string.Empty;
    public List<string> RecoveryCodes { get; init; } = [];
}

public sealed record GenerateMfaSetupCommand(Guid UserId) : IRequest<MfaSetupResult>;

public sealed record VerifyAndEnableMfaCommand(Guid UserId, string Code) : IRequest<MfaEnableResult>;

public sealed record DisableMfaCommand(Guid UserId) : IRequest<Unit>;

/// <summary>Code is either a current authenticator code or one of the user's recovery codes.</summary>
public sealed record VerifyMfaCodeCommand(Guid UserId, string Code) : IRequest<bool>;
