/*
 * Describes one Redis connection target and its last observed status. Unset fields default to
 * localhost, port 6379, database 0 and empty strings.
 */
namespace MelneVex.Platform.Services.Services;

public record RedisInstance
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Host { get; init; } = "localhost";
    public int Port { get; init; } = 6379;
    public string Password { get; init; } = "";
    public int Database { get; init; } = 0;
    public bool UseSsl { get; init; }
    public bool IsConnected { get; init; }
    public string Version { get; init; } = "";
    public string Role { get; init; } = "";
    public DateTime? LastChecked { get; init; }
}
