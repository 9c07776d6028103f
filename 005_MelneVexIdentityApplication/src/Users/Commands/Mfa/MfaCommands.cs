/*
 * Handles authenticator-app two-factor login for one user at a time. Setup creates a secret key
 * and an authenticator URI. Enabling checks a code against the stored key, then switches
 * two-factor on with ten recovery codes. Disabling switches it off, and login verification accepts
 * either a recovery code or an authenticator code. Every handler first loads the user by id
 * through the repository, and the handlers that change the user call Update before
 * SaveChangesAsync on the unit of work.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Users;
using MediatR;
namespace MelneVex.Identity.Application.Users.Commands.Mfa;

/// <summary>
/// Outcome of enabling two-factor. A wrong code or a missing setup comes back with Success false
/// and an Error message rather than an exception, and RecoveryCodes stays empty in that case.
/// </summary>
public sealed record MfaEnableResult
{
    public bool Success { get; init; }
    public List<string> RecoveryCodes { get; init; } = [];
    public string? Error { get; init; }
}

public class GenerateMfaSetupCommandHandler : IRequestHandler<GenerateMfaSetupCommand, MfaSetupResult>
{
    private readonly IUserRepository _userRepository;
    private readonly ITotpService _totpService;

    public GenerateMfaSetupCommandHandler(IUserRepository userRepository, ITotpService totpService)
    {
        _userRepository = userRepository;
        _totpService = totpService;
    }

    /// <summary>
    /// One newly generated key is used three ways: it is stored on the user, returned as SecretKey,
    /// and encoded into the authenticator URI with the user's email and the issuer name. An app
    /// that scans the URI therefore produces codes for that same key. An unknown user id throws
    /// NotFoundException.
    /// </summary>
    public async Task<MfaSetupResult> Handle(GenerateMfaSetupCommand request, CancellationToken cancellationToken)
    {
        var user = await _userRepository.GetByIdAsync(UserId.From(request.UserId), cancellationToken);
        if (user == null) throw new NotFoundException("User", request.UserId);

        var key = _totpService.GenerateSecretKey();
        user.SetAuthenticatorKey(key);
        _userRepository.Update(user);
        
        // Note: We don't save changes here, we just return the temporary setup info.
        // The actual "Enabling" happens after verification.

        var uri = _totpService.GenerateAuthenticatorUri(key, user.Email.Value, "MelneVex");
        var recoveryCodes = _totpService.GenerateRecoveryCodes(10);

        return new MfaSetupResult
        {
            SecretKey = key,
            AuthenticatorUri = uri,
            RecoveryCodes = recoveryCodes
        };
    }
}

public class VerifyAndEnableMfaCommandHandler : IRequestHandler<VerifyAndEnableMfaCommand, MfaEnableResult>
{
    private readonly IUserRepository _userRepository;
    private readonly ITotpService _totpService;
    private readonly IUnitOfWork _unitOfWork;

    public VerifyAndEnableMfaCommandHandler(IUserRepository userRepository, ITotpService totpService, IUnitOfWork unitOfWork)
    {
        _userRepository = userRepository;
        _totpService = totpService;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Both early returns, for a missing key or a code that fails VerifyCode, hand back a failure
    /// result and save nothing. Only after a valid code are ten recovery codes generated, passed to
    /// EnableTwoFactor together with the existing key, saved, and returned to the caller.
    /// </summary>
    public async Task<MfaEnableResult> Handle(VerifyAndEnableMfaCommand request, CancellationToken cancellationToken)
    {
        var user = await _userRepository.GetByIdAsync(UserId.From(request.UserId), cancellationToken);
        if (user == null) throw new NotFoundException("User", request.UserId);

        if (string.IsNullOrEmpty(user.AuthenticatorKey))
            return new MfaEnableResult { Success = false, Error = "MFA setup not initiated." };

        var isValid = _totpService.VerifyCode(user.AuthenticatorKey, request.Code);
        if (!isValid)
            return new MfaEnableResult { Success = false, Error = "Invalid verification code." };

        var recoveryCodes = _totpService.GenerateRecoveryCodes(10);
        user.EnableTwoFactor(user.AuthenticatorKey, recoveryCodes);
        _userRepository.Update(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return new MfaEnableResult { Success = true, RecoveryCodes = recoveryCodes };
    }
}

public class DisableMfaCommandHandler : IRequestHandler<DisableMfaCommand, Unit>
{
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _unitOfWork;

    public DisableMfaCommandHandler(IUserRepository userRepository, IUnitOfWork unitOfWork)
    {
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// An unknown user id throws NotFoundException; otherwise two-factor is switched off and saved,
    /// and no data is returned.
    /// </summary>
    public async Task<Unit> Handle(DisableMfaCommand request, CancellationToken cancellationToken)
    {
        var user = await _userRepository.GetByIdAsync(UserId.From(request.UserId), cancellationToken);
        if (user == null) throw new NotFoundException("User", request.UserId);

        user.DisableTwoFactor();
        _userRepository.Update(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}

public class VerifyMfaCodeCommandHandler : IRequestHandler<VerifyMfaCodeCommand, bool>
{
    private readonly IUserRepository _userRepository;
    private readonly ITotpService _totpService;
    private readonly IUnitOfWork _unitOfWork;

    public VerifyMfaCodeCommandHandler(IUserRepository userRepository, ITotpService totpService, IUnitOfWork unitOfWork)
    {
        _userRepository = userRepository;
        _totpService = totpService;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// An unknown user yields false instead of an exception, so the caller gets the same answer as
    /// for a wrong code.
    /// </summary>
    public async Task<bool> Handle(VerifyMfaCodeCommand request, CancellationToken cancellationToken)
    {
        var user = await _userRepository.GetByIdAsync(UserId.From(request.UserId), cancellationToken);
        if (user == null) return false;

        // 1. Check if it's a recovery code
        if (user.UseRecoveryCode(request.Code))
        {
            // A matched recovery code changes the user through UseRecoveryCode, so that change is
            // saved before true is returned.
            _userRepository.Update(user);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return true;
        }

        // 2. Check authenticator code
        if (string.IsNullOrEmpty(user.AuthenticatorKey)) return false;
        
        // Reached only when no recovery code matched and a key exists. The result of VerifyCode is
        // returned unchanged, and this path saves nothing.
        return _totpService.VerifyCode(user.AuthenticatorKey, request.Code);
    }
}
