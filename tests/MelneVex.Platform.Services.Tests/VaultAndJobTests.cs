/*
 * The secrets vault (store, read, rotate, persistence, refusals) and the install job queue (queue,
 * claim, output, terminal state) through the services as the program registers them.
 */
using MelneVex.Platform.Services.Services;

namespace MelneVex.Platform.Services.Tests;

/// <summary>
/// Every test gets a fresh host, except where a folder is reused to show that vault and job state
/// outlive one provider.
/// </summary>
public class VaultAndJobTests
{
    [Fact]
    public async Task Vault_stores_reads_and_rotates_a_secret_and_keeps_it_across_restarts()
    {
        var folder = Path.Combine(Path.GetTempPath(), "mvx-services-tests", Guid.NewGuid().ToString("N"));
        using (var host = ServicesTestHost.Create(folder: folder))
        {
            var vault = host.Get<ISecretsVaultService>();
            var stored = await vault.StoreSecretAsync(new SecretStoreRequest
            {
                AppId = "wiki", Key = "db-password", Value = "s3cret", Type = "database"
            }, "tester");
            // The version is a string, and the first store of a key starts it at "1".
            Assert.Equal("1", stored.Version);
            Assert.NotEqual("s3cret", stored.EncryptedValue);

            var read = await vault.GetSecretAsync("wiki", "db-password", "tester");
            // Decrypt is static and takes no host key, which is also what lets the reopened host's
            // value be read after the restart.
            Assert.Equal("s3cret", EncryptionHelper.Decrypt(read!.EncryptedValue));

            var rotated = await vault.RotateSecretAsync("wiki", "db-password", "n3w", "tester");
            // Rotating an existing key raises its version by one.
            Assert.Equal("2", rotated.Version);

            // Listing never hands out values.
            var listed = Assert.Single(await vault.ListSecretsAsync("wiki"));
            Assert.Equal("", listed.EncryptedValue);
        }

        // The same folder is reopened, so the vault file written above is read back with the
        // rotated value and its version.
        using var restarted = ServicesTestHost.Create(folder: folder);
        var again = await restarted.Get<ISecretsVaultService>().GetSecretAsync("wiki", "db-password", "tester");
        Assert.Equal("n3w", EncryptionHelper.Decrypt(again!.EncryptedValue));
        Assert.Equal("2", again.Version);
    }

    [Fact]
    public async Task Vault_refuses_empty_values_unknown_types_and_rotating_a_missing_key()
    {
        using var host = ServicesTestHost.Create();
        var vault = host.Get<ISecretsVaultService>();

        await Assert.ThrowsAsync<ArgumentException>(() => vault.StoreSecretAsync(
            new SecretStoreRequest { AppId = "wiki", Key = "k", Value = " " }, "tester"));
        // "password" is not an accepted type, while "database" and "generic" are accepted
        // elsewhere in these tests.
        await Assert.ThrowsAsync<ArgumentException>(() => vault.StoreSecretAsync(
            new SecretStoreRequest { AppId = "wiki", Key = "k", Value = "v", Type = "password" }, "tester"));
        // A missing key behaves differently per call: rotating it throws KeyNotFoundException,
        // while reading it returns null.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => vault.RotateSecretAsync("wiki", "nope", "v", "tester"));
        Assert.Null(await vault.GetSecretAsync("wiki", "nope", "tester"));
    }

    [Fact]
    public async Task Vault_does_not_write_over_a_vault_file_it_could_not_read()
    {
        var folder = Path.Combine(Path.GetTempPath(), "mvx-services-tests", Guid.NewGuid().ToString("N"));
        var vaultFile = Path.Combine(folder, "vault", "vault.enc");
        Directory.CreateDirectory(Path.GetDirectoryName(vaultFile)!);
        // The vault file sits at vault/vault.enc under the data folder. Here it holds text that
        // cannot be read as a vault.
        File.WriteAllText(vaultFile, "not-a-vault");
        using var host = ServicesTestHost.Create(folder: folder);

        await Assert.ThrowsAnyAsync<Exception>(() => host.Get<ISecretsVaultService>().StoreSecretAsync(
            new SecretStoreRequest { AppId = "wiki", Key = "k", Value = "v", Type = "generic" }, "tester"));
        // The failed store leaves the unreadable file byte for byte as it was.
        Assert.Equal("not-a-vault", File.ReadAllText(vaultFile));
    }

    [Fact]
    public async Task InstallJobs_move_from_queued_to_running_to_completed_with_their_output()
    {
        using var host = ServicesTestHost.Create();
        var jobs = host.Get<InstallJobService>();

        // An empty queue yields null instead of throwing.
        Assert.Null(await jobs.ClaimNextAsync());
        var id = await jobs.EnqueueAsync("wiki", "1.2.0", "ghcr.io/acme/wiki:1.2.0", "wiki", "home.test",
            "wiki", reinstall: false, new Dictionary<string, string>());
        Assert.Equal("Pending", jobs.Get(id)!.Status);

        var claimed = await jobs.ClaimNextAsync();
        Assert.Equal(id, claimed!.Id);
        Assert.Equal("Running", jobs.Get(id)!.Status);
        // A job already Running is not handed out again, so a second claim finds nothing.
        Assert.Null(await jobs.ClaimNextAsync());

        await jobs.AppendOutputAsync(id, "pulling image");
        await jobs.AppendOutputAsync(id, "started");
        await jobs.SetTerminalAsync(id, "Completed");

        var stored = await jobs.GetFromDbAsync(id);
        Assert.Equal("Completed", stored!.Status);
        // Output lines are joined with "\n" and no trailing newline, and the stored count matches
        // the two appends.
        Assert.Equal("pulling image\nstarted", stored.OutputText);
        Assert.Equal(2, stored.OutputLineCount);
        Assert.NotNull(stored.FinishedAt);
    }
}
