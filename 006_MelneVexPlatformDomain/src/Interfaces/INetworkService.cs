/*
 * Contract for reading and changing network settings, the hostname and hostname aliases; every
 * change returns a CommandResult.
 */
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Domain.Interfaces;

public interface INetworkService
{
    Task<NetworkConfig> GetNetworkConfigAsync();
    Task<CommandResult> SetNetworkConfigAsync(NetworkConfig config);
    Task<string> GetHostnameAsync();
    Task<CommandResult> SetHostnameAsync(string hostname);
    Task<IEnumerable<string>> GetAliasesAsync();
    /// <summary>
    /// An alias is added as a hostname and address pair but removed by hostname alone.
    /// </summary>
    Task<CommandResult> AddAliasAsync(string hostname, string ipAddress);
    Task<CommandResult> RemoveAliasAsync(string hostname);
}
