/*
 * An app-backup job created and run from the console: the app-backup page (bUnit, over the started
 * console's services and the Docker Engine stand-in) makes a job for an installed app with a local
 * folder target in its job dialog and runs it with Run now; the run is recorded as a manual run
 * that succeeded, with the snapshot folder the restore reads back. And a second run of a job to a
 * restic repository (Debian's restic) backs up into the repository that the first run made.
 */
using System.Net.Http.Json;
using Bunit;
using BradeTro.Web.Components.Pages.Admin.AppBackup;
using BradeTro.Web.Services.AppBackup;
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
        await DeployAsync(_factory, "wiki-1");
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
        Pick(host, 0, "(wiki-1)");
        host.Find(".mud-dialog input:not([readonly])").Change("Wiki nightly");
        Pick(host, 1, "nightly-folder");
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
        await DeployAsync(_factory, "wiki-2");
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

    /// <summary>Opens the dialog's select number <paramref name="index"/> and clicks the option
    /// whose text holds <paramref name="text"/>.</summary>
    private static void Pick<T>(IRenderedComponent<T> host, int index, string text) where T : Microsoft.AspNetCore.Components.IComponent
    {
        host.FindAll(".mud-dialog .mud-select .mud-input-control")[index].MouseDown();
        host.WaitForAssertion(() => host.FindAll(".mud-popover-open .mud-list-item").First(i => i.TextContent.Contains(text)).Click());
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

    /// <summary>Installs a one-service contract package, so that its .env is rendered beside the
    /// compose file (the backup reads it); its image is pulled first, since no registry is
    /// reached.</summary>
    internal static async Task DeployAsync(EngineConsoleFactory factory, string instanceId)
    {
        var package = Path.Combine(factory.Root, "packages", instanceId);
        Directory.CreateDirectory(package);
        await File.WriteAllTextAsync(Path.Combine(package, "compose.yaml"), "services:\n  web:\n    image: wiki/web:2.0\n");
        Assert.True(await factory.Docker.PullImageAsync("wiki/web:2.0"));
        using var admin = await factory.AdminAsync();
        var response = await admin.PostAsJsonAsync("/api/apps/store/deploy", new
        {
            InstanceId = instanceId,
            AppId = "wiki",
            Subdomain = instanceId,
            ComposeTemplate = "compose.yaml",
            ContractPath = Path.Combine(package, "compose.contract.json"),
            EnvValues = new Dictionary<string, string> { ["WIKI_TITLE"] = "Team wiki" },
        });
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
    }
}
