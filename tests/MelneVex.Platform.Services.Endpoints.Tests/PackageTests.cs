/*
 * App packages as the program handles them: the package store saving, validating, archiving and
 * switching versions of packages the tests build; the preflight checks over compose templates and
 * compose contracts; and the compose contract reader's refusals.
 */
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Platform.Services.Endpoints.Tests;

/// <summary>
/// xUnit makes a new instance for each test and disposes it afterwards. Each test therefore gets
/// its own temporary folder and provider, and saved packages and allocated ports never leak between
/// tests.
/// </summary>
public class PackageTests : IDisposable
{
    private readonly TempData _data = new();
    private readonly ServiceProvider _sp;

    public PackageTests() => _sp = Services.Build(_data, RecordingDocker.Create().Docker);

    public void Dispose()
    {
        // The provider is disposed first, which releases its singletons before the folder they
        // were configured with is deleted.
        _sp.Dispose();
        _data.Dispose();
    }

    /// <summary>
    /// Saves a zip through the package store as an upload under the given file name, read from
    /// memory so no file on disk is needed.
    /// </summary>
    private Task<PlatformAppDefinition> Save(byte[] zip, string name = "notes.zip") =>
        _sp.GetRequiredService<AppPackageStore>().SavePackageFromStreamAsync(name, new MemoryStream(zip));

    [Fact]
    public async Task Store_SavesVersions_InstallsAnyArchivedOne_AndMovesCurrentBack()
    {
        var store = _sp.GetRequiredService<AppPackageStore>();
        // Two versions of one app id are saved. The newer one is expected to become current, and
        // the older one is expected to stay installable as an archived version.
        await Save(Packages.Legacy(version: "1.0.0"));
        await Save(Packages.Legacy(version: "1.1.0"));

        // List is expected to give one entry per app, not per version, so two saved versions still
        // yield a single item.
        var current = Assert.Single(store.List());
        Assert.Equal("1.1.0", current.Manifest.Version);
        Assert.True(File.Exists(current.ComposeTemplatePath));
        Assert.Equal("1.0.0", store.GetForInstall("notes", "1.0.0")!.Manifest.Version);
        // An unknown version is expected to give null, not an exception.
        Assert.Null(store.GetForInstall("notes", "9.9.9"));

        // Switching back to 1.0.0 is expected to change what Get returns. Saving 1.0.0 again is
        // then refused because that version already exists.
        Assert.Equal("1.0.0", store.SetCurrentVersion("notes", "1.0.0")!.Manifest.Version);
        Assert.Equal("1.0.0", store.Get("notes")!.Manifest.Version);
        await Assert.ThrowsAsync<AppVersionAlreadyExistsException>(() => Save(Packages.Legacy(version: "1.0.0")));
    }

