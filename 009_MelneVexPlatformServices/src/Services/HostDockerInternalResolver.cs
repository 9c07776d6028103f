/*
 * Holds a host IP given at construction and returns it unchanged to every caller as the address
 * containers use to reach the host.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Implementation of <see cref="IHostAddressResolver"/> that returns a host IP
/// resolved once at startup and passed in through the constructor.
/// </summary>
public sealed class HostDockerInternalResolver : IHostAddressResolver
{
    private readonly string _hostIp;

    public HostDockerInternalResolver(string hostIp)
    {
        // Null, empty or whitespace input fails construction, so no instance ever returns a blank
        // address.
        if (string.IsNullOrWhiteSpace(hostIp))
        {
            throw new InvalidOperationException(
                "Host IP is not configured. Cannot resolve host address for container connectivity.");
        }

        _hostIp = hostIp;
    }

    public string GetContainerReachableHostAddress() => _hostIp;
}
