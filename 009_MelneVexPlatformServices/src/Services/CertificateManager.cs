/*
 * Picks, loads, issues and renews the active TLS certificate for one of three modes: a wildcard
 * certificate from the local CA, a certificate obtained through an ACME helper, or a user-supplied
 * certificate file with an optional PEM key. The settings come from appsettings, then any JSON
 * file saved under the certificate data directory overrides them. InitializeAsync runs once at
 * startup and works from the loaded settings. SwitchModeAsync and RenewAsync later reuse the same
 * per-mode Provision methods. Each successful provision disposes the old certificate under a lock,
 * swaps in the new one, stamps the expiry and provision time, and raises CertificateChanged so
 * that listeners can reload.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Models;

namespace MelneVex.Platform.Services.Services;

/// <summary>Event raised when the active TLS certificate changes.</summary>
public class CertificateReloadEventArgs(X509Certificate2 certificate) : EventArgs
{
    /// <summary>
    /// The instance handed to listeners is the same object the manager holds as current, and a
    /// later provision disposes it under the lock.
    /// </summary>
    public X509Certificate2 Certificate { get; } = certificate;
}

/// <summary>
/// Unified certificate manager for TLS provisioning and lifecycle management.
/// Supports three modes: SelfSigned (wildcard certificate issued by LocalCaService),
/// LetsEncrypt (via ACME), and Custom (user-provided certificate).
/// Raises an event whenever the active certificate changes.
/// </summary>
public class CertificateManager(
    ILogger<CertificateManager> logger,
    IConfiguration configuration,
    LocalCaService localCaService,
    SystemConfigService systemConfigService,
    ILanDomainProvider lanDomainProvider)
{
    private readonly LocalCaService _localCaService = localCaService;
    private readonly SystemConfigService _systemConfigService = systemConfigService;
    private readonly ILanDomainProvider _lanDomainProvider = lanDomainProvider;
    /// <summary>
    /// Built during construction by the static LoadConfig, so the mode and paths are fixed before
    /// any method runs. SwitchModeAsync later replaces the whole object.
    /// </summary>
    private CertificateConfig _config = LoadConfig(configuration, logger, lanDomainProvider);
    private X509Certificate2? _currentCert;
    private X509Certificate2? _rootCaCert;
    /// <summary>
    /// Guards only the dispose-and-replace of _currentCert. Readers such as GetStatus and
    /// CurrentCertificate read the field without taking it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>Event raised when the active TLS certificate changes.</summary>
    public event EventHandler<CertificateReloadEventArgs>? CertificateChanged;

    public CertificateConfig Config => _config;
    public X509Certificate2? CurrentCertificate => _currentCert;
    public X509Certificate2? RootCaCertificate => _rootCaCert;

    /// <summary>
    /// Initializes the certificate manager based on the configured mode.
    /// </summary>
    public async Task InitializeAsync()
    {
        logger.LogInformation("[CertManager] Initializing in {Mode} mode for domain {Domain}", _config.Mode, _config.BaseDomain);

        // If the mode is not a known value, only an error is logged. No certificate is loaded and
        // CurrentCertificate stays null.
        switch (_config.Mode)
        {
            case CertificateMode.SelfSigned:
                await InitializeSelfSignedAsync();
                break;
            case CertificateMode.LetsEncrypt:
                await InitializeLetsEncryptAsync();
                break;
            case CertificateMode.Custom:
                await InitializeCustomAsync();
                break;
            default:
                logger.LogError("[CertManager] Unknown certificate mode: {Mode}", _config.Mode);
                break;
        }
    }

    /// <summary>
    /// Switches to a new certificate configuration and provisions accordingly.
    /// </summary>
    public async Task<CertificateProvisionResult> SwitchModeAsync(CertificateConfig newConfig)
    {
        logger.LogInformation("[CertManager] Switching from {OldMode} to {NewMode}", _config.Mode, newConfig.Mode);

        CertificateProvisionResult result;
        // Provisioning runs against newConfig before it becomes _config, so a failed attempt
        // leaves the previous mode and settings in place.
        switch (newConfig.Mode)
        {
            case CertificateMode.SelfSigned:
                result = await ProvisionSelfSignedAsync(newConfig);
                break;
            case CertificateMode.LetsEncrypt:
                result = await ProvisionLetsEncryptAsync(newConfig);
                break;
            case CertificateMode.Custom:
                result = await ProvisionCustomAsync(newConfig);
                break;
            default:
                result = new CertificateProvisionResult { Success = false, Message = $"Unknown certificate mode: {newConfig.Mode}" };
                break;
        }

        if (result.Success)
        {
            // The settings are replaced and saved only on success. SaveConfig logs its own
            // failures and does not throw, so a failed save still returns success.
            _config = newConfig;
            SaveConfig(_config);
            // Fire reload event after config is persisted
            CertificateChanged?.Invoke(this, new CertificateReloadEventArgs(_currentCert!));
        }

        return result;
    }

    /// <summary>
    /// Attempts to renew the current certificate.
    /// For self-signed: generates new cert.
    /// For Let's Encrypt: triggers ACME renewal.
    /// For custom: reloads from file.
    /// </summary>
    public async Task<CertificateProvisionResult> RenewAsync()
    {
        // Renews in the current mode but never calls SaveConfig. The new expiry and provision time
        // set by the Provision methods exist only in memory until a later SwitchModeAsync saves
        // them.
        switch (_config.Mode)
        {
            case CertificateMode.SelfSigned:
                return await ProvisionSelfSignedAsync(_config);
            case CertificateMode.LetsEncrypt:
                return await ProvisionLetsEncryptAsync(_config);
            case CertificateMode.Custom:
                return await ProvisionCustomAsync(_config);
            default:
                return new CertificateProvisionResult { Success = false, Message = $"Cannot renew in mode: {_config.Mode}" };
        }
    }

    /// <summary>
    /// Gets the current certificate status including expiry and domain info.
    /// </summary>
    public CertificateStatus GetStatus()
    {
        // IsConfigured only means that a certificate object is loaded. It says nothing about
        // whether that certificate has expired.
        var status = new CertificateStatus
        {
            Mode = _config.Mode,
            IsConfigured = _currentCert != null,
        };

        if (_currentCert != null)
        {
            status.Subject = _currentCert.Subject;
            status.Issuer = _currentCert.Issuer;
            status.NotBefore = _currentCert.NotBefore;
            status.NotAfter = _currentCert.NotAfter;
            status.Thumbprint = _currentCert.Thumbprint;

            // Extract SAN DNS names
            var sanExtension = _currentCert.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
            // Only the first SubjectAlternativeName extension is read. A certificate without one
            // adds no names here.
            if (sanExtension != null)
            {
                foreach (var dns in sanExtension.EnumerateDnsNames())
                {
                    status.DomainNames.Add(dns);
                }
            }
        }

        // Root CA info (for self-signed mode)
        if (_rootCaCert != null)
        {
            status.RootCaSubject = _rootCaCert.Subject;
            status.RootCaThumbprint = _rootCaCert.Thumbprint;
        }

        return status;
    }

    /// <summary>
    /// Gets the certificate file path for the current mode.
    /// Returns null if no certificate is available.
    /// </summary>
    public string? GetCertificatePath()
    {
        // The self-signed path comes straight from the local CA service without an existence
        // check. The ACME and custom lookups return null when their file is missing.
        return _config.Mode switch
        {
            CertificateMode.SelfSigned => GetSelfSignedCertPath(),
            CertificateMode.LetsEncrypt => GetLetsEncryptCertPath(),
            CertificateMode.Custom => GetCustomCertPath(),
            _ => null
        };
    }

    /// <summary>
    /// Gets the Root CA certificate (only available in self-signed mode).
    /// </summary>
    public X509Certificate2? GetRootCaCertificate()
    {
        return _rootCaCert;
    }

    /// <summary>
    /// Gets the wildcard hostname for the configured base domain.
    /// </summary>
    public string GetWildcardHostname()
    {
        // Example: with a BaseDomain of home.lan, this returns *.home.lan.
        return $"*.{_config.BaseDomain}";
    }

    #region Mode-specific implementations

    private async Task InitializeSelfSignedAsync()
    {
        // The CA service is initialised before the root CA file is read, so that file can be in
        // place by the time LoadRootCa looks for it.
        await _localCaService.InitializeAsync(false);
        LoadRootCa();

        var wildcard = GetWildcardHostname();
        var certPath = GetSelfSignedCertPath();

        if (File.Exists(certPath))
        {
            try
            {
                _currentCert = LoadCertificateFile(certPath);
                logger.LogInformation("[CertManager] Loaded existing self-signed wildcard cert: {Subject}, expires {Expiry}",
                    _currentCert.Subject, _currentCert.NotAfter);

                // Renews when fewer than 30 days remain. A certificate expiring in 20 days gives
                // NotAfter < now+30 and is reissued. One with 40 days left is kept.
                if (_currentCert.NotAfter < DateTime.UtcNow.AddDays(30))
                {
                    logger.LogInformation("[CertManager] Certificate expires within 30 days, auto-renewing...");
                    await ProvisionSelfSignedAsync(_config);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "[CertManager] Failed to load existing cert, regenerating...");
                // The result of the provision call is not checked. If issuing fails, whatever
                // certificate was loaded earlier, or null, stays current.
                await ProvisionSelfSignedAsync(_config);
            }
        }
        else
        {
            logger.LogInformation("[CertManager] No wildcard cert found, generating...");
            await ProvisionSelfSignedAsync(_config);
        }
    }

    private async Task<CertificateProvisionResult> ProvisionSelfSignedAsync(CertificateConfig config)
    {
        try
        {
            await _localCaService.InitializeAsync(false);
            LoadRootCa();

            // Built from the passed config's BaseDomain. The returned CertPath, however, comes
            // from GetSelfSignedCertPath, which reads _config.
            var wildcard = $"*.{config.BaseDomain}";

            // Always generate a wildcard certificate
            var cert = await _localCaService.IssueLeafCertificateAsync(wildcard, 365);

            // The old certificate is disposed before the new one is assigned. A listener still
            // holding the earlier instance from a previous event now holds a disposed object.
            lock (_lock)
            {
                _currentCert?.Dispose();
                _currentCert = cert;
            }

            // These stamps are written into _config, the current settings, and not into the config
            // passed in.
            _config.CertificateExpiry = cert.NotAfter;
            _config.LastProvisionedAt = DateTime.UtcNow;

            logger.LogInformation("[CertManager] Self-signed wildcard cert provisioned for {Wildcard}, expires {Expiry}",
                wildcard, cert.NotAfter);

            // Fire reload event
            CertificateChanged?.Invoke(this, new CertificateReloadEventArgs(cert));

            return new CertificateProvisionResult
            {
                Success = true,
                Message = $"Self-signed wildcard certificate issued for {wildcard}",
                CertPath = GetSelfSignedCertPath(),
                ExpiresAt = cert.NotAfter,
                Thumbprint = cert.Thumbprint,
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[CertManager] Failed to provision self-signed certificate");
            return new CertificateProvisionResult
            {
                Success = false,
                Message = $"Failed to provision self-signed certificate: {ex.Message}",
            };
        }
    }

    private string GetSelfSignedCertPath()
    {
        var wildcard = GetWildcardHostname();
        return _localCaService.GetLeafCertPath(wildcard);
    }

    /// <summary>
    /// Sets _rootCaCert only when a file loads. If no file is found or loading fails, the previous
    /// value is kept, which is null on first use.
    /// </summary>
    private void LoadRootCa()
    {
        var dataDir = _config.CertDataDir;
        var caCertPath = Path.Combine(dataDir, "root-ca.crt");
        // root-ca.crt takes priority. rootca.pem is tried only when the first file does not exist.
        if (!File.Exists(caCertPath))
        {
            // Check alternative locations
            caCertPath = Path.Combine(dataDir, "rootca.pem");
        }

        if (File.Exists(caCertPath))
        {
            try
            {
                _rootCaCert = LoadCertificateFile(caCertPath)!;
                logger.LogInformation("[CertManager] Root CA loaded: {Subject}, Thumbprint={Thumbprint}",
                    _rootCaCert.Subject, _rootCaCert.Thumbprint);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[CertManager] Failed to load Root CA from {Path}", caCertPath);
            }
        }
        else
        {
            logger.LogWarning("[CertManager] Root CA file not found in {Dir}", dataDir);
        }
    }

    private async Task InitializeLetsEncryptAsync()
    {
        var certPath = GetLetsEncryptCertPath();
        // GetLetsEncryptCertPath returns null for a missing file, and File.Exists(null) is false,
        // so that case goes to the provisioning branch.
        if (File.Exists(certPath))
        {
            try
            {
                _currentCert = LoadCertificateFile(certPath);
                logger.LogInformation("[CertManager] Loaded existing Let's Encrypt cert: {Subject}, expires {Expiry}",
                    _currentCert.Subject, _currentCert.NotAfter);

                // Check if renewal is needed (within 30 days)
                if (_currentCert.NotAfter < DateTime.UtcNow.AddDays(30))
                {
                    logger.LogInformation("[CertManager] Let's Encrypt cert expires within 30 days, auto-renewing...");
                    await ProvisionLetsEncryptAsync(_config);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "[CertManager] Failed to load existing Let's Encrypt cert, provisioning...");
                await ProvisionLetsEncryptAsync(_config);
            }
        }
        else
        {
            logger.LogInformation("[CertManager] No Let's Encrypt cert found, provisioning...");
            await ProvisionLetsEncryptAsync(_config);
        }
    }

    private async Task<CertificateProvisionResult> ProvisionLetsEncryptAsync(CertificateConfig config)
    {
        // Both checks run before any directory is created or the helper is called, so bad input
        // returns a failure with no side effects on disk.
        if (string.IsNullOrEmpty(config.AcmeEmail))
        {
            return new CertificateProvisionResult
            {
                Success = false,
                Message = "Email address is required for Let's Encrypt registration",
            };
        }

        if (config.DomainNames.Count == 0)
        {
            return new CertificateProvisionResult
            {
                Success = false,
                Message = "At least one domain name is required for Let's Encrypt",
            };
        }

        try
        {
            var dataDir = config.CertDataDir;
            // The data directory and its acme subfolder are created before the helper runs, and
            // the helper writes its output there.
            Directory.CreateDirectory(dataDir);

            var certOutputDir = Path.Combine(dataDir, "acme");
            Directory.CreateDirectory(certOutputDir);

            var result = await AcmeHelper.ProvisionCertificateAsync(config, certOutputDir, logger);

            // The certificate is loaded from the path the helper returns, not from the fixed
            // acme/certificate.pfx that GetLetsEncryptCertPath checks. A success without a path
            // returns the helper's result but swaps nothing and raises no event.
            if (result.Success && result.CertPath != null)
            {
                lock (_lock)
                {
                    _currentCert?.Dispose();
                    _currentCert = LoadCertificateFile(result.CertPath);
                }

                // The recorded expiry is the helper's ExpiresAt, not the NotAfter of the loaded
                // certificate.
                _config.CertificateExpiry = result.ExpiresAt;
                _config.LastProvisionedAt = DateTime.UtcNow;

                // Fire reload event
                CertificateChanged?.Invoke(this, new CertificateReloadEventArgs(_currentCert));
            }

            // The helper's result is returned as it is, including its message and path.
            return result;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[CertManager] Failed to provision Let's Encrypt certificate");
            return new CertificateProvisionResult
            {
                Success = false,
                Message = $"Let's Encrypt provisioning failed: {ex.Message}",
            };
        }
    }

    private string? GetLetsEncryptCertPath()
    {
        var dataDir = _config.CertDataDir;
        var acmeDir = Path.Combine(dataDir, "acme");
        var certPath = Path.Combine(acmeDir, "certificate.pfx");
        return File.Exists(certPath) ? certPath : null;
    }

    private async Task InitializeCustomAsync()
    {
        // A failure is only logged. Startup continues with no current certificate.
        var result = await ProvisionCustomAsync(_config);
        if (!result.Success)
        {
            logger.LogError("[CertManager] Failed to load custom certificate: {Message}", result.Message);
        }
    }

    /// <summary>
    /// Runs entirely synchronously. The Task return wraps each result with Task.FromResult so the
    /// method fits the same switch as the async modes.
    /// </summary>
    private Task<CertificateProvisionResult> ProvisionCustomAsync(CertificateConfig config)
    {
        if (string.IsNullOrEmpty(config.CustomCertPath))
        {
            return Task.FromResult(new CertificateProvisionResult
            {
                Success = false,
                Message = "Certificate file path is required for custom mode",
            });
        }

        if (!File.Exists(config.CustomCertPath))
        {
            return Task.FromResult(new CertificateProvisionResult
            {
                Success = false,
                Message = $"Certificate file not found: {config.CustomCertPath}",
            });
        }

        try
        {
            // The password is used only for the .pfx and .p12 branch of LoadCertificateFile. Other
            // extensions ignore it.
            var cert = LoadCertificateFile(config.CustomCertPath, config.CustomCertPassword);

            // If key file is specified, combine cert + key
            if (!string.IsNullOrEmpty(config.CustomKeyPath) && File.Exists(config.CustomKeyPath))
            {
                var keyPem = File.ReadAllText(config.CustomKeyPath);
                // Load the private key
                var rsa = RSA.Create();
                // RSA.ImportFromPem throws when the text contains no RSA key it can read. That
                // exception reaches the catch below and becomes a failure result.
                rsa.ImportFromPem(keyPem);
                var certWithKey = RSACertificateExtensions.CopyWithPrivateKey(cert, rsa);

                // Save as PFX
                var pfxPath = Path.Combine(config.CertDataDir, "custom", "certificate.pfx");
                Directory.CreateDirectory(Path.GetDirectoryName(pfxPath)!);
                // The combined certificate and key are exported to a fixed file,
                // custom/certificate.pfx, under the data directory. Each run overwrites it.
                File.WriteAllBytes(pfxPath, certWithKey.Export(X509ContentType.Pfx));

                lock (_lock)
                {
                    _currentCert?.Dispose();
                    _currentCert = certWithKey;
                }

                _config.CertificateExpiry = certWithKey.NotAfter;
                _config.LastProvisionedAt = DateTime.UtcNow;

                logger.LogInformation("[CertManager] Custom cert loaded (CRT+KEY): {Subject}, expires {Expiry}",
                    certWithKey.Subject, certWithKey.NotAfter);

                // Notify subscribers
                CertificateChanged?.Invoke(this, new CertificateReloadEventArgs(certWithKey));

                // The returned CertPath is the generated PFX, not the user's certificate file.
                return Task.FromResult(new CertificateProvisionResult
                {
                    Success = true,
                    Message = $"Custom certificate loaded: {certWithKey.Subject}",
                    CertPath = pfxPath,
                    ExpiresAt = certWithKey.NotAfter,
                    Thumbprint = certWithKey.Thumbprint,
                });
            }

            lock (_lock)
            {
                _currentCert?.Dispose();
                _currentCert = cert;
            }

            _config.CertificateExpiry = cert.NotAfter;
            _config.LastProvisionedAt = DateTime.UtcNow;

            logger.LogInformation("[CertManager] Custom cert loaded (PFX): {Subject}, expires {Expiry}",
                cert.Subject, cert.NotAfter);

            // Notify subscribers
            CertificateChanged?.Invoke(this, new CertificateReloadEventArgs(cert));

            return Task.FromResult(new CertificateProvisionResult
            {
                Success = true,
                Message = $"Custom certificate loaded: {cert.Subject}",
                CertPath = config.CustomCertPath,
                ExpiresAt = cert.NotAfter,
                Thumbprint = cert.Thumbprint,
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[CertManager] Failed to load custom certificate from {Path}", config.CustomCertPath);
            return Task.FromResult(new CertificateProvisionResult
            {
                Success = false,
                Message = $"Failed to load custom certificate: {ex.Message}",
            });
        }
    }

    private string? GetCustomCertPath()
    {
        // A configured path that exists is returned first, even when a combined PFX was generated
        // from it. The generated file is only the fallback.
        if (!string.IsNullOrEmpty(_config.CustomCertPath) && File.Exists(_config.CustomCertPath))
        {
            return _config.CustomCertPath;
        }

        var dataDir = _config.CertDataDir;
        var pfxPath = Path.Combine(dataDir, "custom", "certificate.pfx");
        return File.Exists(pfxPath) ? pfxPath : null;
    }

    #endregion

    #region Configuration persistence

    /// <summary>
    /// This method is static because a field initializer calls it, and it reads only its
    /// parameters, not the instance's fields.
    /// </summary>
    private static CertificateConfig LoadConfig(IConfiguration configuration, ILogger logger, ILanDomainProvider lanDomainProvider)
    {
        var config = new CertificateConfig();

        // 1. Start with appsettings.json defaults
        {
            // A missing or unparsable Certificate:Mode gives the enum's default value.
            // Enum.TryParse also accepts numeric strings here.
            config.Mode = Enum.TryParse<CertificateMode>(configuration["Certificate:Mode"], out var m) ? m : default;
            config.CertDataDir = configuration["LocalCa:DataDir"] ?? "/data/certs";
            // BaseDomain always comes from the domain provider. The saved file has no say over it,
            // so the domain cannot be changed through SwitchModeAsync.
            config.BaseDomain = lanDomainProvider.CurrentDomain;
            config.AcmeEmail = configuration["Certificate:AcmeEmail"] ?? "";
            config.AcmeDirectoryUrl = configuration["Certificate:AcmeDirectoryUrl"] ?? "https://acme-v02.api.letsencrypt.org/directory";
            config.ChallengeType = configuration["Certificate:ChallengeType"] ?? "http-01";
            config.DnsProvider = configuration["Certificate:DnsProvider"] ?? "";

            // DomainNames is replaced only when the section is present. Otherwise
            // CertificateConfig keeps its own default.
            var domainNames = configuration.GetSection("Certificate:DomainNames").Get<string[]>();
            if (domainNames != null)
            {
                config.DomainNames = domainNames.ToList();
            }

            config.CustomCertPath = configuration["Certificate:CustomCertPath"] ?? "";
            config.CustomKeyPath = configuration["Certificate:CustomKeyPath"] ?? "";
            config.CustomCertPassword = configuration["Certificate:CustomCertPassword"] ?? "";
        }

        // 2. Override with persisted config if exists (persisted config takes precedence)
        {
            // The saved file is found through CertDataDir from layer 1. Neither CertDataDir nor
            // BaseDomain is overridden by it.
            var configPath = Path.Combine(config.CertDataDir, "certificate-config.json");
            if (File.Exists(configPath))
            {
                try
                {
                    var json = File.ReadAllText(configPath);
                    var persisted = JsonSerializer.Deserialize<CertificateConfig>(json);
                    if (persisted != null)
                    {
                        // Each listed field is copied as it stands. A field absent from the JSON
                        // takes CertificateConfig's default instead of the appsettings value.
                        // DnsCredentials is set only from this file.
                        config.Mode = persisted.Mode;
                        config.AcmeEmail = persisted.AcmeEmail;
                        config.AcmeDirectoryUrl = persisted.AcmeDirectoryUrl;
                        config.ChallengeType = persisted.ChallengeType;
                        config.DnsProvider = persisted.DnsProvider;
                        config.DnsCredentials = persisted.DnsCredentials;
                        config.DomainNames = persisted.DomainNames;
                        config.CustomCertPath = persisted.CustomCertPath;
                        config.CustomKeyPath = persisted.CustomKeyPath;
                        config.CustomCertPassword = persisted.CustomCertPassword;
                        config.CertificateExpiry = persisted.CertificateExpiry;
                        config.LastProvisionedAt = persisted.LastProvisionedAt;
                    }
                }
                catch (Exception ex)
                {
                    // If reading or parsing the file fails, the appsettings values from layer 1
                    // are kept and startup continues.
                    logger.LogWarning(ex, "[CertManager] Failed to load persisted certificate config from {Path}", configPath);
                }
            }
        }

        return config;
    }

    /// <summary>
    /// Writes the whole config object, including every field that LoadConfig reads back, as
    /// indented JSON. The path matches the one LoadConfig reads.
    /// </summary>
    private void SaveConfig(CertificateConfig config)
    {
        try
        {
            var configPath = Path.Combine(config.CertDataDir, "certificate-config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
            var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(configPath, json);
            logger.LogInformation("[CertManager] Saved certificate config to {Path}", configPath);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[CertManager] Failed to save certificate config");
        }
    }

    #endregion

    #region Certificate loading utilities

    /// <summary>
    /// Loads a certificate from a file path, supporting PFX, PEM, and DER formats.
    /// </summary>
    public static X509Certificate2 LoadCertificateFile(string path, string? password = null)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();

        // The format is chosen only by file extension, compared without regard to case. For
        // example, CERT.PFX goes down the PKCS#12 path with the optional password.
        if (ext is ".pfx" or ".p12")
        {
            return X509CertificateLoader.LoadPkcs12FromFile(
                path,
                password,
                X509KeyStorageFlags.DefaultKeySet);
        }

        if (ext is ".pem" or ".crt" or ".cer")
        {
            try
            {
                // Try loading as PEM
                return X509Certificate2.CreateFromPemFile(path);
            }
            catch
            {
                // Fallback: try loading as DER
                try
                {
                    // Any exception from the PEM attempt, whatever its cause, moves on to this DER
                    // load.
                    return X509CertificateLoader.LoadCertificateFromFile(path);
                }
                catch
                {
                    // Last resort: read PEM content and strip headers for DER fallback
                    var pem = File.ReadAllText(path);
                    // Only the first BEGIN/END CERTIFICATE block is used. Any later certificates
                    // in a chain file are ignored.
                    var b64Start = pem.IndexOf("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal);
                    var b64End = pem.IndexOf("-----END CERTIFICATE-----", StringComparison.Ordinal);
                    if (b64Start >= 0 && b64End > b64Start)
                    {
                        // Takes the text between the two markers and trims it.
                        // Convert.FromBase64String skips the line breaks inside it. An invalid
                        // Base64 body throws FormatException, which is not caught here.
                        var b64 = pem.Substring(b64Start + "-----BEGIN CERTIFICATE-----".Length,
                            b64End - b64Start - "-----BEGIN CERTIFICATE-----".Length).Trim();
                        var der = Convert.FromBase64String(b64);
                        return X509CertificateLoader.LoadCertificate(der);
                    }
                    // Reached only when the file has no well-ordered pair of markers, for example
                    // an END marker before the BEGIN marker.
                    throw new InvalidOperationException($"Certificate file is neither a valid PEM (with or without key) nor a DER: {path}");
                }
            }
        }

        // Default: try DER
        return X509CertificateLoader.LoadCertificateFromFile(path);
    }

    #endregion
}
