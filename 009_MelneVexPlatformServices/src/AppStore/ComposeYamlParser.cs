/*
 * Reads compose YAML into the typed ComposeFile model, mapping snake_case keys to properties and
 * ignoring keys the model lacks.
 */
using System.Collections.Generic;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MelneVex.Platform.Services.AppStore;

public class ComposeYamlParser
{
    private readonly IDeserializer _deserializer;

    public ComposeYamlParser()
    {
        _deserializer = new DeserializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();
    }

    public ComposeFile Parse(string yamlContent)
    {
        var result = _deserializer.Deserialize<ComposeFile>(yamlContent);
        // An empty document deserializes to null; it becomes an empty ComposeFile so callers need
        // no null check.
        return result ?? new ComposeFile();
    }

    public ComposeFile ParseFile(string path)
    {
        var content = File.ReadAllText(path);
        return Parse(content);
    }
}

/// <summary>
/// Collections start empty, so a compose missing a section still yields an empty dictionary.
/// </summary>
public class ComposeFile
{
    public string? Version { get; set; }
    public Dictionary<string, ComposeService> Services { get; set; } = new();
    public Dictionary<string, ComposeNetwork> Networks { get; set; } = new();
    public Dictionary<string, ComposeVolume> Volumes { get; set; } = new();
}
