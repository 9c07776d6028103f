/*
 * Declares the sign-in gate that the login endpoints call: checked before the credentials, and
 * told the outcome afterwards.
 */
namespace BradeTro.Web.Services.Security;

/// <summary>
/// Pre-authentication throttle and auto-block for sign-in by client address.
/// </summary>
public interface ISecurityThrottle
{
    /// <summary>Whether the address may attempt a sign-in now.</summary>
    Task<SecurityGateResult> CheckAsync(string ipAddress, CancellationToken ct = default);

    Task RecordFailureAsync(string ipAddress, string? username, string? detail = null, CancellationToken ct = default);

    Task RecordSuccessAsync(string ipAddress, string? username, CancellationToken ct = default);
}
