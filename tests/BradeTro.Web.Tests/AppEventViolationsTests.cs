/*
 * The app-event violations page against the real NATS server named by MELNEVEX_TEST_NATS (skipped
 * when it is unset): an event that an app publishes without its body is dead-lettered by the
 * console's own subscriber, and Replay on the page (bUnit, over the started console's services)
 * delivers it to the recipient's inbox and shows its row as Replayed.
 */
using System.Text.Json;
using Bunit;
using BradeTro.Web.Components.Pages.Admin.AppEvents;
using BradeTro.Web.Services.AppEvents;
using BradeTro.Web.Services.Inbox;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using NATS.Client.JetStream;
using NATS.Net;

namespace BradeTro.Web.Tests;

/// <summary>The console with the Docker Engine stand-in and NATS:Url set to the server of
/// MELNEVEX_TEST_NATS.</summary>
public sealed class NatsConsoleFactory : EngineConsoleFactory
{
    public static string? Url => Environment.GetEnvironmentVariable("MELNEVEX_TEST_NATS");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("NATS:Url", Url);
    }
}

public sealed class AppEventViolationsTests : IClassFixture<NatsConsoleFactory>
{
    private readonly NatsConsoleFactory _factory;

    public AppEventViolationsTests(NatsConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task A_dead_lettered_event_replayed_from_the_page_reaches_the_inbox_and_its_row_becomes_Replayed()
    {
        if (NatsConsoleFactory.Url is null) return;
        var appId = "viol" + Guid.NewGuid().ToString("N")[..10];
        var user = "user-" + appId;
        var violations = _factory.Services.GetRequiredService<IAppEventViolationRepository>();

        // The subscriber's durable consumer holds what is published from its creation on.
        await using var nats = new NatsClient(NatsConsoleFactory.Url);
        var js = nats.CreateJetStreamContext();
        for (var tries = 0; ; tries++)
        {
            try { await js.GetConsumerAsync(AppEventSubjects.StreamName, AppEventsNatsSubscriber.DurableName); break; }
            catch (NatsJSApiException) when (tries < 60) { await Task.Delay(500); }
        }
        var payload = JsonSerializer.Serialize(new
        {
            eventId = Guid.NewGuid().ToString(), appId, instanceId = appId + "-main", eventType = "report.ready",
            title = "Report ready", occurredAt = DateTime.UtcNow, recipients = new { userIds = new[] { user } },
        });
        (await js.PublishAsync(AppEventSubjects.For(appId, "report.ready"), payload)).EnsureSuccess();
        for (var tries = 0; (await violations.ListAsync(appId: appId)).Count == 0; tries++)
        {
            Assert.True(tries < 60, "the event was not dead-lettered");
            await Task.Delay(500);
        }

        await using var scope = _factory.Services.CreateAsyncScope();
        await using var context = ConsoleFactory.PageContext(scope.ServiceProvider);
        var page = context.Render(builder =>
        {
            builder.OpenComponent<MudPopoverProvider>(0);
            builder.CloseComponent();
            builder.OpenComponent<Violations>(1);
            builder.CloseComponent();
        });
        var subject = AppEventSubjects.For(appId, "report.ready");
        var row = () => page.FindAll("tr").Single(r => r.TextContent.Contains(subject));
        page.WaitForAssertion(() => Assert.Contains("Open", row().TextContent));
        row().QuerySelectorAll("button").Single(b => b.TextContent.Contains("Replay")).Click();

        page.WaitForAssertion(() => Assert.Contains("Replayed", row().TextContent));
        var message = Assert.Single(await _factory.Services.GetRequiredService<IInboxService>().ListAsync(user));
        Assert.Equal("Report ready", message.Title);
    }
}
