/*
 * Carries one base LAN domain string as an immutable positional record.
 */
namespace MelneVex.Platform.Services;

public record UpdateLanDomainRequest(string BaseLanDomain);
