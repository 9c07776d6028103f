/*
 * Holds one in-memory settings object (storage root, LAN domain, server IP, app-to-port map, extra
 * key/value pairs and the database backend record) and writes it to a JSON file under the
 * configured data path after every change. The constructor loads that file, or builds defaults
 * from configuration when it is missing or unreadable. A domain change also rewrites keys in the
 * first appsettings.json found, regenerates the leaf certificate through the optional certificate
 * service and raises DomainChanged. Separate public methods rewrite domain lines in a .env file
 * and DNS keys in appsettings.json, using small string-scanning helpers rather than a JSON
 * round-trip. A flag file beside the data path records that first-time setup finished.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Service for managing system-level configuration.
/// Includes storage root, domain, server IP, and other global settings.
/// </summary>
public class SystemConfigService
{
    private readonly ILogger<SystemConfigService> _logger;
    private readonly string _configFilePath;
    /// <summary>
    /// The single shared settings object; every mutator changes it under _configLock and then calls
    /// SaveToDisk, so memory is updated first and disk second.
    /// </summary>
    private SystemConfigData _config;
    /// <summary>
    /// Guards only the file write, so two concurrent saves cannot interleave their writes; reads
    /// and writes of _config fields use _configLock instead.
    /// </summary>
    private readonly object _fileLock = new();
    private readonly object _configLock = new();
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    /// <summary>
    /// Optional; when null, domain changes skip certificate regeneration without any error.
    /// </summary>
    private readonly CertificateService? _certificateService;

    public SystemConfigService(
        ILogger<SystemConfigService> logger,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        CertificateService? certificateService = null)
    {
        _logger = logger;
        _configuration = configuration;
        _certificateService = certificateService;

        // Canonical data path, read from configuration.
        // Config file lives under the canonical root: {DataPath}/config/system-config.json
        var dataPath = configuration["MelneVex:DataPath"];
        // Missing or blank DataPath makes construction throw, so the service cannot exist without
        // a data root; GetSetupFlagPath repeats the same check.
        if (string.IsNullOrWhiteSpace(dataPath))
        {
            throw new InvalidOperationException(
                "MelneVex:DataPath is not configured in appsettings.json. This must be set to the canonical data directory (e.g. /data/melnevex). Contact your IT administrator.");
        }
        // For a DataPath of "/data/x" this gives "/data/x/config/system-config.json".
        _configFilePath = System.IO.Path.Combine(dataPath, "config", "system-config.json");

        // Load persisted config from disk, or create default
        var loaded = LoadFromDisk();
        // Null means the file is absent, unreadable or holds JSON null; the defaults built below
        // stay in memory only until the first update calls SaveToDisk.
        if (loaded != null)
        {
            _config = loaded;
        }
        else
        {
            // The server IP falls back through three configuration keys to an empty string, the
            // same chain GetServerIp uses at read time.
            _config = new SystemConfigData
            {
                DefaultStorageRoot = dataPath,
                BaseLanDomain = configuration["System:BaseLanDomain"] ?? "mylan.test",
                ServerIp = configuration["System:ServerIp"]
                        ?? configuration["ServerIp"]
                        ?? configuration["SERVER_IP"]
                        ?? "",
            };
        }

        _logger.LogInformation(
            "[SystemConfig] Initialized. StorageRoot: {Root}, Domain: {Domain}",
            _config.DefaultStorageRoot, _config.BaseLanDomain);
    }

    /// <summary>
    /// Loads system config from the JSON file on disk.
    /// This ensures domain/server-IP changes survive app restarts.
    /// </summary>
    private SystemConfigData? LoadFromDisk()
    {
        // Any read or parse failure, such as malformed JSON, is logged and turned into null, so a
        // corrupt file makes the service start from defaults instead of failing.
        try
        {
            if (!File.Exists(_configFilePath))
                return null;

            var json = File.ReadAllText(_configFilePath);
            // Uses default serializer options; property names match because the file is written
            // from the same SystemConfigData type.
            var loaded = JsonSerializer.Deserialize<SystemConfigData>(json);
            if (loaded != null)
            {
                _logger.LogInformation("[SystemConfig] Loaded config from {Path}", _configFilePath);
            }
            return loaded;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[SystemConfig] Failed to load config from {Path}, using defaults", _configFilePath);
            return null;
        }
    }

    /// <summary>
    /// Saves current system config to the JSON file on disk.
    /// </summary>
    private void SaveToDisk()
    {
        // Errors are logged and swallowed, so a failed write leaves the change in memory but lost
        // on restart, and callers are never told.
        try
        {
            lock (_fileLock)
            {
                // Creates the config folder on the first save, since a fresh data path has no
                // config subfolder yet.
                var directory = Path.GetDirectoryName(_configFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // JsonOptions only adds indentation, so the file stays readable when edited by
                // hand.
                var json = JsonSerializer.Serialize(_config, JsonOptions);
                File.WriteAllText(_configFilePath, json);
                _logger.LogInformation("[SystemConfig] Config saved to {Path}", _configFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SystemConfig] Failed to save config to {Path}", _configFilePath);
        }
    }

    /// <summary>
    /// Gets the current default storage root path.
    /// </summary>
    public Task<string> GetDefaultStorageRoot()
    {
        // The value is read synchronously under the lock; the Task wrapper is already completed.
        lock (_configLock)
        {
            return Task.FromResult(_config.DefaultStorageRoot);
        }
    }

    /// <summary>
    /// Gets the full system configuration.
    /// </summary>
    public SystemConfigData GetConfig()
    {
        lock (_configLock)
        {
            // Returns the live object, not a copy, so changes a caller makes to it show up in
            // memory but reach disk only when a later update calls SaveToDisk.
            return _config;
        }
    }

    /// <summary>
    /// Updates the default storage root path.
    /// </summary>
    public void UpdateStorageRoot(string newRoot)
    {
        lock (_configLock)
        {
            // No validation: any string, including empty, is stored and persisted.
            _config.DefaultStorageRoot = newRoot;
        }
        _logger.LogInformation("[SystemConfig] Storage root updated to {Root}", newRoot);
        SaveToDisk();
    }

    /// <summary>
    /// Raised after <see cref="UpdateBaseLanDomain"/> completes a full
    /// config + certificate + file-system update. Subscribers should
    /// re-read the new value via <see cref="GetBaseLanDomain"/> and retune
    /// their cached state — typically DNS record store + runtime URL.
    /// </summary>
    public event System.Action? DomainChanged;

    /// <summary>
    /// Updates the base LAN domain and propagates the change. It updates
    /// (1) system-config.json (via SaveToDisk), (2) analogous keys in
    /// appsettings.json on disk, and (3) regenerates the leaf certificate
    /// via CertificateService when the domain actually changed, so the new
    /// hostname is TLS-valid. Finally <see cref="DomainChanged"/> is raised.
    /// </summary>
    public void UpdateBaseLanDomain(string domain)
    {
        // Blank input returns before anything changes, so no file is touched and DomainChanged is
        // not raised.
        if (string.IsNullOrWhiteSpace(domain))
        {
            _logger.LogWarning("[SystemConfig] UpdateBaseLanDomain called with empty domain - ignored");
            return;
        }

        // Normalising means " Home.LAN " is stored as "home.lan", and an input that differs from
        // the current domain only in case or spacing counts as unchanged, so no certificate is
        // regenerated.
        domain = domain.Trim().ToLowerInvariant();
        var oldDomain = _config.BaseLanDomain;
        lock (_configLock)
        {
            _config.BaseLanDomain = domain;
        }
        _logger.LogInformation("[SystemConfig] Base LAN domain updated from {Old} to {Domain}", oldDomain, domain);
        // The steps run in a fixed order: system-config.json first, then appsettings.json, then
        // the certificate, and DomainChanged last, so listeners re-reading the domain already see
        // the new value. The event fires after every non-blank call, even when the domain did not
        // change.
        SaveToDisk();

        // Propagate to appsettings.json on disk so subsequent process starts
        // pick up the new domain. Failures (read-only filesystem, permissions)
        // are logged and ignored.
        TryUpdateAppSettingsDomain(domain);

        // Regenerate leaf certificate so the new domain is TLS-valid. This is
        // best-effort — if CertificateService is missing (e.g. unit tests),
        // we skip silently. A failed regeneration is logged but does NOT fail
        // the domain update itself.
        if (oldDomain != domain && _certificateService != null)
        {
            _logger.LogInformation("[SystemConfig] Domain changed, regenerating SSL certificate for {Domain}", domain);
            // Runs only when the normalised domain differs from the old one; a false result is
            // logged as an error, but the stored domain stays updated and the event is still
            // raised.
            var certOk = _certificateService.RegenerateLeafCertificate(domain);
            if (certOk)
            {
                // Logged at warning level because the new certificate needs a restart before it is
                // served.
                _logger.LogWarning("[SystemConfig] SSL certificate regenerated. App restart required for changes to take effect.");
            }
            else
            {
                _logger.LogError("[SystemConfig] Failed to regenerate SSL certificate. Run 'sudo /usr/local/sbin/melnevex-install regenerate-certs' manually.");
            }
        }

        // Notify subscribers (e.g. DNS record store) so they can re-read the
        // new value and update their internal state.
        DomainChanged?.Invoke();
    }

    /// <summary>
    /// Writes the new domain to the first appsettings.json found under
    /// well-known deployment locations. No-op if no file is found.
    /// </summary>
    private void TryUpdateAppSettingsDomain(string domain)
    {
        // Every exception is caught and logged, so a read-only or missing deployment file never
        // fails the domain update.
        try
        {
            // Candidate locations, in order of likelihood. We only rewrite
            // the first one that exists. Typos here would SILENTLY NO-OP,
            // so keep in sync with the actual install layout.
            var candidates = new[]
            {
                System.IO.Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
                "/app/appsettings.json",
                "/opt/melnevex/appsettings.json",
            };

            // Only the first candidate that exists is rewritten: the build output folder is
            // checked first, then the two fixed deployment paths.
            foreach (var path in candidates)
            {
                if (!System.IO.File.Exists(path))
                    continue;

                // Rewrites three domain-derived keys and removes three issuer/SSO keys in that one
                // file.
                RewriteAppSettingsDomain(path, domain);
                _logger.LogInformation("[SystemConfig] Updated {Path} with new domain {Domain}", path, domain);
                return;
            }

            // With no candidate found, only system-config.json holds the new domain.
            _logger.LogDebug("[SystemConfig] No appsettings.json found at well-known locations; only system-config.json was updated");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[SystemConfig] Failed to update appsettings.json domain");
        }
    }

    /// <summary>
    /// Rewrites the first .env file found at well-known locations with the
    /// new domain values. Non-fatal: failures are logged and ignored, since
    /// appsettings.json is the primary source.
    /// </summary>
    public void TryUpdateEnvFileDomain(string domain)
    {
        // Not called by UpdateBaseLanDomain, so callers that want the .env file in step must call
        // it themselves; every exception is logged and swallowed.
        try
        {
            var candidates = new[]
            {
                "/opt/melnevex/.env",
                System.IO.Path.Combine(AppContext.BaseDirectory, ".env"),
            };

            // Checks the fixed deployment path before the build output folder, the opposite order
            // to the appsettings.json candidates, and rewrites only the first file found.
            foreach (var path in candidates)
            {
                if (!System.IO.File.Exists(path)) continue;
                UpdateEnvDomainLines(path, domain);
                _logger.LogInformation("[SystemConfig] Updated .env domain lines at {Path} with {Domain}", path, domain);
                return;
            }

            _logger.LogDebug("[SystemConfig] No .env found at well-known locations; skipping .env domain update");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[SystemConfig] Failed to update .env domain lines (non-fatal — appsettings.json is the primary source)");
        }
    }

    private static void UpdateEnvDomainLines(string path, string domain)
    {
        var adminUrl = "admin." + domain;
        // ReadAllLines drops line endings, so the file is rewritten with "\n" separators whatever
        // it used before.
        var lines = System.IO.File.ReadAllLines(path);
        // Double underscores are the environment-variable form of configuration section
        // separators, so these keys match MelneVex:BaseDomain, LocalCa:DefaultDomain and
        // App:PublicUrl.
        var targetKeys = new Dictionary<string, string>
        {
            ["MelneVex__BaseDomain"] = domain,
            ["LocalCa__DefaultDomain"] = domain,
            ["App__PublicUrl"] = "https://" + adminUrl,
        };
        // Lines to remove entirely — these keys are derived from the base
        // domain at runtime, so dropping them restores runtime derivation
        // for existing installs that still carry stale values.
        var removeKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "OpenIddict__Issuer",
            "SSO__Authority",
            "SSO__CookieDomain",
        };
        // Records which target keys were seen, so only missing ones are appended at the end.
        var updated = new HashSet<string>();
        var newLines = new List<string>();
        foreach (var line in lines)
        {
            var matched = false;
            // A line matches only if it starts exactly with "KEY=", case-sensitive, so
            // "MelneVex__BaseDomain=old.lan" is replaced by "MelneVex__BaseDomain=home.lan". Every
            // matching line is rewritten, including duplicates.
            foreach (var (key, value) in targetKeys)
            {
                if (line.StartsWith(key + "=", StringComparison.Ordinal))
                {
                    newLines.Add(key + "=" + value);
                    updated.Add(key);
                    matched = true;
                    break;
                }
            }
            if (!matched)
            {
                // Check if this line is one we should remove (these keys are
                // derived from the base domain at runtime and should NOT
                // be in .env).
                var isRemoveTarget = false;
                // Lines that begin with a remove key followed by "=" are dropped; all other lines,
                // comments and blanks included, pass through unchanged.
                foreach (var key in removeKeys)
                {
                    if (line.StartsWith(key + "=", StringComparison.Ordinal))
                    {
                        isRemoveTarget = true;
                        break;
                    }
                }
                if (!isRemoveTarget)
                {
                    newLines.Add(line);
                }
            }
        }
        // Any target key not already present gets appended.
        var sb = new System.Text.StringBuilder();
        // Target keys absent from the file are appended in dictionary order, each on its own line.
        foreach (var (key, value) in targetKeys)
        {
            if (!updated.Contains(key))
                sb.AppendLine($"{key}={value}");
        }
        // The result has no trailing newline: lines are joined with "\n", and TrimEnd strips the
        // newline AppendLine added after the last appended key.
        var result = string.Join("\n", newLines);
        if (sb.Length > 0) result = result + "\n" + sb.ToString().TrimEnd();
        System.IO.File.WriteAllText(path, result);
    }

    /// <summary>
    /// Rewrites three specific keys in an appsettings.json file via targeted
    /// string replacement and removes three others. This avoids the need to
    /// round-trip the whole JSON (which would lose comments, reorder keys,
    /// and break git diffs on the deployment file). The pattern used assumes
    /// the standard .NET config format: keys at a known path with their leaf
    /// name, string values wrapped in double quotes.
    /// </summary>
    private static void RewriteAppSettingsDomain(string path, string newDomain)
    {
        // Works on raw text so comments, key order and formatting outside the touched values stay
        // as they were.
        var json = System.IO.File.ReadAllText(path);

        // Form: "<section>": { ..., "<key>": "<value>", ... }
        json = ReplaceJsonStringValue(json, "App", "PublicUrl", "https://admin." + newDomain);
        // Searching for "App" with its quotes cannot match "MelneVex", because the closing quote
        // must follow the name directly.
        json = ReplaceJsonStringValue(json, "LocalCa", "DefaultDomain", newDomain);
        json = ReplaceJsonStringValue(json, "MelneVex", "BaseDomain", newDomain);

        // Remove deployment-specific OpenIddict/SSO keys so they fall back to
        // values derived at runtime from MelneVex:BaseDomain.
        json = RemoveJsonKeyValue(json, "OpenIddict", "Issuer");
        // After this, the issuer and SSO settings come from whatever the configuration chain
        // supplies without these keys.
        json = RemoveJsonKeyValue(json, "SSO", "Authority");
        json = RemoveJsonKeyValue(json, "SSO", "CookieDomain");

        // Overwrites the file in place; an exception at any step leaves it untouched and
        // propagates to TryUpdateAppSettingsDomain.
        System.IO.File.WriteAllText(path, json);
    }

    /// <summary>
    /// Naive JSON string-value replacer: finds the first occurrence of
    /// "section": { ... "key": "value" ... } and replaces just the value
    /// portion. The caller is responsible for passing a section key that
    /// appears at most once per file (true for the three targets here).
    /// </summary>
    private static string ReplaceJsonStringValue(string json, string section, string key, string newValue)
    {
        // Finds the first quoted occurrence of the section name anywhere in the text, then
        // searches for the key only after that point.
        var sectionIdx = json.IndexOf("\"" + section + "\"", StringComparison.Ordinal);
        if (sectionIdx < 0) return json;

        var keyIdx = json.IndexOf("\"" + key + "\"", sectionIdx, StringComparison.Ordinal);
        if (keyIdx < 0) return json;

        // Find the colon after the key.
        var colon = json.IndexOf(':', keyIdx);
        // Every failed search returns the input unchanged, so a missing section, key or value is a
        // silent no-op.
        if (colon < 0) return json;

        // Find the opening quote of the value (skip whitespace).
        var valueQuote = json.IndexOf('"', colon);
        // Takes the first double quote after the colon as the start of the value.
        if (valueQuote < 0) return json;

        // Find the closing quote of the value, handling escaped quotes.
        var i = valueQuote + 1;
        // A backslash skips itself and the next character, so an escaped quote such as \" does not
        // end the value.
        while (i < json.Length)
        {
            if (json[i] == '\\') { i += 2; continue; }
            if (json[i] == '"') break;
            i++;
        }
        // An unterminated string leaves the JSON unchanged.
        if (i >= json.Length) return json;

        // For "BaseDomain": "old.lan", before ends at the opening quote and after starts at the
        // closing quote, giving "BaseDomain": "new.lan". The new value is inserted as-is, so it
        // must already be valid JSON string content.
        var before = json.Substring(0, valueQuote + 1);
        var after = json.Substring(i);
        return before + newValue + after;
    }

    /// <summary>
    /// Removes a JSON key-value pair from an appsettings.json string by
    /// cutting out its whole line, including the trailing comma. With the
    /// key gone, .NET config binding returns null and falls back through
    /// the resolution chain.
    /// </summary>
    private static string RemoveJsonKeyValue(string json, string section, string key)
    {
        // Locates section and key the same way as ReplaceJsonStringValue.
        var sectionIdx = json.IndexOf("\"" + section + "\"", StringComparison.Ordinal);
        if (sectionIdx < 0) return json;

        var keyIdx = json.IndexOf("\"" + key + "\"", sectionIdx, StringComparison.Ordinal);
        // From the key, lineStart walks back to the preceding newline, but never past the section
        // name, so the indentation before the key is cut too.
        if (keyIdx < 0) return json;

        // Find the line start (beginning of this JSON entry) for complete removal
        var lineStart = keyIdx;
        while (lineStart > sectionIdx && json[lineStart - 1] != '\n') lineStart--;

        // Find the colon after the key, to locate the value start
        var colon = json.IndexOf(':', keyIdx);
        // The colon is needed to find where the value begins.
        if (colon < 0) return json;

        // Find the value: it may be a string (quoted), bool, number, null, etc.
        // Skip whitespace after colon
        var valueStart = colon + 1;
        while (valueStart < json.Length && char.IsWhiteSpace(json[valueStart])) valueStart++;
        // A key followed only by whitespace leaves the JSON unchanged.
        if (valueStart >= json.Length) return json;

        // Find end of value: depends on type
        int valueEnd;
        // A quoted value ends one character past its closing quote, using the same
        // backslash-skipping scan as the replacer.
        if (json[valueStart] == '"')
        {
            // String value: find closing quote, handling escaped quotes
            var i = valueStart + 1;
            while (i < json.Length)
            {
                if (json[i] == '\\') { i += 2; continue; }
                if (json[i] == '"') break;
                i++;
            }
            valueEnd = i + 1;
        }
        else
        {
            // Bool, number, null — terminated by comma or closing brace
            valueEnd = valueStart;
            // A bare value such as true, 5 or null ends at the next comma or closing brace.
            while (valueEnd < json.Length && json[valueEnd] != ',' && json[valueEnd] != '}')
                valueEnd++;
        }

        // Find the next comma (including optional whitespace) to remove the trailing separator
        var commaEnd = valueEnd;
        while (commaEnd < json.Length && (json[commaEnd] == ' ' || json[commaEnd] == '\t')) commaEnd++;
        // Spaces and tabs after the value, one comma and then any CR/LF are consumed, so the whole
        // line vanishes: "    \"Issuer\": \"x\",\n" is removed completely.
        if (commaEnd < json.Length && json[commaEnd] == ',') commaEnd++;
        // Skip newline(s) after the comma
        while (commaEnd < json.Length && (json[commaEnd] == '\r' || json[commaEnd] == '\n')) commaEnd++;

        // Joins the text before the key's line with the text after the consumed separator.
        var before = json.Substring(0, lineStart);
        var after = json.Substring(commaEnd);
        return before + after;
    }

    /// <summary>
    /// Naive JSON bool-value replacer: finds the first occurrence of
    /// "section": { ... "key": true/false ... } and replaces just the bool value portion.
    /// </summary>
    private static string ReplaceJsonBoolValue(string json, string section, string key, bool newValue)
    {
        // Same section-then-key lookup as the string replacer.
        var sectionIdx = json.IndexOf("\"" + section + "\"", StringComparison.Ordinal);
        if (sectionIdx < 0) return json;

        var keyIdx = json.IndexOf("\"" + key + "\"", sectionIdx, StringComparison.Ordinal);
        if (keyIdx < 0) return json;

        // Find the colon after the key.
        var colon = json.IndexOf(':', keyIdx);
        if (colon < 0) return json;

        // Find the value start (skip whitespace).
        var valueStart = colon + 1;
        while (valueStart < json.Length && char.IsWhiteSpace(json[valueStart])) valueStart++;

        // Find the value end (stop at comma, closing brace, or whitespace).
        var valueEnd = valueStart;
        // The old token ends at whitespace, a comma or a closing brace, so "Enabled": false,
        // becomes "Enabled": true, with everything around it kept.
        while (valueEnd < json.Length && !char.IsWhiteSpace(json[valueEnd]) && json[valueEnd] != ',' && json[valueEnd] != '}')
            valueEnd++;

        var before = json.Substring(0, valueStart);
        var after = json.Substring(valueEnd);
        return before + (newValue ? "true" : "false") + after;
    }

    /// <summary>
    /// Naive JSON int-value replacer: finds the first occurrence of
    /// "section": { ... "key": 123 ... } and replaces just the int value portion.
    /// </summary>
    private static string ReplaceJsonIntValue(string json, string section, string key, int newValue)
    {
        // Same section-then-key lookup as the other replacers.
        var sectionIdx = json.IndexOf("\"" + section + "\"", StringComparison.Ordinal);
        if (sectionIdx < 0) return json;

        var keyIdx = json.IndexOf("\"" + key + "\"", sectionIdx, StringComparison.Ordinal);
        if (keyIdx < 0) return json;

        // Find the colon after the key.
        var colon = json.IndexOf(':', keyIdx);
        if (colon < 0) return json;

        // Find the value start (skip whitespace).
        var valueStart = colon + 1;
        while (valueStart < json.Length && char.IsWhiteSpace(json[valueStart])) valueStart++;

        // Find the value end (digits only).
        var valueEnd = valueStart;
        while (valueEnd < json.Length && char.IsDigit(json[valueEnd])) valueEnd++;

        // Only the run of digits after the colon is replaced; for "ListenPort": 53, and 5353 the
        // result is "ListenPort": 5353,.
        var before = json.Substring(0, valueStart);
        var after = json.Substring(valueEnd);
        return before + newValue.ToString() + after;
    }

    /// <summary>
    /// Updates the configured server IP address.
    /// </summary>
    public void UpdateServerIp(string ip)
    {
        // An empty value is allowed and makes GetServerIp fall back to the configuration keys.
        lock (_configLock)
        {
            _config.ServerIp = ip;
        }
        _logger.LogInformation("[SystemConfig] Server IP updated to {Ip}", ip);
        SaveToDisk();
    }

    /// <summary>
    /// Updates the Dns:Enabled, Dns:ListenPort, and Dns:UpstreamServers settings in appsettings.json.
    /// DNS service must be restarted for new settings to take effect.
    /// </summary>
    public void UpdateDnsSettings(bool enabled, int listenPort, string upstreamServers)
    {
        // Unlike the domain helpers, this rethrows after logging, so a caller learns when the
        // write failed.
        try
        {
            var candidates = new[]
            {
                System.IO.Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
                "/app/appsettings.json",
                "/opt/melnevex/appsettings.json",
            };

            // Same candidate order as TryUpdateAppSettingsDomain, and only the first file that
            // exists is edited.
            foreach (var path in candidates)
            {
                if (!System.IO.File.Exists(path))
                    continue;

                var json = System.IO.File.ReadAllText(path);

                // Each replacer searches from the "Dns" section independently, and any key not
                // found is left as it was without error.
                json = ReplaceJsonBoolValue(json, "Dns", "Enabled", enabled);
                json = ReplaceJsonIntValue(json, "Dns", "ListenPort", listenPort);
                json = ReplaceJsonStringValue(json, "Dns", "UpstreamServers", upstreamServers);

                System.IO.File.WriteAllText(path, json);
                _logger.LogInformation("[SystemConfig] Updated DNS settings in {Path}", path);
                return;
            }

            // No matching file is not treated as an error: the method returns normally without
            // changing anything.
            _logger.LogDebug("[SystemConfig] No appsettings.json found at well-known locations");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[SystemConfig] Failed to update DNS settings in appsettings.json");
            throw;
        }
    }

    /// <summary>
    /// Marks the initial setup as complete.
    /// This creates a flag file to prevent re-running setup.
    /// </summary>
    public void MarkSetupComplete()
    {
        // The file holds the UTC time in round-trip format, but IsSetupComplete checks only that
        // it exists.
        var flagFile = GetSetupFlagPath();
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(flagFile)!);
        File.WriteAllText(flagFile, DateTime.UtcNow.ToString("O"));
        _logger.LogInformation("[SystemConfig] Setup marked complete at {Path}", flagFile);
    }

    /// <summary>
    /// Checks if the initial setup has been completed.
    /// </summary>
    public bool IsSetupComplete()
    {
        var flagFile = GetSetupFlagPath();
        // Throws through GetSetupFlagPath when DataPath is not configured.
        return File.Exists(flagFile);
    }

    /// <summary>
    /// Gets the setup flag file path.
    /// </summary>
    private string GetSetupFlagPath()
    {
        // Reads configuration on every call rather than reusing the constructor's value.
        var dataPath = _configuration["MelneVex:DataPath"];
        if (string.IsNullOrWhiteSpace(dataPath))
        {
            throw new InvalidOperationException(
                "MelneVex:DataPath is not configured in appsettings.json. This must be set to the canonical data directory (e.g. /data/melnevex). Contact your IT administrator.");
        }
        return Path.Combine(dataPath, ".setup-complete");
    }

    /// <summary>
    /// Resets configuration to defaults (for development/testing).
    /// </summary>
    public void ResetToDefaults()
    {
        // Falls back to a fixed path if DataPath is absent. The reset leaves ExtraProperties and
        // the backend record untouched, raises no DomainChanged and regenerates no certificate.
        var defaultRoot = _configuration["MelneVex:DataPath"] ?? "/data/melnevex";
        lock (_configLock)
        {
            _config.DefaultStorageRoot = defaultRoot;
            _config.BaseLanDomain = "mylan.test";
            _config.ServerIp = "";
            _config.AppPorts.Clear();
        }
        _logger.LogInformation("[SystemConfig] Config reset to defaults");
        SaveToDisk();
    }

    /// <summary>
    /// Gets the base LAN domain.
    /// </summary>
    public Task<string> GetBaseLanDomain()
    {
        // Returns the stored, already normalised domain.
        lock (_configLock)
        {
            return Task.FromResult(_config.BaseLanDomain);
        }
    }

    /// <summary>
    /// Gets the server IP address.
    /// </summary>
    public Task<string> GetServerIp()
    {
        lock (_configLock)
        {
            // A blank stored IP is resolved from the same configuration chain as the constructor
            // on every call; the result is not written back.
            if (string.IsNullOrWhiteSpace(_config.ServerIp))
            {
                var configuredIp = _configuration["System:ServerIp"] 
                    ?? _configuration["ServerIp"]
                    ?? _configuration["SERVER_IP"];
                
                return Task.FromResult(configuredIp ?? "");
            }
            return Task.FromResult(_config.ServerIp);
        }
    }

    /// <summary>
    /// Gets a generic configuration value by key.
    /// </summary>
    public string? GetAsync(string key)
    {
        // Synchronous despite its name; returns null when the key was never set.
        lock (_configLock)
        {
            if (_config.ExtraProperties.TryGetValue(key, out var value))
            {
                return value;
            }
            return null;
        }
    }

    /// <summary>
    /// Sets a generic configuration value by key.
    /// </summary>
    public void SetAsync(string key, string value)
    {
        lock (_configLock)
        {
            // Overwrites any existing value, then persists the whole settings object.
            _config.ExtraProperties[key] = value;
        }
        SaveToDisk();
    }

    /// <summary>
    /// Gets the next available port for app deployment.
    /// </summary>
    public Task<int> GetNextAvailablePortAsync()
    {
        // Copies the used ports under the lock so the scan below runs without holding it.
        HashSet<int> usedPorts;
        lock (_configLock)
        {
            usedPorts = new HashSet<int>(_config.AppPorts.Values);
        }
        // Returns the lowest port from 8100 not in the map: with {8100, 8101, 8103} taken it
        // returns 8102. The port is not reserved, so two calls before RegisterAppPortAsync return
        // the same number, and -1 means every port up to 65535 is taken.
        for (var port = 8100; port <= 65535; port++)
        {
            if (!usedPorts.Contains(port))
            {
                return Task.FromResult(port);
            }
        }
        return Task.FromResult(-1);
    }

    /// <summary>
    /// Registers a port for a specific app.
    /// </summary>
    public Task RegisterAppPortAsync(string appId, int port)
    {
        lock (_configLock)
        {
            // Replaces any earlier port for the same app; a port already held by another app is
            // not rejected.
            _config.AppPorts[appId] = port;
        }
        _logger.LogInformation("[SystemConfig] Registered port {Port} for app {AppId}", port, appId);
        SaveToDisk();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unregisters a port assignment for an app.
    /// </summary>
    public Task UnregisterAppPortAsync(string appId)
    {
        bool removed;
        lock (_configLock)
        {
            // Remove returns false for an unknown app id.
            removed = _config.AppPorts.Remove(appId);
        }

        // Writes to disk only when an entry was actually removed.
        if (removed)
        {
            _logger.LogInformation("[SystemConfig] Unregistered port for app {AppId}", appId);
            SaveToDisk();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Gets all registered app ports.
    /// </summary>
    public Dictionary<string, int> GetAppPortMap()
    {
        lock (_configLock)
        {
            // Returns a copy, so callers cannot change the stored map.
            return new Dictionary<string, int>(_config.AppPorts);
        }
    }

    // ============================================================================
    // Control-plane backend
    // ============================================================================

    /// <summary>
    /// Gets the currently selected control-plane backend, or null if not yet recorded.
    /// </summary>
    public ControlPlaneBackendInfo? GetControlPlaneBackend()
    {
        lock (_configLock)
        {
            // Copies the persisted record field by field into the public shape, so callers never
            // hold the stored object.
            return _config.ControlPlaneBackend == null ? null : new ControlPlaneBackendInfo
            {
                BackendType = _config.ControlPlaneBackend.BackendType,
                Source = _config.ControlPlaneBackend.Source,
                Host = _config.ControlPlaneBackend.Host,
                Port = _config.ControlPlaneBackend.Port,
                Database = _config.ControlPlaneBackend.Database,
                Username = _config.ControlPlaneBackend.Username,
                SqlitePath = _config.ControlPlaneBackend.SqlitePath,
                UseSsl = _config.ControlPlaneBackend.UseSsl,
                SslMode = _config.ControlPlaneBackend.SslMode,
                AppliedAt = _config.ControlPlaneBackend.AppliedAt,
            };
        }
    }

    /// <summary>
    /// Records the currently selected control-plane backend and persists it.
    /// </summary>
    public void SetControlPlaneBackend(ControlPlaneBackendInfo info)
    {
        lock (_configLock)
        {
            // A default AppliedAt is replaced with the current UTC time; any other value is kept.
            _config.ControlPlaneBackend = new ControlPlaneBackendPersisted
            {
                BackendType = info.BackendType,
                Source = info.Source,
                Host = info.Host,
                Port = info.Port,
                Database = info.Database,
                Username = info.Username,
                SqlitePath = info.SqlitePath,
                UseSsl = info.UseSsl,
                SslMode = info.SslMode,
                AppliedAt = info.AppliedAt == default ? DateTime.UtcNow : info.AppliedAt,
            };
        }
        _logger.LogInformation(
            "[SystemConfig] Control-plane backend set to {Type} ({Source})",
            info.BackendType, info.Source);
        SaveToDisk();
    }

    /// <summary>
    /// Reconcile on startup: if the environment's connection string differs from the
    /// persisted ControlPlaneBackend info, update the persisted info to match env.
    /// No state is migrated across backends; this just keeps the record truthful.
    /// </summary>
    public void ReconcileControlPlaneBackendFromEnvironment()
    {
        // The first non-null variable in this order wins.
        var connString =
            Environment.GetEnvironmentVariable("ConnectionStrings__DefaultConnection")
            ?? Environment.GetEnvironmentVariable("DATABASE_URL")
            ?? Environment.GetEnvironmentVariable("ConnectionStrings_DefaultConnection");

        if (string.IsNullOrWhiteSpace(connString))
        {
            _logger.LogInformation("[SystemConfig] No control-plane connection string in env; skipping reconcile");
            return;
        }

        // An unrecognised format leaves the stored record as it is.
        var parsed = ParseConnectionStringToBackendInfo(connString);
        if (parsed == null) return;

        // Only backend type, host and database (case-insensitive) and port are compared; when all
        // match, nothing is written.
        var existing = GetControlPlaneBackend();
        if (existing != null &&
            existing.BackendType == parsed.BackendType &&
            string.Equals(existing.Host, parsed.Host, StringComparison.OrdinalIgnoreCase) &&
            existing.Port == parsed.Port &&
            string.Equals(existing.Database, parsed.Database, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Overwrites the stored record and persists it.
        SetControlPlaneBackend(parsed);
    }

    /// <summary>
    /// Parses an Npgsql-style, postgres URL or SQLite connection string into a best-effort
    /// <see cref="ControlPlaneBackendInfo"/>. Returns null if the format is not recognized.
    /// </summary>
    private static ControlPlaneBackendInfo? ParseConnectionStringToBackendInfo(string raw)
    {
        // Three forms are recognised, checked in order: SQLite key/value, a postgres URL, and
        // key/value text containing "Host=".
        raw = raw.Trim();

        if (raw.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase) ||
            raw.StartsWith("Filename=", StringComparison.OrdinalIgnoreCase))
        {
            // Everything after the first "=" is the path, with quotes trimmed: "Data
            // Source=\"/d/app.db\"" gives /d/app.db.
            var path = raw.Split('=', 2)[1].Trim().Trim('"', '\'');
            return new ControlPlaneBackendInfo
            {
                BackendType = "sqlite",
                Source = "env",
                SqlitePath = path,
                AppliedAt = DateTime.UtcNow,
            };
        }

        if (raw.StartsWith("postgres://", StringComparison.OrdinalIgnoreCase) ||
            raw.StartsWith("postgresql://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var uri = new Uri(raw);
                var info = new ControlPlaneBackendInfo
                {
                    BackendType = "postgresql",
                    Source = "env",
                    Host = uri.Host,
                    Port = uri.IsDefaultPort ? 5432 : uri.Port,
                    Database = uri.AbsolutePath.TrimStart('/'),
                    Username = string.IsNullOrEmpty(uri.UserInfo) ? "" : uri.UserInfo.Split(':', 2)[0],
                    UseSsl = uri.Query.Contains("sslmode=require", StringComparison.OrdinalIgnoreCase) ||
                             uri.Query.Contains("sslmode=verify", StringComparison.OrdinalIgnoreCase),
                    SslMode = uri.Query.Contains("sslmode=", StringComparison.OrdinalIgnoreCase)
                        ? ExtractQueryParam(uri.Query, "sslmode") ?? "Prefer"
                        : "Prefer",
                    AppliedAt = DateTime.UtcNow,
                };
                return info;
            }
            catch { return null; }
        }

        // Also matches when "Host=" appears anywhere in the text, not only at the start.
        if (raw.Contains("Host=", StringComparison.OrdinalIgnoreCase))
        {
            // Splits on ";" into a case-insensitive map, keeping only entries that contain "=".
            var parts = raw.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Contains('='))
                .ToDictionary(
                    p => p[..p.IndexOf('=')].Trim(),
                    p => p[(p.IndexOf('=') + 1)..].Trim(),
                    StringComparer.OrdinalIgnoreCase);

            // A missing or non-numeric Port becomes 5432, and a missing SslMode means "Disable";
            // any other mode sets UseSsl. The password is never copied.
            var info = new ControlPlaneBackendInfo
            {
                BackendType = "postgresql",
                Source = "env",
                Host = parts.GetValueOrDefault("Host", ""),
                Port = int.TryParse(parts.GetValueOrDefault("Port", "5432"), out var p) ? p : 5432,
                Database = parts.GetValueOrDefault("Database", ""),
                Username = parts.GetValueOrDefault("Username", ""),
                UseSsl = !string.Equals(parts.GetValueOrDefault("SslMode", "Disable"), "Disable", StringComparison.OrdinalIgnoreCase),
                SslMode = parts.GetValueOrDefault("SslMode", "Disable"),
                AppliedAt = DateTime.UtcNow,
            };
            return info;
        }

        // Any other format returns null, which ReconcileControlPlaneBackendFromEnvironment treats
        // as no change.
        return null;
    }

    /// <summary>
    /// For "?sslmode=verify-full&amp;x=1" and key "sslmode" this returns "verify-full",
    /// URL-decoded; entries without "=" are skipped.
    /// </summary>
    private static string? ExtractQueryParam(string query, string key)
    {
        var q = query.TrimStart('?');
        foreach (var part in q.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            if (eq < 0) continue;
            if (string.Equals(part[..eq], key, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(part[(eq + 1)..]);
        }
        return null;
    }

    /// <summary>
    /// Used only when saving; indentation has no effect on how the file is read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
}

/// <summary>
/// System-level configuration data.
/// </summary>
public class SystemConfigData
{
    /// <summary>
    /// Recorded control-plane backend. Null until a backend has been recorded.
    /// </summary>
    public ControlPlaneBackendPersisted? ControlPlaneBackend { get; set; }

    /// <summary>
    /// Empty only as a type default; the constructor fills it from DataPath when no file exists.
    /// </summary>
    public string DefaultStorageRoot { get; set; } = "";
    public string BaseLanDomain { get; set; } = "mylan.test";
    public string ServerIp { get; set; } = "";
    /// <summary>
    /// Maps app id to its assigned port; the same port may appear under more than one id.
    /// </summary>
    public Dictionary<string, int> AppPorts { get; set; } = new();
    /// <summary>
    /// Backs GetAsync and SetAsync; ResetToDefaults does not clear it.
    /// </summary>
    public Dictionary<string, string> ExtraProperties { get; set; } = new();
}

/// <summary>
/// Public-API shape for the control-plane backend info. Kept separate from
/// <see cref="ControlPlaneBackendPersisted"/> so the persistence schema can evolve
/// independently of what the Settings page consumes.
/// </summary>
public class ControlPlaneBackendInfo
{
    /// <summary>
    /// The parser sets only "sqlite" or "postgresql".
    /// </summary>
    public string BackendType { get; set; } = "";  // "sqlite" | "postgresql"
    /// <summary>
    /// The environment parser sets "env"; other values come from callers of SetControlPlaneBackend.
    /// </summary>
    public string Source { get; set; } = "";
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? Database { get; set; }
    public string? Username { get; set; }
    public string? SqlitePath { get; set; }
    public bool UseSsl { get; set; }
    public string? SslMode { get; set; }
    /// <summary>
    /// Left at default, it is set to the current time by SetControlPlaneBackend.
    /// </summary>
    public DateTime AppliedAt { get; set; }
}

/// <summary>
/// On-disk shape of the recorded control-plane backend. Same fields as
/// <see cref="ControlPlaneBackendInfo"/> but defined as its own type so
/// System.Text.Json serialization stays stable across minor schema changes.
/// </summary>
public class ControlPlaneBackendPersisted
{
    /// <summary>
    /// Mirrors ControlPlaneBackendInfo field for field; both directions are copied by hand, so a
    /// field added to one type must be added to the other and to both copy blocks.
    /// </summary>
    public string BackendType { get; set; } = "";  // "sqlite" | "postgresql"
    public string Source { get; set; } = "";
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? Database { get; set; }
    public string? Username { get; set; }
    public string? SqlitePath { get; set; }
    public bool UseSsl { get; set; }
    public string? SslMode { get; set; }
    public DateTime AppliedAt { get; set; }
}
