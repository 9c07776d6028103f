/*
 * Keeps all secrets in a nested dictionary keyed by app id and then by key. The dictionary is
 * loaded once from the vault file in the constructor and rewritten in full by PersistVault after
 * every persisting change. Store, rotate, delete and import take the write lock, change the
 * dictionary and persist while still holding that lock; list, status and export take a read lock,
 * and get takes an upgradeable one. Each value passes through EncryptionHelper before it enters
 * the dictionary, and the whole dictionary passes through it again when written to disk. Export
 * serializes the dictionary and seals it with AES-GCM under a PBKDF2 key derived from a password;
 * import reverses this and merges without overwriting existing keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

// ---------------------------------------------------------------------------
// Supporting types
// ---------------------------------------------------------------------------

/// <summary>
/// Aggregated status information about the vault.
/// </summary>
public class VaultStatus
{
    public int TotalSecrets { get; set; }
    public int TotalApps { get; set; }
    /// <summary>
    /// Null when nothing has been stored or loaded, because GetVaultStatusAsync maps a
    /// DateTime.MinValue modification time to null.
    /// </summary>
    public DateTime? LastModified { get; set; }
    /// <summary>True when the vault is locked.</summary>
    public bool IsLocked { get; set; }
    public string EncryptionAlgorithm { get; set; } = "AES-256-GCM";
}

// ---------------------------------------------------------------------------
// SecretsVaultService
// ---------------------------------------------------------------------------

/// <summary>
/// Stores per-app secrets encrypted at rest in a single vault file.
/// File permissions 600 are applied to the vault file on Linux and macOS.
/// </summary>
public sealed class SecretsVaultService : ISecretsVaultService
{
    private readonly ILogger<SecretsVaultService> _logger;
    private readonly string _vaultPath;
    private readonly string _vaultDir;

    // In-memory vault: appId → key → SecretEntry (encrypted values)
    private Dictionary<string, Dictionary<string, SecretEntry>> _vault;
    /// <summary>
    /// Holds the newest UpdatedAt among the entries, or DateTime.MinValue when there are none; each
    /// persisting change sets it and LoadVaultFromDisk rebuilds it.
    /// </summary>
    private DateTime _lastModified;

    // Set when an existing vault file could not be loaded; PersistVault then refuses to write.
    private bool _vaultLoadFailed;

    // File layout
    private const string VaultFileName = "vault.enc";
    private const string Pbkdf2SaltFile = "export.key";
    /// <summary>
    /// Used by both export and import; an export made with a different count would derive a
    /// different key and fail the tag check on import.
    /// </summary>
    private const int Pbkdf2Iterations = 600_000;
    /// <summary>
    /// Salt, nonce and tag sizes fix the export byte layout; EncryptWithKey and DecryptWithPassword
    /// both slice at these offsets, so changing any one of them makes existing exports unreadable.
    /// </summary>
    private const int Pbkdf2SaltSize = 32;
    private const int AesKeySize = 32;   // 256-bit
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// The same options serialize the vault for export and deserialize it on import.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// Uses the default case-sensitive comparer, so "api-key" is accepted and "API-KEY" is
    /// rejected.
    /// </summary>
    private static readonly HashSet<string> ValidTypes = new()
    {
        "database", "sso", "api-key", "certificate", "generic"
    };

    // Thread-safety: reader-writer lock protects the in-memory vault dict.
    private readonly ReaderWriterLockSlim _lock = new();

    /// <summary>
    /// Order matters: the directory must exist before LoadVaultFromDisk reads from it and
    /// PersistVault later writes into it. A missing MelneVex:DataPath throws, but directory or load
    /// failures are only logged and leave an empty vault.
    /// </summary>
    public SecretsVaultService(
        ILogger<SecretsVaultService> logger,
        IConfiguration configuration)
    {
        _logger = logger;

        var dataPath = configuration["MelneVex:DataPath"]
            ?? throw new InvalidOperationException("MelneVex:DataPath is not configured. Contact your IT administrator.");

        // With DataPath set to /data, the vault file becomes /data/vault/vault.enc.
        _vaultDir = Path.Combine(dataPath, "vault");
        _vaultPath = Path.Combine(_vaultDir, VaultFileName);

        _vault = new Dictionary<string, Dictionary<string, SecretEntry>>();
        _lastModified = DateTime.MinValue;

        InitializeVaultDirectory();
        LoadVaultFromDisk();
    }

    // -------------------------------------------------------------------------
    // ISecretsVaultService implementation
    // -------------------------------------------------------------------------

    public Task<SecretEntry> StoreSecretAsync(
        SecretStoreRequest request,
        string accessedBy,
        CancellationToken ct = default)
    {
        // Validation runs before any lock is taken, so bad ids fail without touching the vault.
        Sanitize(request.AppId, nameof(request.AppId));
        Sanitize(request.Key, nameof(request.Key));
        // Type is checked only on store; RotateSecretAsync keeps whatever type the entry already
        // has.
        ValidateType(request.Type);

        if (string.IsNullOrWhiteSpace(request.Value))
            throw new ArgumentException("Secret value cannot be empty.", nameof(request));

        SecretEntry entry;
        // The write lock covers lookup, change and PersistVault, so two concurrent stores to the
        // same key run one after the other and each sees the version the other left.
        _lock.EnterWriteLock();
        try
        {
            if (!_vault.TryGetValue(request.AppId, out var appSecrets))
            {
                appSecrets = new Dictionary<string, SecretEntry>();
                _vault[request.AppId] = appSecrets;
            }

            var now = DateTime.UtcNow;
            // Only the output of EncryptionHelper.Encrypt goes into the entry; request.Value
            // itself is not kept.
            var encryptedValue = EncryptionHelper.Encrypt(request.Value);

            // The existing entry is changed in place, so the returned object is the same instance
            // the dictionary holds.
            if (appSecrets.TryGetValue(request.Key, out var existing))
            {
                // Update: increment version, preserve creation timestamp
                entry = existing;
                entry.EncryptedValue = encryptedValue;
                // Version is kept as a decimal string, so "2" becomes "3"; a stored version that
                // is not numeric makes int.Parse throw a FormatException.
                entry.Version = (int.Parse(entry.Version) + 1).ToString();
                entry.UpdatedAt = now;
                // A null description keeps the old one, while an empty string replaces it.
                entry.Description = request.Description ?? entry.Description;
                entry.Type = request.Type;
                entry.SetBy = accessedBy;
            }
            else
            {
                entry = new SecretEntry
                {
                    AppId = request.AppId,
                    Key = request.Key,
                    EncryptedValue = encryptedValue,
                    Version = "1",
                    CreatedAt = now,
                    UpdatedAt = now,
                    Description = request.Description,
                    Type = request.Type,
                    SetBy = accessedBy
                };
                appSecrets[request.Key] = entry;
            }

            _lastModified = now;
            // If PersistVault throws, the exception reaches the caller after the dictionary has
            // already been changed.
            PersistVault();
        }
        finally
        {
            _lock.ExitWriteLock();
        }

        // Logged after the lock is released, and only ids, the caller and the version appear,
        // never the value.
        _logger.LogInformation(
            "[SecretsVault] Action=Store AppId={AppId} Key={Key} AccessedBy={AccessedBy} Version={Version}",
            request.AppId, request.Key, accessedBy, entry.Version);

        return Task.FromResult(entry);
    }

    public Task<SecretEntry?> GetSecretAsync(
        string appId,
        string key,
        string accessedBy,
        CancellationToken ct = default)
    {
        Sanitize(appId, nameof(appId));
        Sanitize(key, nameof(key));

        // The upgradeable read keeps the miss path read-only and lets a hit upgrade to write. Only
        // one thread can hold the upgradeable lock at a time, so concurrent gets run one after
        // another.
        _lock.EnterUpgradeableReadLock();
        try
        {
            if (!_vault.TryGetValue(appId, out var appSecrets) ||
                !appSecrets.TryGetValue(key, out var entry))
            {
                _logger.LogWarning(
                    "[SecretsVault] Action=GetMiss AppId={AppId} Key={Key} AccessedBy={AccessedBy}",
                    appId, key, accessedBy);
                return Task.FromResult<SecretEntry?>(null);
            }

            // Update access tracking under a write lock
            _lock.EnterWriteLock();
            try
            {
                // These counters change only in memory here; they reach the file when a later
                // store, rotate, delete or import calls PersistVault.
                entry.LastAccessedAt = DateTime.UtcNow;
                entry.AccessCount++;
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            _logger.LogInformation(
                "[SecretsVault] Action=Get AppId={AppId} Key={Key} AccessedBy={AccessedBy} AccessCount={AccessCount}",
                appId, key, accessedBy, entry.AccessCount);

            // No decryption happens here; the entry is returned with EncryptedValue exactly as
            // stored.
            return Task.FromResult<SecretEntry?>(entry);
        }
        finally
        {
            _lock.ExitUpgradeableReadLock();
        }
    }

    public Task<List<SecretEntry>> ListSecretsAsync(
        string appId,
        CancellationToken ct = default)
    {
        Sanitize(appId, nameof(appId));

        _lock.EnterReadLock();
        try
        {
            // An unknown app yields an empty list, never null.
            if (!_vault.TryGetValue(appId, out var appSecrets))
                return Task.FromResult(new List<SecretEntry>());

            // Return carefully — never expose actual secret values
            var metadata = appSecrets.Values.Select(e => new SecretEntry
            {
                AppId = e.AppId,
                Key = e.Key,
                EncryptedValue = "", // ALWAYS empty
                Version = e.Version,
                CreatedAt = e.CreatedAt,
                UpdatedAt = e.UpdatedAt,
                LastAccessedAt = e.LastAccessedAt,
                AccessCount = e.AccessCount,
                Description = e.Description,
                Type = e.Type
            }).ToList();

            // The list holds fresh copies, so changing them does not affect the stored entries.
            return Task.FromResult(metadata);
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    /// <summary>
    /// Unlike StoreSecretAsync, a missing key throws KeyNotFoundException instead of creating an
    /// entry, and Type and Description stay unchanged.
    /// </summary>
    public Task<SecretEntry> RotateSecretAsync(
        string appId,
        string key,
        string newValue,
        string accessedBy,
        CancellationToken ct = default)
    {
        Sanitize(appId, nameof(appId));
        Sanitize(key, nameof(key));

        if (string.IsNullOrWhiteSpace(newValue))
            throw new ArgumentException("New secret value cannot be empty.", nameof(newValue));

        _lock.EnterWriteLock();
        try
        {
            if (!_vault.TryGetValue(appId, out var appSecrets) ||
                !appSecrets.TryGetValue(key, out var existing))
            {
                throw new KeyNotFoundException($"Secret '{key}' not found for app '{appId}'.");
            }

            var now = DateTime.UtcNow;
            // Parsed before any field is changed, so a version that is not numeric throws while
            // the entry is still untouched.
            var previousVersion = int.Parse(existing.Version);

            existing.EncryptedValue = EncryptionHelper.Encrypt(newValue);
            existing.Version = (previousVersion + 1).ToString();
            existing.UpdatedAt = now;
            existing.LastAccessedAt = now; // rotation is a significant access
            // AccessCount is not incremented by a rotation, only LastAccessedAt moves.
            existing.SetBy = accessedBy;

            _lastModified = now;
            PersistVault();

            _logger.LogInformation(
                "[SecretsVault] Action=Rotate AppId={AppId} Key={Key} AccessedBy={AccessedBy} NewVersion={Version}",
                appId, key, accessedBy, existing.Version);

            return Task.FromResult(existing);
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    public Task<bool> DeleteSecretAsync(
        string appId,
        string key,
        string accessedBy,
        CancellationToken ct = default)
    {
        Sanitize(appId, nameof(appId));
        Sanitize(key, nameof(key));

        _lock.EnterWriteLock();
        try
        {
            // A missing app or key returns false without rewriting the file.
            if (!_vault.TryGetValue(appId, out var appSecrets) ||
                !appSecrets.TryGetValue(key, out _))
            {
                return Task.FromResult(false);
            }

            // After the presence check above, Remove returns true on this path, so the file is
            // always rewritten when a key existed.
            var removed = appSecrets.Remove(key);

            // If no secrets remain for this app, remove the app entry too
            if (appSecrets.Count == 0)
                _vault.Remove(appId);

            if (removed)
            {
                _lastModified = DateTime.UtcNow;
                PersistVault();
            }

            _logger.LogInformation(
                "[SecretsVault] Action=Delete AppId={AppId} Key={Key} AccessedBy={AccessedBy} Result={Result}",
                appId, key, accessedBy, removed);

            return Task.FromResult(removed);
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    public Task<SecretExport> ExportVaultAsync(
        string password,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("Export password is required.", nameof(password));

        // A read lock is enough because the dictionary is only serialized; stores wait until
        // serialization and encryption finish.
        _lock.EnterReadLock();
        string encryptedData;
        string checksum;
        try
        {
            var json = JsonSerializer.Serialize(_vault, JsonOptions);
            // The checksum covers the plaintext JSON before encryption; import recomputes it over
            // the decrypted string, so both sides hash identical text.
            checksum = ComputeSha256Hex(json);

            // Derive export key using PBKDF2 with a fresh random salt per export
            var exportSalt = new byte[Pbkdf2SaltSize];
            // A new salt for each export gives a different key each time, even for the same
            // password; the salt is written into the payload so import can derive the key again.
            RandomNumberGenerator.Fill(exportSalt);
            var exportKey = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password),
                exportSalt,
                Pbkdf2Iterations,
                HashAlgorithmName.SHA256,
                AesKeySize);

            encryptedData = EncryptWithKey(json, exportKey, exportSalt);
        }
        finally
        {
            _lock.ExitReadLock();
        }

        // ImportVaultAsync does not read this Version; only EncryptedData and Checksum are used.
        var export = new SecretExport
        {
            Version = "1",
            ExportedAt = DateTime.UtcNow,
            EncryptedData = encryptedData,
            Checksum = checksum
        };

        _logger.LogInformation(
            "[SecretsVault] Action=Export Checksum={Checksum}",
            checksum);

        return Task.FromResult(export);
    }

    public Task<ImportResult> ImportVaultAsync(
        SecretExport data,
        string password,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("Import password is required.", nameof(password));

        // An empty payload returns a failed result instead of throwing; only a blank password
        // throws.
        if (string.IsNullOrWhiteSpace(data.EncryptedData))
        {
            return Task.FromResult(new ImportResult
            {
                Success = false,
                Errors = ["No encrypted data provided."]
            });
        }

        // Decrypt the exported payload
        string decryptedJson;
        try
        {
            // A wrong password or altered bytes fail the AES-GCM tag check, which shows up as a
            // CryptographicException and becomes a failed result.
            decryptedJson = DecryptWithPassword(data.EncryptedData, password);
        }
        catch (CryptographicException ex)
        {
            _logger.LogWarning(ex, "[SecretsVault] Action=ImportFailed Reason=DecryptionError");
            return Task.FromResult(new ImportResult
            {
                Success = false,
                Errors = ["Decryption failed. Wrong password or corrupted data."]
            });
        }

        // Verify checksum (ALL-OR-NOTHING)
        if (!string.IsNullOrWhiteSpace(data.Checksum))
        {
            // When the export has a blank checksum this whole check is skipped. FixedTimeEquals
            // compares the decoded bytes, so an upper-case hex checksum still matches, and digests
            // of different lengths simply compare unequal.
            var computedChecksum = ComputeSha256Hex(decryptedJson);
            if (!CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(data.Checksum),
                Convert.FromHexString(computedChecksum)))
            {
                _logger.LogWarning("[SecretsVault] Action=ImportFailed Reason=ChecksumMismatch");
                return Task.FromResult(new ImportResult
                {
                    Success = false,
                    Errors = ["Checksum mismatch. Data may be corrupted or tampered with."]
                });
            }
        }

        // Deserialize incoming secrets
        Dictionary<string, Dictionary<string, SecretEntry>> incomingVault;
        try
        {
            // A JSON literal null deserializes to null and is replaced by an empty vault, so the
            // import succeeds with zero entries imported.
            incomingVault = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, SecretEntry>>>(decryptedJson, JsonOptions)
                ?? new Dictionary<string, Dictionary<string, SecretEntry>>();
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "[SecretsVault] Action=ImportFailed Reason=DeserializationError");
            return Task.FromResult(new ImportResult
            {
                Success = false,
                Errors = ["Failed to parse vault data."]
            });
        }

        // Merge strategy: new secrets are added; keys that already exist are skipped and reported.
        var errors = new List<string>();
        int imported = 0;

        // All merging happens under one write lock followed by one PersistVault, so readers are
        // blocked until the merge and the write are complete.
        _lock.EnterWriteLock();
        try
        {
            foreach (var (appId, incomingApp) in incomingVault)
            {
                try
                {
                    Sanitize(appId, nameof(appId));
                }
                catch (ArgumentException ex)
                {
                    errors.Add($"Skipping invalid appId '{appId}': {ex.Message}");
                    continue;
                }

                // An app that does not exist locally is added as a copy of the incoming
                // dictionary, and all of its entries are counted as imported.
                if (!_vault.TryGetValue(appId, out var existingApp))
                {
                    _vault[appId] = new Dictionary<string, SecretEntry>(incomingApp);
                    imported += incomingApp.Count;
                    continue;
                }

                foreach (var (key, incomingEntry) in incomingApp)
                {
                    try
                    {
                        Sanitize(key, nameof(key));
                    }
                    catch (ArgumentException ex)
                    {
                        errors.Add($"Skipping invalid key '{key}' in app '{appId}': {ex.Message}");
                        continue;
                    }

                    // Existing keys are never overwritten; for example, importing keys a and b
                    // into an app that already has a gives ImportedCount 1 and one error.
                    if (existingApp.ContainsKey(key))
                    {
                        errors.Add($"Skipping existing key '{key}' in app '{appId}'.");
                        continue;
                    }

                    existingApp[key] = incomingEntry;
                    imported++;
                }
            }

            // With nothing imported, the file and _lastModified are left as they were.
            if (imported > 0)
            {
                _lastModified = DateTime.UtcNow;
                PersistVault();
            }
        }
        finally
        {
            _lock.ExitWriteLock();
        }

        _logger.LogInformation(
            "[SecretsVault] Action=Import ImportedCount={ImportedCount} ErrorCount={ErrorCount}",
            imported, errors.Count);

        // Success stays true even when every entry was skipped, so callers must inspect Errors and
        // ImportedCount.
        return Task.FromResult(new ImportResult
        {
            Success = true,
            ImportedCount = imported,
            Errors = errors
        });
    }

    public Task<VaultStatus> GetVaultStatusAsync(CancellationToken ct = default)
    {
        _lock.EnterReadLock();
        try
        {
            var totalSecrets = _vault.Values.Sum(app => app.Count);
            var totalApps = _vault.Count;

            return Task.FromResult(new VaultStatus
            {
                TotalSecrets = totalSecrets,
                TotalApps = totalApps,
                LastModified = _lastModified == DateTime.MinValue ? null : _lastModified,
                IsLocked = false,
                EncryptionAlgorithm = "AES-256-GCM"
            });
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    // -------------------------------------------------------------------------
    // Vault directory and file management
    // -------------------------------------------------------------------------

    /// <summary>
    /// Creates the vault directory with restricted permissions (700 on Linux and macOS).
    /// </summary>
    private void InitializeVaultDirectory()
    {
        try
        {
            // CreateDirectory does nothing when the directory already exists, so a restart reuses
            // it.
            Directory.CreateDirectory(_vaultDir);

            // Restrict directory permissions on Linux and macOS
            if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            {
                // chmod 700
                var mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
                // The mode is applied again at every start, even to a directory that already
                // existed.
                File.SetUnixFileMode(_vaultDir, mode);
            }
        }
        catch (Exception ex)
        {
            // Failures here are only logged; a directory that could not be created shows up later
            // when PersistVault throws on its write.
            _logger.LogWarning(ex, "[SecretsVault] Failed to initialize vault directory at {Dir}", _vaultDir);
        }
    }

    /// <summary>
    /// Loads the encrypted vault file from disk into the in-memory dictionary.
    /// </summary>
    private void LoadVaultFromDisk()
    {
        // A missing file is the normal first-run case and leaves the empty dictionary set in the
        // constructor.
        if (!File.Exists(_vaultPath))
        {
            _logger.LogInformation(
                "[SecretsVault] No existing vault file found at {Path}. Starting with empty vault.",
                _vaultPath);
            return;
        }

        try
        {
            // Trim makes a file holding only whitespace count as empty.
            var encryptedJson = File.ReadAllText(_vaultPath).Trim();
            if (string.IsNullOrEmpty(encryptedJson))
            {
                _logger.LogWarning("[SecretsVault] Vault file is empty at {Path}. Starting with empty vault.", _vaultPath);
                return;
            }

            // The whole file is decrypted as one object through EncryptionHelper, matching how
            // PersistVault writes it with EncryptObject; a null result becomes an empty vault.
            var decrypted = EncryptionHelper.DecryptObject<Dictionary<string, Dictionary<string, SecretEntry>>>(encryptedJson);
            _vault = decrypted ?? new Dictionary<string, Dictionary<string, SecretEntry>>();

            // Rebuild last modified from entries
            _lastModified = _vault.Values
                .SelectMany(app => app.Values)
                .OrderByDescending(e => e.UpdatedAt)
                .FirstOrDefault()?.UpdatedAt ?? DateTime.MinValue;

            _logger.LogInformation(
                "[SecretsVault] Loaded {Count} secrets for {Apps} apps from {Path}",
                _vault.Values.Sum(a => a.Count),
                _vault.Count,
                _vaultPath);
        }
        catch (Exception ex)
        {
            // Any failure, including a file that EncryptionHelper cannot decrypt, is logged and
            // replaced by an empty vault, which PersistVault will not write over the existing
            // file.
            _logger.LogError(ex, "[SecretsVault] Failed to load vault from {Path}. Starting with empty vault.", _vaultPath);
            _vault = new Dictionary<string, Dictionary<string, SecretEntry>>();
            _vaultLoadFailed = true;
        }
    }

    /// <summary>
    /// Writes the current vault to disk (encrypted) with restricted file permissions.
    /// Used after every mutating operation.
    /// </summary>
    private void PersistVault()
    {
        try
        {
            if (_vaultLoadFailed)
                throw new InvalidOperationException("The existing vault file could not be loaded; it will not be overwritten.");

            // The entire dictionary is encrypted and rewritten on each call, so the cost grows
            // with the total number of secrets.
            var encrypted = EncryptionHelper.EncryptObject(_vault);
            File.WriteAllText(_vaultPath, encrypted);

            // Enforce file permissions 600 (owner read/write only)
            if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            {
                try
                {
                    // A newly created file starts with the process default mode and is narrowed to
                    // owner read and write here.
                    File.SetUnixFileMode(_vaultPath,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
                catch
                {
                    // Best effort: the vault is already written.
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SecretsVault] Failed to persist vault to {Path}", _vaultPath);
            // Rethrown so the changing call fails instead of reporting success for a change that
            // was not saved.
            throw;
        }
    }

    // -------------------------------------------------------------------------
    // Private helpers — cryptography
    // -------------------------------------------------------------------------

    /// <summary>
    /// Encrypts plaintext using AES-256-GCM with a caller-supplied key.
    /// Output format: Base64(salt[32] + nonce[12] + ciphertext[N] + tag[16]).
    /// </summary>
    private static string EncryptWithKey(string plaintext, byte[] key, byte[] salt)
    {
        // GCM adds no padding, so ciphertext length equals plaintext byte length; for example, 100
        // UTF-8 bytes give 32 + 12 + 100 + 16 = 160 bytes, which Base64 encodes to 216 characters.
        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        var nonce = new byte[NonceSize];
        // A fresh random nonce is drawn for each call, so no nonce is reused with a key.
        RandomNumberGenerator.Fill(nonce);

        var cipherBytes = new byte[plainBytes.Length];
        var tag = new byte[TagSize];

        using var aesGcm = new AesGcm(key, TagSize);
        aesGcm.Encrypt(nonce, plainBytes, cipherBytes, tag);

        var combined = new byte[Pbkdf2SaltSize + NonceSize + cipherBytes.Length + TagSize];
        // The salt comes from the caller and is only copied here, so it must be the same salt that
        // was used to derive key.
        Buffer.BlockCopy(salt, 0, combined, 0, Pbkdf2SaltSize);
        Buffer.BlockCopy(nonce, 0, combined, Pbkdf2SaltSize, NonceSize);
        Buffer.BlockCopy(cipherBytes, 0, combined, Pbkdf2SaltSize + NonceSize, cipherBytes.Length);
        Buffer.BlockCopy(tag, 0, combined, Pbkdf2SaltSize + NonceSize + cipherBytes.Length, TagSize);

        return Convert.ToBase64String(combined);
    }

    /// <summary>
    /// Decrypts an export payload (salt + nonce + ciphertext + tag) using a password-derived key.
    /// </summary>
    private static string DecryptWithPassword(string encryptedBase64, string password)
    {
        // Input that is not valid Base64 throws FormatException rather than
        // CryptographicException.
        var combined = Convert.FromBase64String(encryptedBase64);
        // 60 bytes is the minimum and corresponds to an empty plaintext; anything shorter cannot
        // hold salt, nonce and tag.
        if (combined.Length < Pbkdf2SaltSize + NonceSize + TagSize)
            throw new CryptographicException("Encrypted data is too short.");

        var salt = new byte[Pbkdf2SaltSize];
        Buffer.BlockCopy(combined, 0, salt, 0, Pbkdf2SaltSize);

        // Must use the same iterations, hash and key size as ExportVaultAsync, or the derived key
        // differs and the tag check fails.
        var key = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            Pbkdf2Iterations,
            HashAlgorithmName.SHA256,
            AesKeySize);

        var nonce = new byte[NonceSize];
        // For a 160-byte payload the ciphertext is 160 - 32 - 12 - 16 = 100 bytes.
        var cipherBytes = new byte[combined.Length - Pbkdf2SaltSize - NonceSize - TagSize];
        var tag = new byte[TagSize];

        Buffer.BlockCopy(combined, Pbkdf2SaltSize, nonce, 0, NonceSize);
        Buffer.BlockCopy(combined, Pbkdf2SaltSize + NonceSize, cipherBytes, 0, cipherBytes.Length);
        Buffer.BlockCopy(combined, Pbkdf2SaltSize + NonceSize + cipherBytes.Length, tag, 0, TagSize);

        var plainBytes = new byte[cipherBytes.Length];
        using var aesGcm = new AesGcm(key, TagSize);
        // Decrypt checks the tag before releasing plaintext and throws a CryptographicException
        // subtype on mismatch.
        aesGcm.Decrypt(nonce, cipherBytes, tag, plainBytes);

        CryptographicOperations.ZeroMemory(key);
        return Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// Returns the 64-character lower-case hex SHA-256 of the UTF-8 bytes; export stores this
    /// string and import compares against it.
    /// </summary>
    private static string ComputeSha256Hex(string data)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(data));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    // -------------------------------------------------------------------------
    // Private helpers — validation
    // -------------------------------------------------------------------------

    private static void Sanitize(string value, string paramName)
    {
        // IsNullOrWhiteSpace also covers null, so a null id throws ArgumentException here rather
        // than failing later as a null dictionary key.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{paramName} is required.", paramName);

        // Plain substring checks, so "my.app" passes while "my..app", "a/b" and "a\b" are
        // rejected.
        if (value.Contains("..") || value.Contains('/') || value.Contains('\\'))
            throw new ArgumentException($"{paramName} contains invalid characters.", paramName);
    }

    /// <summary>
    /// Called only by StoreSecretAsync, before any lock is taken.
    /// </summary>
    private static void ValidateType(string type)
    {
        if (!ValidTypes.Contains(type))
            throw new ArgumentException($"Invalid secret type '{type}'. Valid types: {string.Join(", ", ValidTypes)}", nameof(type));
    }
}
