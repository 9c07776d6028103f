/*
 * Carries a server IP as a plain string, with no format checks in the record itself.
 */
namespace MelneVex.Platform.Services;

public record UpdateServerIpRequest(string ServerIp);
