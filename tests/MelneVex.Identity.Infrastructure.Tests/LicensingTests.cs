/*
 * Licensing as AddInfrastructure registers it, tested on what it must refuse: with no licence
 * file, or with a file whose signature does not verify, the edition is Community and every
 * edition-gated feature stays off.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Identity.Infrastructure.Tests;

public class LicensingTests
{
    [Fact]
    public async Task Missing_or_unsigned_licence_leaves_community_edition_with_gated_features_off()
    {
        // The licence file lives in its own temporary folder, outside the host's data folder, and
        // License:FilePath is set to point at it.
        var folder = Path.Combine(Path.GetTempPath(), "mvx-licence-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var licencePath = Path.Combine(folder, "license.key");
        await using var host = await IdentityTestHost.CreateAsync(new Dictionary<string, string?> { ["License:FilePath"] = licencePath });

        // The first pass runs with no file at all. The second writes an Enterprise licence whose
        // signature field cannot verify.
        foreach (var contents in new string?[]
        {
            null,
            """{"edition":"Enterprise","expiresAt":"2099-01-01T00:00:00+00:00","customerName":"Acme","issuedAt":"2026-01-01T00:00:00+00:00","signature":"AAAA"}"""
        })
        {
            if (contents is not null)
                await File.WriteAllTextAsync(licencePath, contents);

            var licence = await host.InScopeAsync(async sp =>
            {
                var service = sp.GetRequiredService<ILicenseService>();
                // RefreshAsync re-reads the file, so the second pass sees the file written just
                // before it.
                await service.RefreshAsync();
                return service;
            });
            Assert.Equal(ProductEdition.Community, licence.CurrentEdition);
            // Every gated flag must be false, and any one of them being true fails the test.
            Assert.False(licence.IsWebAuthnAllowed || licence.IsLdapAllowed || licence.IsScimAllowed
                || licence.IsExternalIdpAllowed || licence.IsAuditExportAllowed || licence.IsBrandingAllowed
                || licence.IsEmailNotificationAllowed);
        }

        // Only the licence folder is deleted here; the host cleans up its own folder when it is
        // disposed.
        Directory.Delete(folder, recursive: true);
    }
}
