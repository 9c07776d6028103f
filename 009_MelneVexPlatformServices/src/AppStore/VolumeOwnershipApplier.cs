/*
 * Describes the result of setting ownership on an app's named volumes and turns it into
 * install-log text. The record holds the status, the user:group applied, the mounts handled and an
 * optional reason. IsApplied and IsWarning classify the status. ToLogLine gives fixed wording for
 * success and the three skip cases, and a generic warning line for every other status.
 */
using System.Collections.Generic;

namespace MelneVex.Platform.Services.AppStore
{
    /// <summary>
    /// Outcome of applying ownership to an app's named volumes.
    /// </summary>
    /// <param name="Status">Outcome category. Use <see cref="IsApplied"/> for the simple happy-path predicate.</param>
    /// <param name="User"><c>user:group</c> that volumes were chowned to.</param>
    /// <param name="Mounts">Mountpoints chowned successfully.</param>
    /// <param name="Reason">Human one-liner when Status != Applied.</param>
    public sealed record VolumeOwnershipResult(
        VolumeOwnershipStatus Status,
        string? User,
        IReadOnlyList<string> Mounts,
        string? Reason = null)
    {
        /// <summary>True for the happy path.</summary>
        public bool IsApplied => Status == VolumeOwnershipStatus.Applied;

        /// <summary>True when the result should be folded into the install log as
        /// a warning. The skip statuses (root user, no volumes, no USER) are *not*
        /// warnings.</summary>
        public bool IsWarning => Status
            is VolumeOwnershipStatus.NoMounts
            or VolumeOwnershipStatus.ExecFailed
            or VolumeOwnershipStatus.SnapshotterUnsupported
            or VolumeOwnershipStatus.InspectFailed
            or VolumeOwnershipStatus.PermissionDenied
            or VolumeOwnershipStatus.RuntimeUnavailable;

        /// <summary>
        /// One-line summary for the install log, so the operator can grep for
        /// <c>volume ownership</c> and see exactly what was or wasn't done.
        /// </summary>
        public string ToLogLine(string? serviceName = null)
        {
            // With serviceName "web" the prefix is "[web] volume ownership"; without a name the
            // line starts with the bare grep term.
            string prefix = serviceName is null ? "volume ownership" : $"[{serviceName}] volume ownership";
            // The Applied arm reads Mounts.Count, so Mounts must be non-null for that status; any
            // status without its own arm falls to the last one, which prints the enum name and
            // Reason.
            return Status switch
            {
                VolumeOwnershipStatus.Applied => $"{prefix}: applied (user {User ?? "?"}, {Mounts.Count} mount(s))",
                VolumeOwnershipStatus.SkippedRootUser => $"{prefix}: skipped (image runs as root)",
                VolumeOwnershipStatus.SkippedNoVolumes => $"{prefix}: skipped (no named volumes)",
                VolumeOwnershipStatus.SkippedNoUser => $"{prefix}: skipped (image has no USER directive)",
                _ => $"{prefix}: {Status} — {Reason ?? "(no reason)"}; app may fail to start with permission/CryptographicException errors",
            };
        }
    }
}
