/*
 * Declares how the sign-in throttle tells operators that it raised a block.
 */
using MelneVex.Platform.Domain.Entities;

namespace BradeTro.Web.Services.Security;

/// <summary>
/// Operator notification for security events.
/// </summary>
public interface ISecurityNotifier
{
    void AlertBlockRaised(SecurityBlock block, string? username);
}
