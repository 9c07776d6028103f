/*
 * Shared test plumbing: a temporary data folder with the configuration the services read
 * (MelneVex:DataPath and friends), and small app packages (zip) written by the tests.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace MelneVex.Platform.Services.Endpoints.Tests;

public sealed class TempData : IDisposable
{
    /// <summary>
    /// Each instance creates its own uniquely named folder under the system temp path, so parallel
    /// tests do not collide.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("melnevex-009-").FullName;

    /// <summary>
    /// Points the data, package and license paths inside Root. Entries in extra add to or replace
    /// these; for example, passing AppStore:PackagesPath overrides the my-apps folder.
    /// </summary>
    public IConfiguration Configuration(IDictionary<string, string?>? extra = null)
    {
        var values = new Dictionary<string, string?>
        {
            ["MelneVex:DataPath"] = Root,
            ["AppStore:PackagesPath"] = Path.Combine(Root, "my-apps"),
            ["MelneVex:LicenseFilePath"] = Path.Combine(Root, "config", "license.key"),
        };
        if (extra is not null) foreach (var (k, v) in extra) values[k] = v;
        return new ConfigurationBuilder().AddInMemoryCollection(values).Build();
    }

    /// <summary>
    /// Deletes the folder and everything in it recursively. Files still held open inside it can
    /// make the delete fail.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, recursive: true);
}

public static class Packages
{
    /// <summary>
    /// A minimal compose template whose only placeholder is HOST_PORT.
    /// </summary>
    public const string Compose = "services:\n  web:\n    image: nginx:1.27\n    ports:\n      - \"{{HOST_PORT}}:80\"\n";

    /// <summary>
    /// With three dollar signs, only triple braces interpolate, so the JSON's own braces stay
    /// literal.
    /// </summary>
    public static string Manifest(string appId, string version) =>
        $$$"""{"appId":"{{{appId}}}","name":"Notes","version":"{{{version}}}","ports":{"internal":80,"protocol":"http"},"routing":{"subdomain":"notes"}}""";

    public const string Schema = """{"appId":"notes","fields":[{"name":"TITLE","type":"string"}]}""";

    /// <summary>A zip package holding the given files.</summary>
    public static byte[] Zip(params (string Name, string Content)[] files)
    {
        using var ms = new MemoryStream();
        // The archive writes its central directory when disposed, so ToArray must run after this
        // block. leaveOpen keeps the stream usable at that point.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, content) in files)
            {
                // Entries are written as UTF-8 without a byte order mark.
                using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                w.Write(content);
            }
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Builds the template-style package: a manifest, a config schema and compose.yaml.template,
    /// with no compose contract.
    /// </summary>
    public static byte[] Legacy(string appId = "notes", string version = "1.0.0", string compose = Compose) =>
        Zip(("manifest.json", Manifest(appId, version)), ("config-schema.json", Schema), ("compose.yaml.template", compose));
}
