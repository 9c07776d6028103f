/*
 * Maps logged admin operation names to a display category and label for the usage log page. All is
 * a fixed list that Find searches linearly; a name that is not listed gives null.
 */
namespace BradeTro.Web.Services;

/// <summary>
/// Known admin-portal Use-event <c>operation</c> values, for the Usage → Logs
/// page. The Use-event operation namespace is free-form (a new one appears in the
/// Logs simply by being logged), so this bounded registry only drives the friendly
/// label + category grouping — operations recorded before live use (or new ones
/// not yet listed here) render under their raw operation name.
/// </summary>
public sealed record UsageOperation(string Operation, string Category, string Label);

public static class UsageOperationRegistry
{
    /// <summary>
    /// Every entry here is in the Infra category. An Operation string must equal the logged name,
    /// apart from letter case, to be found.
    /// </summary>
    public static readonly IReadOnlyList<UsageOperation> All = new[]
    {
        new UsageOperation("infra.refresh-all",              "Infra", "Refresh all shared-infrastructure probes"),
        new UsageOperation("infra.minio.reconfigure",        "Infra", "MinIO reconfigure (password resync)"),
        new UsageOperation("infra.register-host",            "Infra", "Register/re-register infra host service"),
        new UsageOperation("infra.overview.start-all",       "Infra", "Platform services: start missing services"),
        new UsageOperation("infra.overview.deploy-standalone","Infra", "Platform services: deploy standalone service"),
        new UsageOperation("infra.overview.save-credentials","Infra", "Platform services: save infra credentials"),
    };

    public static UsageOperation? Find(string operation) =>
        All.FirstOrDefault(o => string.Equals(o.Operation, operation, StringComparison.OrdinalIgnoreCase));
}
