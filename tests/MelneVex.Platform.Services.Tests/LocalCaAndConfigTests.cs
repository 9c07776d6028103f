/*
 * The local certificate authority, the system settings and the DNS records the platform answers,
 * through the services as the program registers them.
 */
using System.Security.Cryptography.X509Certificates;
using MelneVex.Platform.Services.Services;

namespace MelneVex.Platform.Services.Tests;

/// <summary>
/// Each test builds its own host. With no folder given, the host makes a fresh temporary folder, so
/// CA files, stored settings and DNS records carry over only where two hosts are handed the same
/// folder on purpose.
/// </summary>
public class LocalCaAndConfigTests
{
    [Fact]
    public async Task LocalCa_issues_a_leaf_that_chains_to_its_root_and_lists_and_revokes_it()
    {
        using var host = ServicesTestHost.Create();
        var ca = host.Get<LocalCaService>();

        // The leaf is issued without an InitializeAsync call first. The IsInitialized assert below
        // expects the root to exist afterwards, so issuing must bring the root up as needed.
        using var leaf = await ca.IssueLeafCertificateAsync("*.home.test", 30);

        Assert.True(leaf.HasPrivateKey);
        var info = ca.GetCaInfo();
        // The health issues are joined into the failure message, so a failing run shows why the CA
        // counts as not initialized.
        Assert.True(info.IsInitialized, string.Join("; ", ca.CheckHealth().Issues));
        Assert.Contains("-----BEGIN CERTIFICATE-----", ca.GetRootCaPem());
        using var root = X509CertificateLoader.LoadCertificate(ca.GetRootCaDerBytes());
        using var chain = new X509Chain();
        // CustomRootTrust makes the CA's own root the only trust anchor, so the machine's store
        // plays no part. Revocation checking is off, so the build turns on signatures and the root
        // alone.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(root);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        Assert.True(chain.Build(leaf), string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation)));
        // MatchesHostname checks the certificate's DNS names. A "*.home.test" wildcard covers one
        // extra label only, so the bare "home.test" matching on the next line means the leaf also
        // carries the base domain itself.
        Assert.True(leaf.MatchesHostname("app.home.test"));
        Assert.True(leaf.MatchesHostname("home.test"));

        // The PFX on disk is what Kestrel loads for this name.
        using var fromDisk = CertificateManager.LoadCertificateFile(ca.GetLeafCertPath("*.home.test"));
        // Equal thumbprints show the file holds this very certificate, not a second one issued for
        // the same name.
        Assert.Equal(leaf.Thumbprint, fromDisk.Thumbprint);

        var issued = Assert.Single(await ca.GetIssuedCertificatesAsync());
        // The wildcard star becomes "_wildcard" in the file name: "*.home.test" gives
        // "_wildcard.home.test.pfx".
        Assert.Equal("_wildcard.home.test.pfx", issued.Filename);
        // A name that climbs out of the issued set with "../" is refused rather than acted on.
        Assert.False(ca.RevokeCertificate("../root-ca.key"));
        Assert.True(ca.RevokeCertificate(issued.Filename));
        Assert.Empty(await ca.GetIssuedCertificatesAsync());
        // Revoking the same file twice returns false the second time, because the leaf is no
        // longer listed.
        Assert.False(ca.RevokeCertificate(issued.Filename));
    }

    [Fact]
    public async Task LocalCa_refuses_bad_names_and_heals_a_root_that_lost_its_key()
    {
        using var host = ServicesTestHost.Create();
        var ca = host.Get<LocalCaService>();
        // Before InitializeAsync, the CA reports itself as not initialized and hands out an empty
        // DER array instead of throwing.
        Assert.False(ca.GetCaInfo().IsInitialized);
        Assert.Empty(ca.GetRootCaDerBytes());
        await Assert.ThrowsAsync<ArgumentException>(() => ca.IssueLeafCertificateAsync("bad host!", 30));

        await ca.InitializeAsync();
        await ca.IssueLeafCertificateAsync("nas.home.test", 30);
        Assert.True(ca.CheckHealth().IsHealthy);
        var oldRoot = ca.GetCaInfo().Thumbprint;

        // Only the key file is removed and the root certificate stays. Health then reports this
        // exact issue text.
        File.Delete(ca.RootKeyPath);
        Assert.Contains("root private key missing", ca.CheckHealth().Issues);

        // Regeneration makes a new root, hence the new thumbprint. The leaf issued earlier is
        // reissued, so the list still holds exactly "nas.home.test".
        await ca.RegenerateAllAsync();
        Assert.True(ca.CheckHealth().IsHealthy);
        Assert.NotEqual(oldRoot, ca.GetCaInfo().Thumbprint);
        var leaf = Assert.Single(await ca.GetIssuedCertificatesAsync());
        Assert.Equal("nas.home.test", leaf.Hostname);
    }

