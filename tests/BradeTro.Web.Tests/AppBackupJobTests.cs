/*
 * An app-backup job created and run from the console: the app-backup page (bUnit, over the started
 * console's services and the Docker Engine stand-in) makes a job for an installed app with a local
 * folder target in its job dialog and runs it with Run now; the run is recorded as a manual run
 * that succeeded, with the snapshot folder the restore reads back. And a second run of a job to a
 * restic repository (Debian's restic) backs up into the repository that the first run made. A run
 * cancelled while it collects still runs the app's post-backup (thaw) hook.
 */
using Bunit;
using BradeTro.Web.Components.Pages.Admin.AppBackup;
using BradeTro.Web.Services.AppBackup;
using BradeTro.Web.Services.OpsAlerts;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace BradeTro.Web.Tests;

public sealed class AppBackupJobTests : IClassFixture<EngineConsoleFactory>
{
    private readonly EngineConsoleFactory _factory;

    public AppBackupJobTests(EngineConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task A_job_created_and_run_from_the_page_records_a_successful_run_with_its_snapshot()
    {
        await _factory.DeployAsync("wiki-1");
        var targets = _factory.Services.GetRequiredService<IAppBackupTargetStore>();
        await targets.CreateAsync(new AppBackupTarget { Name = "nightly-folder", Type = "local", Path = Path.Combine(_factory.Root, "app-backups") });

        using var services = _factory.Services.CreateScope();
        await using var context = ConsoleFactory.PageContext(services.ServiceProvider);
        var host = context.Render(builder =>
        {
            builder.OpenComponent<MudPopoverProvider>(0);
            builder.CloseComponent();
            builder.OpenComponent<MudDialogProvider>(1);
            builder.CloseComponent();
            builder.OpenComponent<Targets>(2);
            builder.CloseComponent();
        });
        host.FindAll("button").Single(b => b.TextContent.Trim() == "New job").Click();
        host.WaitForAssertion(() => Assert.NotEmpty(host.FindAll(".mud-dialog")));
        ConsoleFactory.Pick(host, ".mud-dialog", 0, "(wiki-1)");
        host.Find(".mud-dialog input:not([readonly])").Change("Wiki nightly");
        ConsoleFactory.Pick(host, ".mud-dialog", 1, "nightly-folder");
        // Save is enabled once the form has validated the picked values.
        host.WaitForAssertion(() => Assert.False(host.FindAll(".mud-dialog button").Single(b => b.TextContent.Trim() == "Save").HasAttribute("disabled")));
        host.FindAll(".mud-dialog button").Single(b => b.TextContent.Trim() == "Save").Click();
        host.WaitForAssertion(() => host.FindAll("tr").First(r => r.TextContent.Contains("Wiki nightly")).QuerySelector("button[title='Run now']")!.Click());

        var job = (await _factory.Services.GetRequiredService<IAppBackupJobStore>().ListAsync()).Single(j => j.DisplayName == "Wiki nightly");
        var runs = _factory.Services.GetRequiredService<IAppBackupRunStore>();
        var run = await WaitForAsync(async () => (await runs.ListForJobAsync(job.Id)).SingleOrDefault(r => r.Status != "running"));
        Assert.Equal(("success", "manual", null), (run.Status, run.Trigger, run.Error));
        Assert.True(File.Exists(Path.Combine(run.SnapshotDir!, "manifest.json")), run.SnapshotDir);
    }

    [Fact]
    public async Task A_second_run_to_a_restic_target_backs_up_into_the_repository_the_first_made()
    {
        await _factory.DeployAsync("wiki-2");
        var target = new AppBackupTarget { Name = "restic-repo", Type = "restic", Path = Path.Combine(_factory.Root, "restic-repo") };
        PlatformSecrets.PersistSecretToCanonicalFile(_factory.Services.GetRequiredService<IConfiguration>(),
            AppBackupTargetSecrets.PasswordFileNameFor(target.Id), "repo-secret", null);
        await _factory.Services.GetRequiredService<IAppBackupTargetStore>().CreateAsync(target);
        var job = await _factory.Services.GetRequiredService<IAppBackupJobStore>().CreateAsync(
            new AppBackupJob { InstanceId = "wiki-2", DisplayName = "Wiki to restic", TargetIds = [target.Id] });
        var runner = _factory.Services.GetRequiredService<AppBackupRunner>();

        await runner.RunJobAsync(job, "manual", CancellationToken.None);
        // restic refuses to init the repository again; the restic client must take that refusal as initialized.
        var second = await runner.RunJobAsync(job, "manual", CancellationToken.None);

        Assert.Equal("success", (await _factory.Services.GetRequiredService<IAppBackupRunStore>().GetAsync(second.Id))!.Status);
    }

    [Fact]
    public async Task A_run_cancelled_while_it_collects_still_thaws_the_app()
    {
        await _factory.DeployAsync("wiki-3");
        var composeDir = await _factory.Services.GetRequiredService<IInstancePathResolver>().GetComposeDirAsync("wiki-3");
        await File.AppendAllTextAsync(Path.Combine(composeDir, ".env"), "\nMELNEVEX_BACKUP_POST_COMMAND=echo thawed\n");
        var target = new AppBackupTarget { Name = "thaw-folder", Type = "local", Path = Path.Combine(_factory.Root, "thaw-backups") };
        await _factory.Services.GetRequiredService<IAppBackupTargetStore>().CreateAsync(target);
        var job = await _factory.Services.GetRequiredService<IAppBackupJobStore>().CreateAsync(
            new AppBackupJob { InstanceId = "wiki-3", DisplayName = "Wiki thaw", TargetIds = [target.Id] });

        // The token is cancelled (a shutdown), so collecting stops; the thaw hook must still run.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            _factory.Services.GetRequiredService<AppBackupRunner>().RunJobAsync(job, "manual", new CancellationToken(canceled: true)));
        Assert.DoesNotContain(_factory.Services.GetRequiredService<OpsAlertService>().GetAll(), a => a.Title == "Backup thaw failed");
    }

    private static async Task<T> WaitForAsync<T>(Func<Task<T?>> probe)
    {
        for (var i = 0; i < 100; i++)
        {
            if (await probe() is { } value) return value;
            await Task.Delay(100);
        }
        throw new TimeoutException();
    }
}
