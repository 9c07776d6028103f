/*
 * Keeps one encrypted JSON record per instance on disk and reads it back, sealing each file with
 * AES-GCM under a single master key. That key is created on first use and then cached for the life
 * of the object. Save serializes the record, encrypts it into a nonce, ciphertext and tag
 * envelope, writes it and narrows its permissions; Load and List read files and open the same
 * envelope. _fileLock serializes master key creation, saves and deletes, while loads and listings
 * read without it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelneVex.Platform.Services.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Encrypted per-instance secret catalog: AES-256-GCM on-disk vault with restricted directory permissions.
/// <para>
/// On-disk layout:
/// <code>
///   {DataPath}/secrets/app/{instanceId}.json.enc   — one file per provisioned instance
///   {DataPath}/secrets/_master.key                 — 32-byte master key, generated on first use
/// </code>
/// </para>
/// </summary>
public class AppSecretCatalog : IAppSecretCatalog
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly ILogger<AppSecretCatalog> _logger;
    private readonly string _secretsDir;
    private readonly string _masterKeyPath;
    /// <summary>
    /// This is null until the first encrypt or decrypt; after that the cached bytes are used and
    /// the key file is not read again.
    /// </summary>
    private byte[]? _masterKey;
    private readonly object _fileLock = new();

    public AppSecretCatalog(ILogger<AppSecretCatalog> logger, IConfiguration configuration)
    {
        _logger = logger;

        // A missing DataPath fails construction outright. Failures to create or restrict the
        // directories below are only logged, so later writes fail instead.
        var dataPath = configuration["MelneVex:DataPath"]
            ?? throw new InvalidOperationException(
                "MelneVex:DataPath is not configured. Contact your IT administrator.");

        _secretsDir = Path.Combine(dataPath, "secrets", "app");
        _masterKeyPath = Path.Combine(dataPath, "secrets", "_master.key");

        try
        {
            Directory.CreateDirectory(_secretsDir);
            Directory.CreateDirectory(Path.GetDirectoryName(_masterKeyPath)!);
            RestrictPermissions(_secretsDir, isDir: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[AppSecretCatalog] Failed to set permissions on {Dir}", _secretsDir);
        }

        _logger.LogInformation("[AppSecretCatalog] Initialized at {Dir}", _secretsDir);
    }

    // ── Master key ───────────────────────────────────────────────────────────

    private byte[] GetOrCreateMasterKey()
    {
        // The unlocked test serves the common cached case. The second test inside the lock stops
        // two first callers from each generating and writing a different key.
        if (_masterKey != null)
            return _masterKey;

        lock (_fileLock)
        {
            if (_masterKey != null) return _masterKey;

            if (File.Exists(_masterKeyPath))
            {
                var keyBytes = File.ReadAllBytes(_masterKeyPath);
                // A wrong-length file throws on every call, because _masterKey stays null and the
                // next call reads the file again.
                if (keyBytes.Length != 32)
                    throw new InvalidOperationException(
                        $"Master key at {_masterKeyPath} is corrupt (expected 32 bytes, got {keyBytes.Length}). " +
                        "Delete the file and restart to regenerate it — existing app secrets will be unreadable.");
                _masterKey = keyBytes;
            }
            else
            {
                // The key is written to disk before it is returned, so records encrypted in this
                // process can be decrypted after a restart.
                _masterKey = RandomNumberGenerator.GetBytes(32);
                File.WriteAllBytes(_masterKeyPath, _masterKey);
                RestrictPermissions(_masterKeyPath, isDir: false);
                _logger.LogInformation("[AppSecretCatalog] Generated new master key at {Path}", _masterKeyPath);
            }

            return _masterKey;
        }
    }

    // ── File path helper ─────────────────────────────────────────────────────

    private string GetPath(string instanceId)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
            throw new ArgumentException("instanceId is required", nameof(instanceId));

        // Sanitise instanceId to be a safe filename component
        var safe = instanceId.Replace("..", "").Replace("/", "").Replace("\\", "");
        // Example: "a/../b" becomes "a//b" after the first replace and then "ab". Different ids
        // can therefore share one file; "a/b" and "ab" both map to "ab.json.enc".
        return Path.Combine(_secretsDir, $"{safe}.json.enc");
    }

    // ── Encryption / Decryption ──────────────────────────────────────────────

    private byte[] Encrypt(AppSecretRecord record)
    {
        var json = JsonSerializer.Serialize(record, JsonOptions);
        var plainBytes = Encoding.UTF8.GetBytes(json);
        var key = GetOrCreateMasterKey();

        // A fresh random nonce on every call means saving the same record twice produces different
        // bytes. The nonce is stored in the envelope so Decrypt can read it back.
        var nonce = RandomNumberGenerator.GetBytes(12);  // 96-bit nonce
        var ciphertext = new byte[plainBytes.Length];
        var tag = new byte[16];                          // 128-bit GCM tag

        using var aes = new AesGcm(key, tag.Length);
        aes.Encrypt(nonce, plainBytes, ciphertext, tag);

        // Envelope: [12-byte nonce][ciphertext][16-byte tag]
        var envelope = new byte[12 + ciphertext.Length + 16];
        // Example: 100 bytes of JSON give a 128-byte file, with the nonce at offsets 0 to 11, the
        // ciphertext at 12 to 111 and the tag at 112 to 127.
        Buffer.BlockCopy(nonce, 0, envelope, 0, 12);
        Buffer.BlockCopy(ciphertext, 0, envelope, 12, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, envelope, 12 + ciphertext.Length, 16);
        return envelope;
    }

    private AppSecretRecord Decrypt(byte[] fileBytes)
    {
        if (fileBytes.Length < 28) // At least 12 (nonce) + 16 (tag) with empty ciphertext
            throw new InvalidDataException(
                $"Encrypted file is too short ({fileBytes.Length} bytes). " +
                "Expected at least 28 bytes (nonce + tag).");

        var key = GetOrCreateMasterKey();

        var nonce = new byte[12];
        var tag = new byte[16];
        // The ciphertext is whatever remains after the fixed 28 bytes, mirroring Encrypt's layout;
        // a 128-byte file yields 100 bytes read from offset 12 and the tag from offset 112.
        var ciphertext = new byte[fileBytes.Length - 12 - 16];

        Buffer.BlockCopy(fileBytes, 0, nonce, 0, 12);
        Buffer.BlockCopy(fileBytes, 12, ciphertext, 0, ciphertext.Length);
        Buffer.BlockCopy(fileBytes, 12 + ciphertext.Length, tag, 0, 16);

        var plainBytes = new byte[ciphertext.Length];

        using var aes = new AesGcm(key, tag.Length);
        aes.Decrypt(nonce, ciphertext, tag, plainBytes); // throws CryptographicException on tamper/wrong key

        var json = Encoding.UTF8.GetString(plainBytes);
        return JsonSerializer.Deserialize<AppSecretRecord>(json)!;
    }

    // ── CRUD ─────────────────────────────────────────────────────────────────

    public async Task SaveAsync(AppSecretRecord record, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(record.InstanceId))
            throw new ArgumentException("InstanceId is required", nameof(record));

        var path = GetPath(record.InstanceId);
        // UpdatedAt is set on the caller's own record before encryption, so the stored copy and
        // the caller's object carry the same timestamp.
        record.UpdatedAt = DateTime.UtcNow;

        // The token only stops the work from starting; once running, the locked encrypt and write
        // run to completion.
        await Task.Run(() =>
        {
            // The lock keeps a save from interleaving with another save or a delete. Encrypt may
            // take the same lock again to create the master key, which C#'s reentrant lock allows.
            lock (_fileLock)
            {
                var encrypted = Encrypt(record);
                File.WriteAllBytes(path, encrypted);
                RestrictPermissions(path, isDir: false);
            }
        }, ct);

        _logger.LogInformation(
            "[AppSecretCatalog] Saved encrypted secrets for instance {InstanceId} (app={AppId})",
            record.InstanceId, record.AppId);
    }

    public async Task<AppSecretRecord?> LoadAsync(string instanceId, CancellationToken ct = default)
    {
        var path = GetPath(instanceId);

        if (!File.Exists(path))
            return null;

        var result = await Task.Run(() =>
        {
            try
            {
                var bytes = File.ReadAllBytes(path);
                return Decrypt(bytes);
            }
            catch (CryptographicException ex)
            {
                // An authentication failure is rethrown, so callers can tell a wrong key or
                // altered file apart from a missing record.
                _logger.LogError(ex,
                    "[AppSecretCatalog] Decryption failed for {InstanceId} — file may be tampered or key mismatch",
                    instanceId);
                throw new InvalidOperationException(
                    $"Failed to decrypt secrets for instance '{instanceId}'. " +
                    "The master key may have changed or the file is corrupt.", ex);
            }
            catch (Exception ex)
            {
                // Any other failure, such as an I/O or JSON error, is logged and reported as null,
                // the same as a missing file.
                _logger.LogError(ex, "[AppSecretCatalog] Failed to load secrets for {InstanceId}", instanceId);
                return null;
            }
        }, ct);

        return result;
    }

    public async Task<bool> DeleteAsync(string instanceId, CancellationToken ct = default)
    {
        var path = GetPath(instanceId);

        var result = await Task.Run(() =>
        {
            // The existence check and the delete run together under the lock, so a save cannot run
            // between them.
            lock (_fileLock)
            {
                if (!File.Exists(path))
                    return false;

                File.Delete(path);
                _logger.LogInformation(
                    "[AppSecretCatalog] Deleted secrets for instance {InstanceId}", instanceId);
                return true;
            }
        }, ct);

        return result;
    }

    public async Task<List<AppSecretRecord>> ListAsync(CancellationToken ct = default)
    {
        var records = await Task.Run(() =>
        {
            var result = new List<AppSecretRecord>();

            if (!Directory.Exists(_secretsDir))
                return result;

            // Only files ending in .json.enc are read. A file that fails to decrypt, including one
            // sealed with another key, is skipped with a warning instead of failing the whole list
            // as LoadAsync would.
            foreach (var file in Directory.EnumerateFiles(_secretsDir, "*.json.enc"))
            {
                try
                {
                    var bytes = File.ReadAllBytes(file);
                    var record = Decrypt(bytes);
                    if (record != null)
                        result.Add(record);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "[AppSecretCatalog] Skipping unreadable file {File}", file);
                }
            }

            return result;
        }, ct);

        return records;
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private static void RestrictPermissions(string path, bool isDir)
    {
        // On other operating systems this returns without changing anything, so files keep their
        // default permissions there.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS()) return;
        try
        {
            var mode = isDir ? "700" : "600";
            var startInfo = new ProcessStartInfo("chmod");
            startInfo.ArgumentList.Add(mode);
            startInfo.ArgumentList.Add(path);
            // This waits for chmod to exit, but its exit code is not checked and any exception is
            // swallowed.
            Process.Start(startInfo)?.WaitForExit();
        }
        catch { /* best-effort */ }
    }
}
