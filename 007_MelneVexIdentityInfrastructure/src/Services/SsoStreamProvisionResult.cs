/*
 * Describes one stream provisioning attempt as an outcome plus a message that defaults to empty;
 * Repaired is true only for Created, not Adopted or Exists.
 */
namespace MelneVex.Identity.Infrastructure.Services;

public sealed record SsoStreamProvisionResult
{
    public required SsoStreamProvisionOutcome Outcome { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>True if a stream was actually created.</summary>
    public bool Repaired => Outcome == SsoStreamProvisionOutcome.Created;
}
