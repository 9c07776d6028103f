using System.Net.Sockets;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Lightweight result from a Redis CRUD operation.
/// </summary>
public record RedisCommandResult
{
    /// <summary>Whether the command completed without a connection error.</summary>
    public bool Success { get; init; } = true;
    /// <summary>Connection-level error message (timeout, refused, etc.).</summary>
    public string? Error { get; init; }
    /// <summary>Primary string result from the command.</summary>
    public string? Result { get; init; }
    /// <summary>Array result from commands like HGETALL, KEYS, etc.</summary>
    public List<string> ResultList { get; init; } = new();
    /// <summary>Time taken to execute the command.</summary>
    public TimeSpan ExecutionTime { get; init; }
}
