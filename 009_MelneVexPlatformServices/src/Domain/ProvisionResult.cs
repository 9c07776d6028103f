/*
 * Models the result of infrastructure provisioning as a closed choice between success and failure,
 * alongside a per-resource outcome record. Success carries the connection info and an outcome map.
 * Failure carries the failing resource name and the error message. The abstract Info, Outcomes and
 * Match members give both cases one shape, and Info throws on a failure. Warnings live on the base
 * type but only the Success factory sets them, so a failure always reports none.
 */
using MelneVex.Platform.Services.AppStore;

namespace MelneVex.Platform.Services.Domain;

/// <summary>
/// Outcome of a single resource provisioning attempt.
/// Tracks whether the resource operation succeeded without requiring
/// rollback — every sub-operation in the provision flow is idempotent,
/// so a second run will converge to the correct state regardless of
/// whether a previous run partially completed.
/// </summary>
public sealed record ProvisionOutcome(
    string Resource,
    bool Attempted,
    bool Created,
    string? Error);

/// <summary>
/// Typed result for <see cref="PostgresProvisioner.ProvisionAsync"/>
/// that makes the success invariant explicit in the type system.
///
/// <para>The old API uses <c>(info, Error?)</c> tuple convention:
/// when <c>Error</c> is non-null, the caller guesses that <c>info</c>
/// is invalid. In practice every caller does:
/// if (result.Error is not null) rollback();
/// return BadRequest();
/// — which means <c>info</c> is always dereferencable in the success
/// path. The type system could enforce this with a sum type.</para>
///
/// <para><see cref="SuccessRecord"/> carries a <see cref="InfraConnectionInfo"/>.
/// <see cref="FailureRecord"/> carries an error message. Callers use pattern
/// matching or <see cref="Match{T}"/> to handle both paths:</para>
///
/// <code>
/// return result switch
/// {
///     ProvisionResult.SuccessRecord s =>
///         Ok(new ConnectionAllocationResponse
///         {
///             Slug = slug,
///             Postgres = s.Info,
///             Outcomes = outcomes
///         }),
///     ProvisionResult.FailureRecord f =>
///         BadRequest(new { error = f.Error }),
///     _ => throw new InvalidOperationException()
/// };
/// </code>
/// </summary>
public abstract record ProvisionResult
{
    /// <summary>
    /// Because the records are nested, SuccessRecord and FailureRecord are the only types that can
    /// reach this constructor. A switch over those two therefore covers every instance the code can
    /// create.
    /// </summary>
    private ProvisionResult()
    {
        // Prevent external subclasses. The union is:
        // Success | Failure.
    }

    /// <summary>
    /// Advisory warnings that the caller should log/surface to the user
    /// but that don't prevent the operation from succeeding.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    // ── Concrete variants ──────────────────────────────────────────

    /// <summary>
    /// Indicates the provisioning step completed successfully.
    /// <see cref="Info"/> is guaranteed non-null.
    /// <see cref="Outcomes"/> contains per-resource idempotency details.
    /// </summary>
    public sealed record SuccessRecord(
        InfraConnectionInfo InfoValue,
        IReadOnlyDictionary<string, ProvisionOutcome> OutcomesValue)
        : ProvisionResult
    {
        /// <summary>
        /// The positional parameters are named InfoValue and OutcomesValue so their generated
        /// properties do not clash with the abstract Info and Outcomes members these overrides
        /// implement.
        /// </summary>
        public override bool IsSuccess => true;

        public override InfraConnectionInfo Info => InfoValue;

        public override IReadOnlyDictionary<string, ProvisionOutcome> Outcomes => OutcomesValue;

        /// <summary>
        /// This always calls onSuccess and never calls onFailure.
        /// </summary>
        public override T Match<T>(
            Func<InfraConnectionInfo, IReadOnlyDictionary<string, ProvisionOutcome>, T> onSuccess,
            Func<string, string, T> onFailure)
            => onSuccess(InfoValue, OutcomesValue);
    }

    /// <summary>
    /// Indicates the provisioning step failed. Carries the failed
    /// resource and the error message. <see cref="Info"/> must NOT
    /// be accessed on a Failure — it throws; pattern matching
    /// and <see cref="Match{T}"/> handle both paths explicitly.
    /// </summary>
    public sealed record FailureRecord(
        string Resource,
        string Error)
        : ProvisionResult
    {
        public override bool IsSuccess => false;

        public override string ToString()
            => $"FailureRecord {{ IsSuccess = {IsSuccess}, Resource = {Resource}, Error = {Error} }}";

        /// <summary>
        /// Reading Info on a failure throws InvalidOperationException naming the resource and the
        /// error. Code that skips the type check therefore fails at this read instead of receiving
        /// null.
        /// </summary>
        public override InfraConnectionInfo Info =>
            throw new InvalidOperationException(
                $"Cannot access Info on a Failure result (resource: {Resource}, error: {Error}). " +
                "Pattern-match on SuccessRecord before accessing Info.");

        /// <summary>
        /// Builds a new one-entry map on every read, keyed by the failed resource, with Attempted
        /// true, Created false and the error message. A failure thus reports through Outcomes in
        /// the same shape as a success. For example, Failure("role", "timeout") yields {"role":
        /// ("role", true, false, "timeout")}.
        /// </summary>
        public override IReadOnlyDictionary<string, ProvisionOutcome> Outcomes =>
            new Dictionary<string, ProvisionOutcome>(StringComparer.Ordinal)
            {
                [Resource] = new ProvisionOutcome(Resource, true, false, Error)
            };

        /// <summary>
        /// This always calls onFailure, passing the resource name first and the error message
        /// second.
        /// </summary>
        public override T Match<T>(
            Func<InfraConnectionInfo, IReadOnlyDictionary<string, ProvisionOutcome>, T> onSuccess,
            Func<string, string, T> onFailure)
            => onFailure(Resource, Error);
    }

    // ── Properties ──────────────────────────────────────────────────

    public abstract bool IsSuccess { get; }

    /// <summary>
    /// The connection info produced by a successful provisioning step.
    /// Only valid on <see cref="SuccessRecord"/>;
    /// accessing it on <see cref="FailureRecord"/> throws.
    /// </summary>
    public abstract InfraConnectionInfo Info { get; }

    /// <summary>
    /// Per-resource idempotency tracking. Shows whether each resource
    /// (role, database, secret file) was already in the desired state
    /// or required mutation to converge. Useful for diagnostics and
    /// confirming that a retry was a no-op.
    /// </summary>
    public abstract IReadOnlyDictionary<string, ProvisionOutcome> Outcomes { get; }

    /// <summary>
    /// Pattern-match on the result, providing a function for each
    /// outcome — avoids a <c>switch</c> expression at every call site.
    /// </summary>
    public abstract T Match<T>(
        Func<InfraConnectionInfo, IReadOnlyDictionary<string, ProvisionOutcome>, T> onSuccess,
        Func<string, string, T> onFailure);

    // ── Factory methods ─────────────────────────────────────────────

    public static ProvisionResult Success(
        InfraConnectionInfo info,
        IReadOnlyDictionary<string, ProvisionOutcome> outcomes,
        IReadOnlyList<string>? warnings = null)
        => new SuccessRecord(info, outcomes) { Warnings = warnings ?? Array.Empty<string>() };

    /// <summary>
    /// No warnings can be passed here, so Warnings keeps its empty default on every failure.
    /// </summary>
    public static ProvisionResult Failure(string resource, string error)
        => new FailureRecord(resource, error);
}
