/*
 * Let's Encrypt mode against a real ACME server: the platform certificate and a per-domain
 * certificate issued through AcmeHelper by Debian's pebble, whose directory URL is in
 * MELNEVEX_TEST_ACME (.ci/run starts it). Each test returns early when the variable is unset.
 */
using System.Security.Cryptography.X509Certificates;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using MelneVex.Platform.Services.Certificates;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Platform.Services.Tests;

public class AcmeCertificateTests
{
    /// <summary>
    /// Gives null for an unset or empty variable, and each test returns early on null. Inside this
    /// class the name hides System.IO.Directory.
    /// </summary>
    private static string? Directory => Environment.GetEnvironmentVariable("MELNEVEX_TEST_ACME") is { Length: > 0 } url ? url : null;

    /// <summary>
    /// Builds a host in Let's Encrypt mode against the test ACME directory. Domains become indexed
    /// keys such as Certificate:DomainNames:0 and :1, which configuration binding reads as an
    /// array.
    /// </summary>
    private static ServicesTestHost LetsEncryptHost(params string[] domains)
    {
        var settings = new Dictionary<string, string?>
        {
            ["Certificate:Mode"] = "LetsEncrypt",
            ["Certificate:AcmeEmail"] = "ops@home.test",
            ["Certificate:AcmeDirectoryUrl"] = Directory,
        };
        for (var i = 0; i < domains.Length; i++) settings[$"Certificate:DomainNames:{i}"] = domains[i];
        return ServicesTestHost.Create(settings);
    }

    [Fact]
    public async Task Platform_certificate_is_issued_by_the_acme_server_and_renewed_on_the_same_account()
    {
        if (Directory is null) return;
        using var host = LetsEncryptHost("admin.home.test", "sso.home.test");
        // ActivatorUtilities fills the constructor parameters from the host's services.
        var manager = ActivatorUtilities.CreateInstance<CertificateManager>(host.Services);

        await manager.InitializeAsync();

        var cert = manager.CurrentCertificate;
        Assert.NotNull(cert);
        Assert.Contains("Pebble", cert.Issuer);
        // One certificate is expected to cover both configured names.
        Assert.True(cert.MatchesHostname("admin.home.test"));
        Assert.True(cert.MatchesHostname("sso.home.test"));
        var acmeDir = Path.Combine(host.Folder, "certs", "acme");
        Assert.Equal(acmeDir + "/certificate.pfx", manager.GetCertificatePath());
        var chain = new X509Certificate2Collection();
        // The saved PEM is expected to start with the leaf certificate, matched by thumbprint,
        // followed by at least one issuer certificate.
        chain.ImportFromPemFile(Path.Combine(acmeDir, "certificate.crt"));
        Assert.Equal(cert.Thumbprint, chain[0].Thumbprint);
        Assert.True(chain.Count > 1, "the saved chain holds the issuer too");
        using (var fromPem = X509Certificate2.CreateFromPemFile(Path.Combine(acmeDir, "certificate.crt"), Path.Combine(acmeDir, "certificate.key")))
            Assert.True(fromPem.HasPrivateKey);

        // A renewal finds the saved account key's account and orders again with it.
        var first = cert.Thumbprint;
        // The account key is read before renewal, so the test can show that renewal reuses it
        // rather than replacing it.
        var accountKey = await File.ReadAllTextAsync(Path.Combine(acmeDir, "account-key.pem"));
        var renewed = await manager.RenewAsync();
        Assert.True(renewed.Success, renewed.Message);
        // A new thumbprint shows that a new certificate was ordered, not the old one reloaded.
        Assert.NotEqual(first, manager.CurrentCertificate!.Thumbprint);
        Assert.Equal(accountKey, await File.ReadAllTextAsync(Path.Combine(acmeDir, "account-key.pem")));
    }

    [Fact]
    public async Task Per_domain_certificate_is_renewed_in_acme_mode_and_a_refused_name_is_recorded_with_the_CAs_reason()
    {
        if (Directory is null) return;
        using var host = LetsEncryptHost("admin.home.test");
        using var scope = host.Services.CreateScope();
        // A fresh notifier counts only the changes made in this test.
        var notifier = new CertificateChangeNotifier();
        var changes = 0;
        notifier.Changed += (_, _) => changes++;
        var store = new ManagedCertificateStore(scope.ServiceProvider.GetRequiredService<MelneVexDbContext>());
        var perDomain = ActivatorUtilities.CreateInstance<PerDomainCertificateManager>(scope.ServiceProvider,
            store, ActivatorUtilities.CreateInstance<CertificateManager>(host.Services), notifier);

        // A name with spaces and mixed case is expected to be stored trimmed and lower-cased, as
        // the lookup under "wiki.home.test" below shows.
        var result = await perDomain.RenewAsync(" Wiki.Home.Test ", "proxy:wiki");

        Assert.True(result.Success, result.Message);
        var record = await store.GetByDomainAsync("wiki.home.test");
        Assert.Equal(ManagedCertificateStatus.Ready, record!.Status);
        Assert.Equal(ManagedCertificateMode.LetsEncryptHttp01, record.Mode);
        Assert.Equal(Path.Combine(host.Folder, "certs", "acme", "wiki.home.test", "certificate.pfx"), record.PfxPath);
        using var pfx = CertificateManager.LoadCertificateFile(record.PfxPath!);
        Assert.Contains("Pebble", pfx.Issuer);
        Assert.True(pfx.HasPrivateKey && pfx.MatchesHostname("wiki.home.test"));
        // One successful issue is expected to raise exactly one change notification.
        Assert.Equal(1, changes);

        // The CA is expected to refuse a name with an underscore. The message carries the CA's
        // reason, and the record stays NotReady.
        var refused = await perDomain.RenewAsync("bad_name.home.test", "proxy:bad");

        Assert.False(refused.Success);
        Assert.Contains("ACME error: ", refused.Message);
        Assert.Contains("illegal character", refused.Message);
        Assert.Equal(ManagedCertificateStatus.NotReady, (await store.GetByDomainAsync("bad_name.home.test"))!.Status);
    }
}
