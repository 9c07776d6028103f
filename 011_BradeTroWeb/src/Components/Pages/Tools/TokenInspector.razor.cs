/*
 * Decodes a pasted three-part token and fills the fields the page renders. Inspect resets all
 * result fields, strips an optional Bearer prefix and splits on dots. It then decodes the header
 * and payload with DecodeSegment and parses both as JSON. The header's alg sets the label,
 * FlattenClaims and Expand turn the payload into table rows, TryGetExpiry reads exp, and the
 * payload is re-serialized indented for display and copying. Clear resets the same state and also
 * empties the input.
 */
using System.Text;
using System.Text.Json;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Tools;

[Authorize(Policy = "AdminOnly")]
[Route("/admin/tools/token-inspector")]
partial class TokenInspector
{
    private string _token = "";
    private string? _error;
    private string? _header;
    private string? _payload;
    private string? _signature;
    private string _tokenTypeLabel = "";
    private List<ClaimRow> _payloadClaims = [];
    private string? _prettyPayload;
    private DateTimeOffset? _expiresAt;

    private sealed record ClaimRow(string Name, string Value);

    /// <summary>
    /// A token whose exp equals the current instant already counts as expired; with no exp this is
    /// false and the chip is hidden.
    /// </summary>
    private bool IsExpired => _expiresAt is { } exp && exp <= DateTimeOffset.UtcNow;

    private void Clear()
    {
        _token = "";
        _error = null;
        _header = null;
        _signature = null;
        _payload = null;
        _prettyPayload = null;
        _tokenTypeLabel = "";
        _expiresAt = null;
        _payloadClaims = [];
    }

    private async Task Inspect()
    {
        // Results are reset first so a failed inspection never leaves the previous token's claims
        // or expiry on screen.
        _error = null;
        _header = null;
        _signature = null;
        _payload = null;
        _prettyPayload = null;
        _tokenTypeLabel = "";
        _expiresAt = null;
        _payloadClaims = [];

        var raw = _token?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            _error = Loc["TokenInspectorEmptyError"];
            return;
        }

        // Accept "Bearer <token>" paste too — strip the leading "Bearer " if present.
        if (raw.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            raw = raw["Bearer ".Length..].Trim();

        var parts = raw.Split('.');
        // Exactly three segments are required, so two-part or five-part inputs are rejected before
        // any decoding.
        if (parts.Length != 3)
        {
            _error = Loc["TokenInspectorFormatError"];
            return;
        }

        // A failure after the header decodes leaves _header set, so the result panel still renders
        // beside the error message.
        try
        {
            _header = DecodeSegment(parts[0]);
            _payload = DecodeSegment(parts[1]);
            // The signature is kept as raw text and is never decoded or verified.
            _signature = parts[2];

            // Parse header and payload. Malformed JSON surfaces as
            // JsonException and the catch below renders TokenInspectorParseError.
            using (var headerDoc = JsonDocument.Parse(_header))
            using (var payloadDoc = JsonDocument.Parse(_payload))
            {
                // With no alg the label stays empty; a non-string alg makes GetString throw, which
                // lands in the general catch.
                if (headerDoc.RootElement.TryGetProperty("alg", out var alg))
                    _tokenTypeLabel = $"JWT · alg={alg.GetString()}";

                _payloadClaims = FlattenClaims(payloadDoc.RootElement);
                _expiresAt = TryGetExpiry(payloadDoc.RootElement);
                _prettyPayload = JsonSerializer.Serialize(payloadDoc.RootElement,
                    new JsonSerializerOptions { WriteIndented = true });
            }
        }
        catch (JsonException)
        {
            _error = Loc["TokenInspectorParseError"];
        }
        catch (Exception ex)
        {
            // Non-JSON failures, such as invalid base64 or an exp outside the supported Unix
            // range, are logged and shown with the same parse error.
            Logger.LogWarning(ex, "[TokenInspector] Inspect: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _error = Loc["TokenInspectorParseError"];
        }
    }

    private static string DecodeSegment(string segment)
    {
        // Maps the base64url alphabet back to standard base64 and restores the stripped padding. A
        // 6-character segment has remainder 2 and gets "==". A remainder of 1 gets no padding, so
        // FromBase64String throws.
        var padded = segment.Replace('-', '+').Replace('_', '/');
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
        }
        var bytes = Convert.FromBase64String(padded);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Walk the JWT payload object, expanding nested objects into
    /// dotted paths (e.g. `sentryToken.melneVexPrincipal`) and
    /// array items into indexed paths (e.g. `roles[0]`).
    /// Deeper structures fall back to raw JSON so the table stays
    /// scannable on narrow screens.
    /// </summary>
    private static List<ClaimRow> FlattenClaims(JsonElement root)
    {
        var rows = new List<ClaimRow>();
        if (root.ValueKind != JsonValueKind.Object) return rows;
        // Top-level claims start at depth 0, and a payload that is not an object yields no rows.
        foreach (var prop in root.EnumerateObject())
            rows.AddRange(Expand(prop.Name, prop.Value, depth: 0));
        return rows;
    }

    private static IEnumerable<ClaimRow> Expand(string name, JsonElement value, int depth)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                // Object nesting is followed down to depth 3. For top-level "a", the path a.b.c.d
                // is reached at depth 3, so if it is an object it is shown as raw JSON.
                if (depth >= 3)
                {
                    yield return new ClaimRow(name, value.GetRawText());
                    break;
                }
                foreach (var nested in value.EnumerateObject())
                {
                    foreach (var row in Expand($"{name}.{nested.Name}", nested.Value, depth + 1))
                        yield return row;
                }
                break;

            case JsonValueKind.Array:
                // Only arrays at depth 0 or 1 are split into items. For example, "roles":["x","y"]
                // gives the rows roles[0]=x and roles[1]=y.
                if (depth >= 2)
                {
                    // Don't try to flatten deeply nested arrays — show raw JSON
                    yield return new ClaimRow(name, value.GetRawText());
                    break;
                }
                var items = value.EnumerateArray().ToList();
                if (items.Count == 0)
                {
                    // An empty array still gets its own row, so the claim stays visible in the
                    // table.
                    yield return new ClaimRow(name, "[]");
                }
                else
                {
                    foreach (var (item, i) in items.Select((v, i) => (v, i)))
                    {
                        foreach (var row in Expand($"{name}[{i}]", item, depth + 1))
                            yield return row;
                    }
                }
                break;

            default:
                // String values appear without quotes, and numbers appear as written in the JSON.
                yield return new ClaimRow(name, value.ToString());
                break;
        }
    }

    private static DateTimeOffset? TryGetExpiry(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        if (!root.TryGetProperty("exp", out var exp)) return null;
        if (exp.ValueKind != JsonValueKind.Number) return null;
        // A fractional or out-of-Int64 exp returns null, so no expiry is shown for it.
        if (!exp.TryGetInt64(out var seconds)) return null;
        return DateTimeOffset.FromUnixTimeSeconds(seconds);
    }

    private async Task CopyRaw()
    {
        // The indented payload is what gets copied; a failure to copy is only logged and the user
        // sees no message.
        if (string.IsNullOrEmpty(_payload)) return;
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", _prettyPayload);
            Snackbar.Add(Loc["CopiedToClipboard"], Severity.Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[TokenInspector] CopyRaw failed");
        }
    }
}
