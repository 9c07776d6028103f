namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// The owner-page "Aggregation grants" recipe — one row per installed OTHER app sending
/// its feedback to this app. Pure projection: a recipe never writes anything.
/// </summary>
public sealed record GrantRecipe(
    string SourceAppId,
    string AggregatorAppId,
    string? AggregatorInstanceId,
    string? SourceInstanceId,
    RecipeState State)
{
    // Outbound = the source may aggregate ITS feedback into the hub.
    public bool NeedsOutbound => State == RecipeState.NotEnabled;
    // Return = the hub may relay EVERY event type home.
    public bool NeedsReturn => State is RecipeState.NotEnabled or RecipeState.Partial;
}

/// <summary>
/// Builds the grant recipes and the grants still missing for each of them.
/// </summary>
public static class AppEventGrantRecipes
{
    public const string PresetCreatedBy = "preset:feedback-loop";
    public const string FeedbackEventType = "feedback.created";

    /// <summary>
    /// The aggregator app: the first target of an active feedback grant, else the single
    /// target of active '*' grants; null when neither decides.
    /// </summary>
    public static string? ResolveAggregatorAppId(
        IEnumerable<AppEventRelayGrant> grants,
        IReadOnlyDictionary<string, string> instanceIdToAppId)
    {
        // Evidence: a feedback filter to ANY deployed install, or one '*' grant.
        // Two distinct '*' candidates = none.
        var fromFeedback = new List<string>();
        var fromWildcard = new List<string>();
        foreach (var g in grants)
        {
            if (g.RevokedAtUtc.HasValue) continue;
            if (g.EventTypeFilter == "*")
            {
                if (instanceIdToAppId.TryGetValue(g.TargetInstanceId, out var agg))
                    fromWildcard.Add(agg);
                continue;
            }
            if (string.Equals(g.EventTypeFilter, FeedbackEventType, StringComparison.Ordinal)
                && instanceIdToAppId.TryGetValue(g.TargetInstanceId, out var recv))
                fromFeedback.Add(recv);
        }
        var fb = fromFeedback.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (fb.Count >= 1) return fb[0];
        var wc = fromWildcard.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return wc.Count == 1 ? wc[0] : null;
    }

    /// <summary>
    /// The recipe list, one entry per other (non-aggregator) app that is actually sending
    /// feedback (<paramref name="observedSubjects"/>: subject and event type).
    /// <paramref name="deployedInstances"/> maps each deployed instance id to its app id.
    /// </summary>
    public static List<GrantRecipe> Build(
        IEnumerable<(string AppId, string EventType)> observedSubjects,
        IReadOnlyList<AppEventRelayGrant> grants,
        IReadOnlyList<(string Instance, string AppId)> deployedInstances)
    {
        var instances = deployedInstances.ToDictionary(
            d => d.Instance, d => d.AppId, StringComparer.OrdinalIgnoreCase);
        var aggregatorAppId = ResolveAggregatorAppId(grants, instances);
        if (aggregatorAppId is null) return [];

        var aggregatorInstance = deployedInstances.FirstOrDefault(
            d => string.Equals(d.AppId, aggregatorAppId, StringComparison.OrdinalIgnoreCase)).Instance;

        var recipes = new List<GrantRecipe>();
        // Sources: every feedback poster (a distinct subject with event type feedback.created).
        var sources = observedSubjects
            .Where(s => string.Equals(s.EventType, FeedbackEventType, StringComparison.Ordinal))
            .Select(s => s.AppId)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var sourceAppId in sources.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
        {
            if (string.Equals(sourceAppId, aggregatorAppId, StringComparison.OrdinalIgnoreCase))
                continue;
            var sourceInstance = deployedInstances.FirstOrDefault(
                d => string.Equals(d.AppId, sourceAppId, StringComparison.OrdinalIgnoreCase)).Instance;
            if (sourceInstance is null || aggregatorInstance is null)
            {
                // Sends feedback but has no container on THIS host yet.
                recipes.Add(new GrantRecipe(
                    sourceAppId, aggregatorAppId, aggregatorInstance, sourceInstance, RecipeState.NotInstalled));
                continue;
            }
            var outbound = grants.Any(g => !g.RevokedAtUtc.HasValue
                && string.Equals(g.SourceAppId, sourceAppId, StringComparison.OrdinalIgnoreCase)
                && (string.Equals(g.EventTypeFilter, FeedbackEventType, StringComparison.Ordinal)
                    || g.EventTypeFilter == "*")
                && string.Equals(g.TargetInstanceId, aggregatorInstance, StringComparison.OrdinalIgnoreCase));
            var ret = grants.Any(g => !g.RevokedAtUtc.HasValue
                && string.Equals(g.SourceAppId, aggregatorAppId, StringComparison.OrdinalIgnoreCase)
                && g.EventTypeFilter == "*"
                && string.Equals(g.TargetInstanceId, sourceInstance, StringComparison.OrdinalIgnoreCase));
            // Outbound off = not enabled; outbound without return = partial.
            var state = !outbound ? RecipeState.NotEnabled
                      : ret ? RecipeState.Active
                      : RecipeState.Partial;
            recipes.Add(new GrantRecipe(
                sourceAppId, aggregatorAppId, aggregatorInstance, sourceInstance, state));
        }
        return recipes;
    }

    /// <summary>
    /// The grants still missing for this recipe; the outbound direction is always listed
    /// FIRST.
    /// </summary>
    public static List<(string SourceAppId, string EventType, string TargetInstanceId)> MissingGrants(GrantRecipe recipe)
    {
        var missing = new List<(string SourceAppId, string EventType, string TargetInstanceId)>();
        if (recipe.AggregatorInstanceId is null || recipe.SourceInstanceId is null) return missing;
        if (recipe.NeedsOutbound)
            missing.Add((recipe.SourceAppId, FeedbackEventType, recipe.AggregatorInstanceId));
        if (recipe.NeedsReturn)
            missing.Add((recipe.AggregatorAppId, "*", recipe.SourceInstanceId));
        return missing;
    }

}
