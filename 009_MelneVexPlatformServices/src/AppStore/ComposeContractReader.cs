/*
 * Reads compose.contract.json from disk into a ComposeContract and reports what is wrong with it as
 * preflight-style issues (level, code, message, fix) instead of throwing: a missing or unreadable
 * file, invalid JSON, an empty appId, blank or duplicate env names, secrets not listed as required,
 * and required names that clash with the package's own schema fields only in letter case.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>One finding of reading a compose contract.</summary>
public sealed record ComposeContractIssue(string Level, string Code, string Message, string? Fix);

/// <summary>Result of reading a compose contract: the contract (null when it could not be read)
/// and every issue found.</summary>
public sealed record ComposeContractReadResult(ComposeContract? Contract, IReadOnlyList<ComposeContractIssue> Issues);

/// <summary>
/// Loads and checks <c>compose.contract.json</c>.
/// </summary>
public sealed class ComposeContractReader
{
    private readonly ILogger<ComposeContractReader> _logger;

    public ComposeContractReader(ILogger<ComposeContractReader> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Reads the contract at <paramref name="contractPath"/>. Never throws for a bad file: the
    /// problems come back as critical issues and Contract is null when nothing usable was read.
    /// </summary>
    public async Task<ComposeContractReadResult> ReadAsync(
        string contractPath,
        CancellationToken ct = default,
        IReadOnlyCollection<string>? schemaFieldNames = null)
    {
        var issues = new List<ComposeContractIssue>();
        if (string.IsNullOrWhiteSpace(contractPath) || !File.Exists(contractPath))
        {
            issues.Add(new("critical", "contract_missing",
                $"compose.contract.json was not found at '{contractPath}'.",
                "Add compose.contract.json at the package root next to compose.yaml."));
            return new(null, issues);
        }

        ComposeContract? contract;
        try
        {
            var json = await File.ReadAllTextAsync(contractPath, ct);
            contract = JsonSerializer.Deserialize<ComposeContract>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "[ComposeContractReader] invalid JSON in {Path}", contractPath);
            issues.Add(new("critical", "contract_invalid_json",
                $"compose.contract.json is not valid JSON: {ex.Message}",
                "Fix the JSON syntax; the message names the line and position of the error."));
            return new(null, issues);
        }
        catch (IOException ex)
        {
            issues.Add(new("critical", "contract_unreadable",
                $"compose.contract.json could not be read: {ex.Message}", null));
            return new(null, issues);
        }

        if (contract is null)
        {
            issues.Add(new("critical", "contract_empty", "compose.contract.json is empty (null).",
                "The contract must be a JSON object with at least appId and env.required."));
            return new(null, issues);
        }

        contract.Env ??= new ComposeContractEnv();
        contract.Env.Required ??= new List<string>();
        contract.Env.Secrets ??= new List<string>();

        if (string.IsNullOrWhiteSpace(contract.AppId))
        {
            issues.Add(new("critical", "contract_appid_missing", "compose.contract.json has no appId.",
                "Set appId to the same id as manifest.json."));
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in contract.Env.Required)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                issues.Add(new("critical", "contract_env_blank", "env.required contains a blank name.",
                    "Remove the empty entry from env.required."));
                continue;
            }
            if (!seen.Add(name))
            {
                issues.Add(new("warning", "contract_env_duplicate",
                    $"env.required lists \"{name}\" more than once.", "List each variable once."));
            }
        }
        // Blank names were reported above; keep them out of the contract the checks walk.
        contract.Env.Required = contract.Env.Required.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

        foreach (var secret in contract.Env.Secrets)
        {
            if (!seen.Contains(secret))
            {
                issues.Add(new("critical", "contract_secret_not_required",
                    $"env.secrets lists \"{secret}\" but env.required does not.",
                    $"Add \"{secret}\" to env.required or remove it from env.secrets."));
            }
        }

        if (schemaFieldNames is { Count: > 0 })
        {
            var exact = new HashSet<string>(schemaFieldNames, StringComparer.Ordinal);
            foreach (var name in contract.Env.Required)
            {
                var caseOnly = schemaFieldNames.FirstOrDefault(f =>
                    !exact.Contains(name) && string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
                if (caseOnly is not null)
                {
                    issues.Add(new("warning", "contract_env_case_mismatch",
                        $"env.required \"{name}\" matches schema field \"{caseOnly}\" only when case is ignored.",
                        "Use the same spelling in config-schema.json and compose.contract.json."));
                }
            }
        }

        return new(contract, issues);
    }
}
