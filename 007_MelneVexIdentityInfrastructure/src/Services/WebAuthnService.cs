/*
 * Runs passkey registration and sign-in in two rounds each. A begin method builds Fido2 options
 * from the user's stored credentials and returns the challenge plus the full options as JSON for
 * the browser. The matching complete method parses the browser's JSON reply, has the Fido2 library
 * check it, and writes the outcome through the credential repository and the unit of work.
 * Registration adds a new credential row. Sign-in finds the credential by its raw id, checks it
 * against the stored public key and counter, and saves the new counter. Failures come back as
 * result objects carrying a message rather than as exceptions.
 */
using System.Text.Json;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Domain.WebAuthn;
using Fido2NetLib;
using Fido2NetLib.Objects;
using Microsoft.Extensions.Configuration;

namespace MelneVex.Identity.Infrastructure.Services;

public class WebAuthnService : IWebAuthnService
{
    /// <summary>
    /// Built once in the constructor from configuration and reused by every begin and complete
    /// call.
    /// </summary>
    private readonly IFido2 _fido2;
    private readonly IWebAuthnCredentialRepository _credentialRepository;
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _unitOfWork;

    public WebAuthnService(
        IWebAuthnCredentialRepository credentialRepository,
        IUserRepository userRepository,
        IUnitOfWork unitOfWork,
        IConfiguration configuration)
    {
        _credentialRepository = credentialRepository;
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;

        // The authority doubles as the single allowed origin, so the browser's origin must match
        // it exactly, scheme and port included; with no setting the localhost default is used.
        var serverDomain = configuration["OpenIddict:Authority"] ?? "https://localhost";
        // The relying-party id is only the host part, e.g. an authority with host localhost and
        // port 5001 gives just localhost.
        var domain = new Uri(serverDomain).Host;

        var config = new Fido2Configuration
        {
            ServerDomain = domain,
            ServerName = "SSO Server",
            Origins = new HashSet<string> { serverDomain }
        };

        _fido2 = new Fido2(config);
    }

    public async Task<WebAuthnRegistrationChallengeResult> BeginRegistrationAsync(Guid userId, string username, string displayName, CancellationToken ct = default)
    {
        // Listing the user's existing credentials as excluded makes the authenticator refuse to
        // register a second credential it already holds for this user.
        var existingCredentials = await _credentialRepository.GetByUserIdAsync(UserId.From(userId), ct);
        var excludeCredentials = existingCredentials
            .Select(c => new PublicKeyCredentialDescriptor(c.CredentialId))
            .ToList();

        var user = new Fido2User
        {
            Id = userId.ToByteArray(),
            Name = username,
            DisplayName = displayName
        };

        // Cross-platform attachment asks for a roaming authenticator such as a security key, and
        // discouraging resident keys means the credential is not discoverable, which is why
        // sign-in starts from a known user id.
        var authenticatorSelection = new AuthenticatorSelection
        {
            AuthenticatorAttachment = AuthenticatorAttachment.CrossPlatform,
            ResidentKey = ResidentKeyRequirement.Discouraged,
            UserVerification = UserVerificationRequirement.Preferred
        };

        var options = _fido2.RequestNewCredential(new RequestNewCredentialParams
        {
            User = user,
            ExcludeCredentials = excludeCredentials,
            AuthenticatorSelection = authenticatorSelection
        });

        // The challenge is returned separately as Base64, alongside the options JSON the client
        // hands to the browser API.
        return new WebAuthnRegistrationChallengeResult
        {
            Challenge = Convert.ToBase64String(options.Challenge),
            OptionsJson = JsonSerializer.Serialize(options)
        };
    }

    public async Task<WebAuthnRegistrationResult> CompleteRegistrationAsync(
        Guid userId,
        string credentialName,
        string attestationResponse,
        string challenge,
        CancellationToken ct = default)
    {
        try
        {
            // The browser's attestation is expected as JSON in the Fido2 raw response shape; a
            // literal null is rejected here, while malformed JSON throws and ends in the catch
            // below.
            var response = JsonSerializer.Deserialize<AuthenticatorAttestationRawResponse>(attestationResponse);
            if (response == null)
            {
                return WebAuthnRegistrationResult.Failed("Invalid attestation response.");
            }

            var existingCredentials = await _credentialRepository.GetByUserIdAsync(UserId.From(userId), ct);
            var excludeCredentials = existingCredentials
                .Select(c => new PublicKeyCredentialDescriptor(c.CredentialId))
                .ToList();

            var userParams = new Fido2User
            {
                Id = userId.ToByteArray(),
                Name = string.Empty,
                DisplayName = string.Empty
            };

            // Options are rebuilt from the user id and the current credential list and handed to
            // the library as the original options for this attestation.
            var options = _fido2.RequestNewCredential(new RequestNewCredentialParams
            {
                User = userParams,
                ExcludeCredentials = excludeCredentials,
                AuthenticatorSelection = new AuthenticatorSelection
                {
                    ResidentKey = ResidentKeyRequirement.Discouraged,
                    UserVerification = UserVerificationRequirement.Preferred
                },
            });
            // The browser signed the challenge that BeginRegistrationAsync issued, not a new one.
            options.Challenge = Convert.FromBase64String(challenge);

            // The uniqueness callback rejects the credential when its id is already stored for any
            // user, not only this one.
            var result = await _fido2.MakeNewCredentialAsync(
                new MakeNewCredentialParams
                {
                    AttestationResponse = response,
                    OriginalOptions = options,
                    IsCredentialIdUniqueToUserCallback = async (args, _) =>
                        !await _credentialRepository.ExistsByCredentialIdAsync(args.CredentialId, ct)
                },
                ct);

            if (result == null)
            {
                return WebAuthnRegistrationResult.Failed("Credential creation failed.");
            }

            // Stores the id, public key and starting signature counter the library extracted, with
            // the raw attestation object kept alongside.
            var credential = WebAuthnCredential.Create(
                UserId.From(userId),
                result.Id,
                result.PublicKey,
                result.SignCount,
                credentialName,
                response.Response.AttestationObject,
                string.Empty);

            // Nothing is persisted until SaveChangesAsync; a failure there is caught below and
            // reported as a failed registration.
            await _credentialRepository.AddAsync(credential, ct);
            await _unitOfWork.SaveChangesAsync(ct);

            return WebAuthnRegistrationResult.Succeeded(credential.Id.Value);
        }
        catch (Exception ex)
        {
            // Any exception from parsing, verification or saving becomes a failed result carrying
            // the exception message.
            return WebAuthnRegistrationResult.Failed(ex.Message);
        }
    }

