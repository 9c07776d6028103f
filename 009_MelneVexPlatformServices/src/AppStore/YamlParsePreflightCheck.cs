/*
 * Checks that the template parses as strict YAML. Placeholders are first swapped for a sentinel,
 * and the result goes to YamlRoundTripValidator.ParseStrict. The check adds at most one critical
 * issue per run: yaml_invalid when the parse returns null, or yaml_structural carrying the
 * exception text when it throws.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Parses the compose template as strict YAML (dup keys, trailing
/// content, etc.) to confirm it is <b>structurally parseable</b>.
///
/// <para>The placeholders themselves are replaced with a neutral sentinel
/// (<c>PLACEHOLDER_SENTINEL</c>) via
/// <see cref="PreflightSentinels.PreRenderPlaceholdersForParse"/> so
/// <c>{{baseDomain}}</c> inside a quoted host field doesn't trip the parser.</para>
/// </summary>
public sealed class YamlParsePreflightCheck : IOrderedPreflightCheck
{
    public string Name => "YamlParse";
    public int Order => PreflightOrders.YamlParse;

    private readonly ILogger<YamlParsePreflightCheck> _logger;

    public YamlParsePreflightCheck(ILogger<YamlParsePreflightCheck> logger)
    {
        _logger = logger;
    }

    public Task CheckAsync(PreflightContext context, PreflightReport report, CancellationToken ct)
    {
        // Replace each {{anything}} with a neutral sentinel.
        var preRendered = PreflightSentinels.PreRenderPlaceholdersForParse(context.RawTemplate);

        try
        {
            var parsed = YamlRoundTripValidator.ParseStrict(preRendered);
            // A null result and a thrown exception are reported under different codes. Code that
            // matches on issue codes has to handle both yaml_invalid and yaml_structural.
            if (parsed is null)
            {
                report.Add("critical", "yaml_invalid", "Compose file is not valid YAML.",
                    fix: "Verify the compose file is well-formed YAML.");
            }
        }
        catch (Exception ex)
        {
            // Every exception type is caught here, so a parse failure becomes a finding instead of
            // reaching the dispatcher's log. The exception's message is embedded in the
            // description exactly as it is.
            report.Add("critical", "yaml_structural",
                $"Compose file is not valid YAML: {ex.Message}",
                fix: "Open the compose file in a YAML editor and fix the syntax error. " +
                     "Run `melnevex validate <package>` to get line-level errors before uploading.");
        }
        return Task.CompletedTask;
    }
}
