/*
 * Licensing (part 008): edition parsing, per-app tier resolution, and the standalone provider
 * refusing keys that are malformed or not signed by the embedded key. No accepted key is made.
 */
using MelneVex.Licensing.Crypto;
using MelneVex.Licensing.Models;
using MelneVex.Licensing.Providers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelneVex.Tests;

/// <summary>
/// xUnit builds a new instance for each test and disposes it afterwards, so every test gets its own
/// temporary directory and removes it, licence file included, when it finishes.
/// </summary>
public class LicensingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("melnevex-lic-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private (StandaloneLicenseProvider provider, string path) NewProvider()
    {
        // The "config" subdirectory is not created here, so a new provider starts with no licence
        // file on disk.
        var path = Path.Combine(_dir, "config", "license.key");
        // The licence path and the data path both point into the temporary directory, so nothing
        // outside it is read or written.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["MelneVex:LicenseFilePath"] = path,
            ["MelneVex:DataPath"] = _dir,
        }).Build();
        // The install-id provider reads the same in-memory configuration as the licence provider.
        var provider = new StandaloneLicenseProvider(
            configuration, new ConfigurationInstallIdProvider(configuration), NullLogger<StandaloneLicenseProvider>.Instance);
        return (provider, path);
    }

    [Fact]
    public void EditionParser_ReadsNamesAliasesAndNumbers_ElseCommunity()
    {
        // Surrounding spaces are trimmed and the alias "Professional" maps to BusinessPro. Numeric
        // text is also accepted, unknown names fall back to Community, empty text fails TryParse,
        // and tier names come out in lower case.
        Assert.Equal(ProductEdition.BusinessPro, ProductEditionParser.ParseEditionOrDefault(" Professional "));
        Assert.Equal(ProductEdition.Enterprise, ProductEditionParser.ParseEditionOrDefault("2"));
        Assert.Equal(ProductEdition.Community, ProductEditionParser.ParseEditionOrDefault("platinum"));
        Assert.False(ProductEditionParser.TryParseEdition("", out _));
        Assert.Equal("businesspro", ProductEditionParser.ToTierName(ProductEdition.BusinessPro));
    }

    /// <summary>
    /// A stub that always reports the state it was built with, refuses every activation and ignores
    /// deactivation.
    /// </summary>
    private sealed class FixedStateProvider(LicenseState state) : ILicenseProvider
    {
        public Task<LicenseState> GetLicenseStateAsync() => Task.FromResult(state);
        public Task<bool> ActivateLicenseAsync(string licenseKeyText) => Task.FromResult(false);
        public Task DeactivateLicenseAsync() => Task.CompletedTask;
    }

    [Fact]
    public async Task TierResolver_UsesPerAppEditions_WhenTheLicenceListsApps()
    {
        // The licence's overall edition is Enterprise but it lists only "crm", at BusinessPro, and
        // it expired a day ago.
        var resolver = new LicenseTierResolver(new FixedStateProvider(new LicenseState
        {
            CurrentEdition = ProductEdition.Enterprise,
            AppEditions = new Dictionary<string, ProductEdition> { ["crm"] = ProductEdition.BusinessPro },
            ExpiresAt = DateTime.UtcNow.AddDays(-1),
        }));

        // "crm" takes BusinessPro from the per-app map rather than the overall Enterprise edition.
        // The expiry is reported as a flag while the edition is still given.
        var crm = await resolver.GetAppStatusAsync("crm");
        Assert.Equal("businesspro", crm.Edition);
        Assert.True(crm.IsBusinessProOrHigher);
        Assert.False(crm.IsEnterprise);
        Assert.True(crm.IsExpired);
        // An app the licence does not list gets Community, even though the overall edition is
        // Enterprise.
        Assert.Equal(ProductEdition.Community, await resolver.GetEditionForAppAsync("wiki"));
    }

    [Fact]
    public async Task TierResolver_WithoutALicenceFile_IsCommunity()
    {
        // With no licence file present, the real provider makes the resolver report Community.
        var (provider, _) = NewProvider();
        var status = await new LicenseTierResolver(provider).GetAppStatusAsync("crm");
        Assert.Equal("community", status.Edition);
        Assert.False(status.IsBusinessProOrHigher);
    }

    [Fact]
    public async Task Provider_RefusesMalformedAndForeignSignedKeys_AndWritesNothing()
    {
        var (provider, path) = NewProvider();

        // Plain text is refused, and so is JSON whose payload and signature are not valid base64.
        Assert.False(await provider.ActivateLicenseAsync("this is not a licence"));
        Assert.False(await provider.ActivateLicenseAsync("{\"Payload\":\"@@@\",\"Signature\":\"@@@\"}"));

        // Signed by a key pair of the test's own, which the embedded public key does not match.
        var (foreignPrivate, _) = LicenseKeyGenerator.GenerateKeyPair();
        // A well-formed Enterprise key that expires a year from now, signed with the test's own
        // private key.
        var foreign = LicenseKeyGenerator.GenerateLicenseKey(new LicenseKeyData
        {
            Licensee = "Someone",
            Edition = ProductEdition.Enterprise,
            ExpiresAt = DateTime.UtcNow.AddYears(1),
        }, foreignPrivate);
        Assert.False(await provider.ActivateLicenseAsync(foreign));
        // A refused activation leaves no licence file behind.
        Assert.False(File.Exists(path));

        // The same key placed on disk by hand still reads as Community.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, foreign);
        // Reading a file with a foreign signature yields Community with SignatureValid false
        // instead of the edition written in the key.
        var state = await provider.GetLicenseStateAsync();
        Assert.Equal(ProductEdition.Community, state.CurrentEdition);
        Assert.False(state.SignatureValid);
    }
}
