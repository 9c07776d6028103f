/*
 * Resolves one SSO admin token when the service is constructed and keeps it for the life of the
 * instance. Sources are tried in order: a non-blank SSO:AdminToken setting, then a non-blank
 * .sso-admin-token file under MelneVex:DataPath, then a new random token written to that file. On
 * every successful path the token is mirrored into the in-memory configuration root, so later reads
 * of SSO:AdminToken return the same value; only a configured token is also mirrored into the
 * appsettings.json in the application base directory, since a file or generated token written there
 * would outrank the file at the next start and deleting the file would never rotate it.
 * Construction throws when no token is configured and DataPath is missing.
 */
using MelneVex.Platform.Services.Services;
using System.Text.Json;

namespace BradeTro.Web.Services.Identity;

public class SsoAdminTokenService
{
    private readonly ILogger<SsoAdminTokenService> _logger;
    private readonly IConfiguration _config;
    /// <summary>
    /// Assigned exactly once in the constructor on every path that does not throw, so Token never
    /// changes after construction.
    /// </summary>
    private readonly string _currentToken;
    private readonly string _source;

    public SsoAdminTokenService(ILogger<SsoAdminTokenService> logger, IConfiguration config)
    {
        _logger = logger;
        _config = config;

        // Priority 1: appsettings.json:SSO:AdminToken (explicit config wins).
        var configuredToken = _config["SSO:AdminToken"];
        // A blank or whitespace-only setting counts as absent and falls through to the shared
        // file.
        if (!string.IsNullOrWhiteSpace(configuredToken))
        {
            _currentToken = configuredToken;
            _source = "appsettings.json:SSO:AdminToken";
            _logger.LogInformation(
                "SsoAdminTokenService: using token from {Source}", _source);

            // The token is mirrored even when it came from configuration, so the on-disk
            // appsettings.json stays aligned with the value in use.
            MirrorToPeers(_currentToken, toAppsettings: true);
            return;
        }

        // Priority 2 & 3: file-based, shared via DataPath.
        var dataPath = _config["MelneVex:DataPath"];
        // With neither a configured token nor a DataPath there is no place to share a token, so
        // the service cannot be constructed at all.
        if (string.IsNullOrWhiteSpace(dataPath))
        {
            _logger.LogError(
                "MelneVex:DataPath is not configured; cannot bootstrap SSO admin token. " +
                "Set \"MelneVex\": {{ \"DataPath\": \"/data/melnevex\" }} in appsettings.json and restart.");
            throw new InvalidOperationException("MelneVex:DataPath is not configured");
        }

        // The file name is fixed, so every process given the same DataPath reads and writes the
        // same file.
        var tokenFilePath = Path.Combine(dataPath, ".sso-admin-token");

        // Try to read existing token from shared file.
        if (File.Exists(tokenFilePath))
        {
            try
            {
                // Trim drops a trailing newline left by hand editing. An empty file, or a read
                // that throws, falls through to generating a new token.
                var tokenFromDisk = File.ReadAllText(tokenFilePath).Trim();
                if (!string.IsNullOrWhiteSpace(tokenFromDisk))
                {
                    _currentToken = tokenFromDisk;
                    _source = $"DataPath file ({tokenFilePath})";
                    _logger.LogInformation(
                        "SsoAdminTokenService: using token from {Source}", _source);

                    MirrorToPeers(_currentToken, toAppsettings: false);
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "SsoAdminTokenService: failed to read shared token file, will regenerate");
            }
        }

        // Priority 3: freshly generate and persist to shared path.
        _currentToken = GenerateSecureToken(32);
        _source = "freshly generated";

        // Write failures are only logged. The freshly generated token is still used by this
        // process.
        try
        {
            Directory.CreateDirectory(dataPath);
            using (var w = new StreamWriter(OwnerOnlyFile.Open(tokenFilePath, FileMode.Create)))
                w.Write(_currentToken);

            // Restrict file mode on Unix; skipped on Windows.
            try
            {
                // A new file is already created owner read/write; this also narrows an older one.
                // If this step fails, the failure is logged only at debug level.
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(tokenFilePath,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not restrict file mode on {Path}", tokenFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "SsoAdminTokenService: failed to write shared token file at {Path}. " +
                "The token is in-memory only for this process; the other process will generate a different one.",
                tokenFilePath);
        }

        // Mirroring happens whether or not the shared file was written.
        MirrorToPeers(_currentToken, toAppsettings: false);

        _logger.LogInformation(
            "SsoAdminTokenService: generated new SSO admin token (64 hex chars) and stored at {Path}. " +
            "Rotate by deleting the file and restarting both processes.",
            tokenFilePath);
    }

    /// <summary>
    /// Mirror the resolved token into the in-memory IConfiguration
    /// and, when <paramref name="toAppsettings"/> is set, into the local appsettings.json.
    /// </summary>
    private void MirrorToPeers(string token, bool toAppsettings)
    {
        // 1) In-memory IConfiguration.
        if (_config is Microsoft.Extensions.Configuration.IConfigurationRoot root)
        {
            // Setting the key through the root makes later SSO:AdminToken reads in this process
            // return the token. Any configuration object that is not an IConfigurationRoot is left
            // unchanged.
            root["SSO:AdminToken"] = token;
        }

        // 2) Local appsettings.json on disk.
        if (!toAppsettings)
            return;
        try
        {
            var binDir = AppContext.BaseDirectory;
            PersistToAppsettings(binDir, token);
        }
        catch (Exception ex)
        {
            // Mirroring failures are only logged at debug level. Token resolution does not depend
            // on them.
            _logger.LogDebug(ex,
                "SsoAdminTokenService: could not mirror token to local appsettings.json");
        }
    }

    private static void PersistToAppsettings(string binDir, string token)
    {
        var appsettingsPath = System.IO.Path.Combine(binDir, "appsettings.json");
        // If no appsettings.json exists, none is created.
        if (!System.IO.File.Exists(appsettingsPath))
            return;

        var json = System.IO.File.ReadAllText(appsettingsPath);
        var updated = UpsertAdminToken(json, token);
        // The file is rewritten only when the re-serialized text differs from what was read.
        if (updated != json)
            System.IO.File.WriteAllText(appsettingsPath, updated);
    }

    /// <summary>
    /// Rebuilds the root object property by property, keeping each property in place. For example,
    /// {"SSO":{"Authority":"x"}} becomes {"SSO":{"Authority":"x","AdminToken":token}}, an existing
    /// AdminToken is replaced in its position, and a root without SSO gets a new SSO section
    /// appended last. The output is indented.
    /// </summary>
    private static string UpsertAdminToken(string json, string token)
    {
        // Reconstruct JSON, updating SSO.AdminToken while preserving all other keys.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            using var ms = new System.IO.MemoryStream();
            using (var writer = new System.Text.Json.Utf8JsonWriter(ms, new System.Text.Json.JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();

                bool ssoHandled = false;
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (prop.NameEquals("SSO"))
                    {
                        ssoHandled = true;
                        writer.WritePropertyName("SSO");
                        writer.WriteStartObject();
                        bool admHandled = false;
                        foreach (var sub in prop.Value.EnumerateObject())
                        {
                            if (sub.NameEquals("AdminToken"))
                            {
                                admHandled = true;
                                writer.WriteString("AdminToken", token);
                            }
                            else
                            {
                                sub.WriteTo(writer);
                            }
                        }
                        // An SSO section without AdminToken gets the token appended as its last
                        // property.
                        if (!admHandled)
                            writer.WriteString("AdminToken", token);
                        writer.WriteEndObject();
                    }
                    else
                    {
                        prop.WriteTo(writer);
                    }
                }

                if (!ssoHandled)
                {
                    writer.WritePropertyName("SSO");
                    writer.WriteStartObject();
                    writer.WriteString("AdminToken", token);
                    writer.WriteEndObject();
                }

                writer.WriteEndObject();
            }
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }
        catch (System.Text.Json.JsonException)
        {
            // Input that fails to parse is returned unchanged, so the caller sees no difference
            // and skips the write. Comments or trailing commas count as failures here, because the
            // default parse options reject them.
            return json;
        }
    }

    private static string GenerateSecureToken(int byteLength)
    {
        var bytes = new byte[byteLength];
        // The bytes come from the cryptographic random number generator.
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public string Token => _currentToken;
    public string Source => _source;
}
