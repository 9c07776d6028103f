/*
 * Contract for running a shell command; elevation is requested either by a flag or by a dedicated
 * method.
 */
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Domain.Interfaces;

public interface ISystemExecutor
{
    Task<CommandResult> ExecuteAsync(string command, bool requiresSudo = false);
    Task<CommandResult> ExecuteSudoAsync(string command);
}