    public async Task<WebAuthnAssertionChallengeResult> BeginAssertionAsync(Guid userId, CancellationToken ct = default)
    {
        var credentials = await _credentialRepository.GetByUserIdAsync(UserId.From(userId), ct);

        // With no stored credentials a default result is returned without building any options, so
        // callers must check for that before starting a browser sign-in.
        if (credentials.Count == 0)
        {
            return new WebAuthnAssertionChallengeResult();
        }

        var allowedCredentials = credentials
            .Select(c => new PublicKeyCredentialDescriptor(c.CredentialId))
            .ToList();

        // Only the user's registered credentials are offered for the browser to choose from, which
        // sign-in needs because registration discourages discoverable credentials.
        var options = _fido2.GetAssertionOptions(new GetAssertionOptionsParams
        {
            AllowedCredentials = allowedCredentials,
            UserVerification = UserVerificationRequirement.Preferred
        });

        return new WebAuthnAssertionChallengeResult
        {
            Challenge = Convert.ToBase64String(options.Challenge),
            OptionsJson = JsonSerializer.Serialize(options)
        };
    }

    public async Task<WebAuthnAssertionResult> CompleteAssertionAsync(
        string assertionResponse,
        string challenge,
        CancellationToken ct = default)
    {
        try
        {
            var response = JsonSerializer.Deserialize<AuthenticatorAssertionRawResponse>(assertionResponse);
            if (response == null)
            {
                return WebAuthnAssertionResult.Failed("Invalid assertion response.");
            }

            // RawId is the authenticator's credential id as bytes and is the only key used to find
            // the stored credential and its owner.
            var credentialId = response.RawId;

            var storedCredential = await _credentialRepository.GetByCredentialIdAsync(credentialId, ct);
            if (storedCredential == null)
            {
                return WebAuthnAssertionResult.Failed("Credential not found.");
            }

            // A credential whose owning user can no longer be loaded is refused before any
            // signature check.
            var user = await _userRepository.GetByIdAsync(storedCredential.UserId, ct);
            if (user == null)
            {
                return WebAuthnAssertionResult.Failed("User not found.");
            }

            var allowedCredentials = new List<PublicKeyCredentialDescriptor>
            {
                new(credentialId)
            };

            // Options are rebuilt with just this credential allowed and passed to the library as
            // the original options for the check.
            var options = _fido2.GetAssertionOptions(new GetAssertionOptionsParams
            {
                AllowedCredentials = allowedCredentials,
                UserVerification = UserVerificationRequirement.Preferred
            });
            // The browser signed the challenge that BeginAssertionAsync issued, not a new one.
            options.Challenge = Convert.FromBase64String(challenge);

            // The library checks the response with the stored public key and compares counters
            // with the stored one; the ownership callback returns true whenever the owning user
            // can still be loaded.
            var result = await _fido2.MakeAssertionAsync(
                new MakeAssertionParams
                {
                    AssertionResponse = response,
                    OriginalOptions = options,
                    StoredPublicKey = storedCredential.PublicKey,
                    StoredSignatureCounter = storedCredential.SignCount,
                    IsUserHandleOwnerOfCredentialIdCallback = async (args, _) =>
                    {
                        var refreshed = await _userRepository.GetByIdAsync(storedCredential.UserId, ct);
                        return refreshed != null;
                    },
                },
                ct);

            // The counter is saved only after the assertion check returns, so a rejected sign-in,
            // which ends in the catch, leaves the stored counter unchanged.
            storedCredential.UpdateSignCount(result.SignCount);
            _credentialRepository.Update(storedCredential);
            await _unitOfWork.SaveChangesAsync(ct);

            // Success reports the owning user's id taken from the stored credential, not from the
            // browser's response.
            return WebAuthnAssertionResult.Succeeded(storedCredential.UserId.Value);
        }
        catch (Exception ex)
        {
            return WebAuthnAssertionResult.Failed(ex.Message);
        }
    }
}
