/*
 * Positional records that carry Redis admin inputs: connection details, expiry seconds, values and
 * raw command arguments.
 */
namespace MelneVex.Platform.Services;

public record RedisInstanceCreateRequest(
    string Name,
    string Host,
    int Port,
    string Password,
    int Database);

public record RedisTtlRequest(long? Seconds);

public record RedisValueRequest(string Value, long? TtlSeconds);

public record RedisExecuteRequest(string[] Args);