    [Fact]
    public async Task SystemConfig_stores_the_base_domain_and_server_ip_across_restarts()
    {
        // Passing a folder means neither host deletes it on Dispose, so the second host can reopen
        // what the first wrote.
        var folder = Path.Combine(Path.GetTempPath(), "mvx-services-tests", Guid.NewGuid().ToString("N"));
        using (var first = ServicesTestHost.Create(folder: folder))
        {
            var config = first.Get<SystemConfigService>();
            var changed = 0;
            config.DomainChanged += () => changed++;

            // The domain is trimmed and lower-cased: "  Home.LAN " is stored as "home.lan".
            config.UpdateBaseLanDomain("  Home.LAN ");
            config.UpdateServerIp("192.0.2.10");
            // A blank domain is ignored. The counter stays at 1, which also shows that changing
            // the server IP raises no DomainChanged.
            config.UpdateBaseLanDomain("   ");

            Assert.Equal(1, changed);
            Assert.Equal("home.lan", await config.GetBaseLanDomain());
        }

        // The database file already exists here, so schema creation is skipped and both values
        // come from what the first host stored.
        using var second = ServicesTestHost.Create(folder: folder);
        var reloaded = second.Get<SystemConfigService>();
        Assert.Equal("home.lan", await reloaded.GetBaseLanDomain());
        Assert.Equal("192.0.2.10", await reloaded.GetServerIp());
    }

    [Fact]
    public async Task Dns_responder_seeds_platform_records_and_follows_a_domain_change()
    {
        using var host = ServicesTestHost.Create(new Dictionary<string, string?>
        {
            ["System:BaseLanDomain"] = "home.test",
            ["System:ServerIp"] = "192.0.2.20",
        });
        var responder = host.Get<DnsResponderService>();

        var seeded = responder.GetRecords();
        // The record for the base domain is flagged as managed, apart from names registered later.
        Assert.Contains(seeded, r => r.Hostname == "home.test" && r.IpAddress == "192.0.2.20" && r.IsManaged);
        Assert.Contains(seeded, r => r.Hostname == "sso.home.test");

        var dns = host.Get<DnsService>();
        Assert.True(await dns.RegisterDomainAsync("wiki.home.test", "192.0.2.30"));
        // An address that does not parse is refused with false rather than an exception, and so is
        // unregistering an unknown name.
        Assert.False(await dns.RegisterDomainAsync("wiki.home.test", "not-an-ip"));
        Assert.False(await dns.UnregisterDomainAsync("missing.home.test"));
        Assert.Contains("wiki.home.test", dns.GetRegisteredDomains());

        // The arguments are the old domain, the new domain and the new IP. The check after it
        // covers every record the responder lists, with no record left ending in "home.test".
        responder.UpdateDefaultRecordsDomain("home.test", "lan.test", "192.0.2.21");
        var moved = responder.GetRecords();
        Assert.DoesNotContain(moved, r => r.Hostname.EndsWith("home.test"));
        Assert.Contains(moved, r => r.Hostname == "sso.lan.test" && r.IpAddress == "192.0.2.21");
    }

    [Fact]
    public void Dns_responder_moves_its_default_records_to_a_changed_server_ip()
    {
        var folder = Path.Combine(Path.GetTempPath(), "mvx-services-tests", Guid.NewGuid().ToString("N"));
        var settings = new Dictionary<string, string?>
        {
            ["System:BaseLanDomain"] = "home.test",
            ["System:ServerIp"] = "192.0.2.20",
        };
        using (var first = ServicesTestHost.Create(settings, folder))
            Assert.Contains(first.Get<DnsResponderService>().GetRecords(), r => r.Hostname == "sso.home.test" && r.IpAddress == "192.0.2.20");

        settings["System:ServerIp"] = "192.0.2.22";
        // The second host reads the folder's stored records under a changed ServerIp setting. The
        // test expects the default records to take the new address, not keep the stored one.
        using var second = ServicesTestHost.Create(settings, folder);
        Assert.Contains(second.Get<DnsResponderService>().GetRecords(), r => r.Hostname == "sso.home.test" && r.IpAddress == "192.0.2.22");
    }
}