    [Fact]
    public async Task Store_RefusesInvalidPackages_WithEveryProblem_AndKeepsNothing()
    {
        // One package carries three faults: an app id with upper case and an underscore, a version
        // that is not semantic, and a tab in the compose indentation. The exception is expected to
        // list an error for each fault, not only the first.
        var bad = Packages.Legacy(appId: "Bad_Id", version: "one", compose: "services:\n\tweb:\n    image: x\n");
        var ex = await Assert.ThrowsAsync<PackageValidationException>(() => Save(bad));
        Assert.Contains(ex.Errors, e => e.Contains("appId"));
        Assert.Contains(ex.Errors, e => e.Contains("semantic version"));
        Assert.Contains(ex.Errors, e => e.Contains("tab_in_indentation"));

        // Both compose formats at once is refused by the parser.
        var mixed = Packages.Zip(("manifest.json", Packages.Manifest("notes", "1.0.0")), ("config-schema.json", Packages.Schema),
            ("compose.yaml.template", Packages.Compose), ("compose.yaml", Packages.Compose), ("compose.contract.json", "{}"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Save(mixed));

        // After both refusals the store is expected to hold no package at all.
        Assert.Empty(_sp.GetRequiredService<AppPackageStore>().List());
    }

    [Fact]
    public async Task Preflight_FlagsTemplateHazards_AndPassesACleanTemplate()
    {
        var checker = _sp.GetRequiredService<IPreflightChecker>();
        // The template's only placeholder, HOST_PORT, is supplied and its image is in the list, so
        // no critical issue is expected. The readable report becomes the assertion message if one
        // appears.
        var clean = await checker.CheckAsync(Packages.Compose, new[] { "nginx:1.27" }, new[] { "HOST_PORT" });
        Assert.False(clean.HasCritical, clean.ToHumanReadable());

        // An unquoted YAML value that begins with a brace reads as a flow mapping, so a
        // placeholder used this way is expected to be flagged as critical.
        var hazard = await checker.CheckAsync("services:\n  web:\n    image: nginx:1.27\n    environment:\n      URL: {{subdomain}}.{{baseDomain}}\n",
            new[] { "nginx:1.27" }, new[] { "subdomain", "baseDomain" });
        Assert.True(hazard.HasCritical);
    }

    [Fact]
    public async Task Preflight_FlagsAnAllocatedHostPortBoundToAnAddress()
    {
        // Port 39100 is first recorded for another instance. A binding to it is expected to be
        // caught even behind a host-address prefix.
        await _sp.GetRequiredService<PortAllocator>().RegisterAppPortAsync("other-1", 39100);
        var report = await _sp.GetRequiredService<IPreflightChecker>().CheckAsync(
            "services:\n  web:\n    image: nginx:1.27\n    ports:\n      - \"127.0.0.1:39100:80\"\n", new[] { "nginx:1.27" }, Array.Empty<string>());
        Assert.Contains(report.Issues, i => i.Code == "port_already_allocated");
    }

    [Fact]
    public async Task Parser_ReadsTheManifestOfAZipWithATopFolder()
    {
        var path = Path.Combine(_data.Root, "nested.zip");
        await File.WriteAllBytesAsync(path, Packages.Zip(("notes/manifest.json", Packages.Manifest("notes", "1.0.0"))));
        // The manifest sits under a top folder inside the zip, and the parser is expected to find
        // it anyway. A null result fails the equality check instead of throwing.
        Assert.Equal("notes", (await _sp.GetRequiredService<PackageParser>().ReadManifestAsync(path))?.AppId);
    }

    [Fact]
    public async Task ContractPreflight_RequiresProvidableAndDeclaredVariables()
    {
        var dir = Directory.CreateDirectory(Path.Combine(_data.Root, "contract")).FullName;
        var contractPath = Path.Combine(dir, "compose.contract.json");
        // The contract requires PG_HOST and TITLE. The compose uses PG_HOST and also UNDECLARED,
        // which the contract does not list.
        await File.WriteAllTextAsync(contractPath, """{"appId":"notes","env":{"required":["PG_HOST","TITLE"],"secrets":[]}}""");
        var compose = "services:\n  web:\n    image: nginx:1.27\n    environment:\n      DB: ${PG_HOST}\n      X: ${UNDECLARED}\n";
        var checker = _sp.GetRequiredService<IPreflightChecker>();

        // Only the capabilities change between the two checks, so any difference in the issues
        // comes from them.
        PreflightContext Ctx(PackageCapabilities caps) =>
            new(compose, new[] { "nginx:1.27" }, Array.Empty<string>(), contractPath, caps, new[] { "TITLE" });

        var without = await checker.CheckAsync(Ctx(PackageCapabilities.None));
        Assert.Contains(without.Issues, i => i.Code == "unproviderable_var" && i.Description.Contains("PG_HOST"));
        Assert.Contains(without.Issues, i => i.Code == "undeclared_compose_var" && i.Description.Contains("UNDECLARED"));

        // With every capability PG_HOST becomes providable. The undeclared variable is not
        // asserted here.
        var with = await checker.CheckAsync(Ctx(PackageCapabilities.All));
        Assert.DoesNotContain(with.Issues, i => i.Code == "unproviderable_var");
    }

    [Fact]
    public async Task ContractReader_ReportsMissingBrokenAndInconsistentContracts()
    {
        var reader = _sp.GetRequiredService<ComposeContractReader>();
        // A missing file is expected to come back as a single issue with no contract, not as an
        // exception.
        var missing = await reader.ReadAsync(Path.Combine(_data.Root, "nope.json"));
        Assert.Null(missing.Contract);
        Assert.Equal("contract_missing", Assert.Single(missing.Issues).Code);

        var broken = Path.Combine(_data.Root, "broken.json");
        await File.WriteAllTextAsync(broken, "{ not json");
        Assert.Equal("contract_invalid_json", Assert.Single((await reader.ReadAsync(broken)).Issues).Code);

        var secret = Path.Combine(_data.Root, "secret.json");
        // B is listed as a secret but not as required. The contract is still read, and the
        // mismatch is reported as a critical issue.
        await File.WriteAllTextAsync(secret, """{"appId":"notes","env":{"required":["A"],"secrets":["B"]}}""");
        var read = await reader.ReadAsync(secret);
        Assert.NotNull(read.Contract);
        Assert.Contains(read.Issues, i => i.Code == "contract_secret_not_required" && i.Level == "critical");
    }
}
