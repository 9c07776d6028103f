/*
 * Turns user-supplied compose YAML into a generic object graph with a YamlDotNet deserializer that
 * rejects repeated mapping keys, so a duplicate raises an exception instead of one value silently
 * winning.
 */
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Strict YAML pre-flight for install-time parsing of user-supplied compose YAML.
///
/// <c>ParseStrict</c> builds a deserializer with the camelCase naming convention
/// and duplicate-key checking, so malformed documents (including repeated keys)
/// are rejected with a YamlDotNet exception before the typed parse runs.
/// </summary>
public static class YamlRoundTripValidator
{
    /// <summary>
    /// Build a strict deserializer for install-time parsing of user-supplied
    /// compose YAML: camelCase naming and duplicate-key checking.
    /// </summary>
    public static IDeserializer BuildStrictDeserializer()
    {
        // A new deserializer is built on every call; nothing is cached or shared between parses.
        return new YamlDotNet.Serialization.DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .WithDuplicateKeyChecking()
            .Build();
    }

    /// <summary>
    /// Parse <paramref name="yaml"/> through the strict deserializer and return
    /// the raw document. Throws <see cref="YamlDotNet.Core.YamlException"/>
    /// for parse failures. Returns <c>null</c> for empty input.
    /// </summary>
    public static object? ParseStrict(string yaml)
    {
        // Both null and the empty string return null without parsing, while whitespace-only text
        // still goes to the deserializer.
        if (string.IsNullOrEmpty(yaml)) return null;
        return BuildStrictDeserializer().Deserialize<object>(yaml);
    }
}
