/*
 * Loads the license file, verifies its ECDSA/SHA-256 signature against a PEM public key, and turns
 * the signed payload into a LicenseState. GetLicenseStateAsync reads from disk at most once per
 * cache window. It falls back to Community when the file is missing, unreadable, wrongly signed or
 * bound to another install. ActivateLicenseAsync runs the same validation on new text before
 * writing it to the license path. Activation and deactivation both clear the cache so the next
 * read sees the change.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelneVex.Licensing.Crypto;
using MelneVex.Licensing.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Licensing.Providers;

public class StandaloneLicenseProvider : ILicenseProvider
{
    private readonly string _licenseFilePath;
    private readonly string _publicKeyPem;
    private readonly IInstallIdProvider _installIdProvider;
    private readonly ILogger<StandaloneLicenseProvider> _logger;
    /// <summary>
    /// This holds the last computed state and its UTC expiry; a null state or a past expiry forces
    /// a reread. MinValue makes the very first call read the file.
    /// </summary>
    private LicenseState? _cachedState;
    private DateTime _cacheExpiry = DateTime.MinValue;

    public StandaloneLicenseProvider(
        IConfiguration configuration,
        IInstallIdProvider installIdProvider,
        ILogger<StandaloneLicenseProvider> logger)
        : this(configuration, installIdProvider, logger, EmbeddedPublicKey.PublicKeyPem)
    {
    }

    /// <summary>
    /// Internal test hook: lets tests inject an alternate public key PEM so they can
    /// sign payloads with a corresponding test private key. Production always uses
    /// <see cref="EmbeddedPublicKey.PublicKeyPem"/> via the public constructor.
    /// </summary>
    internal StandaloneLicenseProvider(
        IConfiguration configuration,
        IInstallIdProvider installIdProvider,
        ILogger<StandaloneLicenseProvider> logger,
        string publicKeyPem)
    {
        _licenseFilePath = configuration["MelneVex:LicenseFilePath"] ?? "/data/config/license.key";
        _publicKeyPem = publicKeyPem;
        _installIdProvider = installIdProvider;
        _logger = logger;
    }

    public Task<LicenseState> GetLicenseStateAsync()
    {
        if (_cachedState is not null && DateTime.UtcNow < _cacheExpiry)
            return Task.FromResult(_cachedState);

        // A missing file is the normal unlicensed case, so its Community state is cached for the
        // full five minutes rather than the one minute used for errors.
        if (!File.Exists(_licenseFilePath))
        {
            _logger.LogDebug("No license file found at {Path}, returning Community edition", _licenseFilePath);
            var communityState = new LicenseState { CurrentEdition = ProductEdition.Community };
            _cachedState = communityState;
            _cacheExpiry = DateTime.UtcNow.AddMinutes(5);
            return Task.FromResult(communityState);
        }

        try
        {
            var keyFileContent = File.ReadAllText(_licenseFilePath);
            var state = ValidateAndBuildState(keyFileContent);

            // A correctly signed license for a different install id is replaced by a bare
            // Community state, which drops its licensee, ids and dates.
            if (!IsBoundToThisInstall(state))
            {
                _logger.LogWarning(
                    "License for install {LicenseInstallId} does not match this machine ({MachineInstallId}), treating as unlicensed",
                    state.InstallId, _installIdProvider.GetInstallId());
                state = new LicenseState { CurrentEdition = ProductEdition.Community };
            }

            _cachedState = state;
            _cacheExpiry = DateTime.UtcNow.AddMinutes(5);
            return Task.FromResult(state);
        }
        catch (Exception ex)
        {
            // Any exception lands here, such as malformed JSON, bad base64 or an unreadable key.
            // The shorter one-minute cache lets a corrected file be picked up sooner.
            _logger.LogError(ex, "Failed to read license file at {Path}", _licenseFilePath);
            var fallback = new LicenseState { CurrentEdition = ProductEdition.Community };
            _cachedState = fallback;
            _cacheExpiry = DateTime.UtcNow.AddMinutes(1);
            return Task.FromResult(fallback);
        }
    }

    public async Task<bool> ActivateLicenseAsync(string licenseKeyText)
    {
        try
        {
            var state = ValidateAndBuildState(licenseKeyText);

            // The signature is checked first because a failed-signature state has no ExpiresAt, so
            // its IsValid would read true.
            if (!state.SignatureValid)
            {
                _logger.LogWarning("License signature verification failed; refusing to activate");
                return false;
            }

            if (!state.IsValid)
            {
                _logger.LogWarning("License key is expired or invalid");
                return false;
            }

            if (!IsBoundToThisInstall(state))
            {
                _logger.LogWarning(
                    "License is bound to install {LicenseInstallId}, which does not match this machine ({MachineInstallId}); refusing to activate",
                    state.InstallId, _installIdProvider.GetInstallId());
                return false;
            }

            // Creates the parent folder so the first activation on a fresh volume does not fail on
            // a missing directory.
            var dir = Path.GetDirectoryName(_licenseFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The submitted text is stored unchanged, so every later read validates exactly what
            // was checked here.
            await File.WriteAllTextAsync(_licenseFilePath, licenseKeyText);
            // Clearing the cache makes the next read load the new file instead of serving the
            // state cached before activation.
            _cachedState = null;

            _logger.LogInformation("License activated successfully for {Licensee}", state.LicenseeName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to activate license");
            return false;
        }
    }

    public Task DeactivateLicenseAsync()
    {
        try
        {
            // If the delete throws, the cache is not cleared, so the previous state keeps being
            // served until it expires.
            if (File.Exists(_licenseFilePath))
                File.Delete(_licenseFilePath);

            _cachedState = null;
            _logger.LogInformation("License deactivated");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete license file at {Path}", _licenseFilePath);
        }

        return Task.CompletedTask;
    }

    private LicenseState ValidateAndBuildState(string licenseKeyContent)
    {
        var keyFile = JsonSerializer.Deserialize<LicenseKeyFile>(licenseKeyContent)
            ?? throw new InvalidOperationException("Failed to deserialize license key file");

        // Both fields are decoded up front, so malformed base64 in either throws FormatException
        // before any signature check. The callers turn that into Community or false.
        var payloadBytes = Convert.FromBase64String(keyFile.Payload);
        var signatureBytes = Convert.FromBase64String(keyFile.Signature);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(_publicKeyPem.AsSpan());
        // The signature covers the UTF-8 bytes of the base64 payload text as stored, not the
        // decoded JSON bytes.
        var dataToVerify = Encoding.UTF8.GetBytes(keyFile.Payload);

        // A bad signature returns a Community state with SignatureValid false instead of throwing,
        // so activation can report it separately from unreadable input.
        if (!ecdsa.VerifyData(dataToVerify, signatureBytes, HashAlgorithmName.SHA256))
        {
            _logger.LogWarning("License signature verification failed");
            return new LicenseState { CurrentEdition = ProductEdition.Community, SignatureValid = false };
        }

        var payloadJson = Encoding.UTF8.GetString(payloadBytes);
        var keyData = JsonSerializer.Deserialize<LicenseKeyData>(payloadJson)
            ?? throw new InvalidOperationException("Failed to deserialize license key payload");

        // A null InstallId or LicenseId becomes empty, which IsBoundToThisInstall treats as
        // unbound. LicenseKey keeps the base64 payload, not the decoded JSON.
        return new LicenseState
        {
            CurrentEdition = keyData.Edition,
            LicenseeName = keyData.Licensee,
            IssuedTo = string.IsNullOrWhiteSpace(keyData.IssuedTo) ? keyData.Licensee : keyData.IssuedTo,
            InstallId = keyData.InstallId ?? string.Empty,
            LicenseId = keyData.LicenseId ?? string.Empty,
            AppEditions = ParseAppEditions(keyData),
            LicenseKey = keyFile.Payload,
            ExpiresAt = keyData.ExpiresAt,
            IssuedAt = keyData.IssuedAt
        };
    }

    private bool IsBoundToThisInstall(LicenseState state)
    {
        // A license without an install id matches any machine. Otherwise the match is exact and
        // case-sensitive, so "melnevex-1a2b3c4d" does not match "MELNEVEX-1A2B3C4D".
        if (string.IsNullOrWhiteSpace(state.InstallId)) return true;
        return string.Equals(state.InstallId, _installIdProvider.GetInstallId(), StringComparison.Ordinal);
    }

    private static IReadOnlyDictionary<string, ProductEdition> ParseAppEditions(LicenseKeyData keyData)
    {
        // Absent or empty Apps means no per-app entries, which makes GetEditionForApp fall back to
        // the license-wide edition.
        if (keyData.Apps is null || keyData.Apps.Count <= 0)
            return new Dictionary<string, ProductEdition>();

        // Keys are trimmed and compared ignoring case, and blank keys are skipped. "CRM" and " crm
        // " land in one entry, with the later one winning, and unknown edition names become
        // Community.
        var parsed = new Dictionary<string, ProductEdition>(StringComparer.OrdinalIgnoreCase);
        foreach (var (appId, edition) in keyData.Apps)
        {
            if (string.IsNullOrWhiteSpace(appId)) continue;
            parsed[appId.Trim()] = ProductEditionParser.ParseEditionOrDefault(edition);
        }

        return parsed;
    }
}
