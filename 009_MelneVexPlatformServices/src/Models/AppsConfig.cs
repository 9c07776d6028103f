/*
 * Defines the settings tree that ConfigLoader reads from and writes to apps.json. It has an agent
 * section with the listen URL and log settings, and a system section with the server IP and
 * domain. Every node starts with defaults, so a section missing from the file still yields usable
 * values.
 */
using System.Text.Json.Serialization;

namespace MelneVex.Platform.Services.Models;

public class AppsConfig
{
    /// <summary>
    /// JsonPropertyName fixes the camelCase keys in the file whatever naming policy the serializer
    /// uses.
    /// </summary>
    [JsonPropertyName("agent")]
    public AgentConfig Agent { get; set; } = new();

    [JsonPropertyName("system")]
    public SystemConfig System { get; set; } = new();
}

public class AgentConfig
{
    [JsonPropertyName("listenUrl")]
    public string ListenUrl { get; set; } = "http://127.0.0.1:5001";

    [JsonPropertyName("log")]
    public LogConfig Log { get; set; } = new();
}

public class LogConfig
{
    [JsonPropertyName("retentionDays")]
    public int RetentionDays { get; set; } = 7;

    [JsonPropertyName("path")]
    public string Path { get; set; } = "./logs";
}

public class SystemConfig
{
    [JsonPropertyName("nasIp")]
    public string NasIp { get; set; } = "10.200.0.101";

    [JsonPropertyName("domain")]
    public string Domain { get; set; } = "my.lan";
}
