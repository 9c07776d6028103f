/*
 * The app-event grants page against the NATS server named by MELNEVEX_TEST_NATS (the test returns
 * early when it is unset) and the Docker Engine stand-in: with two apps installed, a grant created
 * on /admin/app-events/grants (bUnit, over the started console's services) makes the relay put the
 * source app's next event on the target instance's delivery subject of the relay stream, and once
 * the grant is revoked on the page the next event no longer goes there.
 */
using System.Text.Json;
using Bunit;
using BradeTro.Web.Components.Pages.Admin.AppEvents;
using BradeTro.Web.Services.AppEvents;
using BradeTro.Web.Services.Inbox;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using NATS.Client.JetStream.Models;
using NATS.Net;

namespace BradeTro.Web.Tests;

public sealed class AppEventGrantsTests : IClassFixture<NatsConsoleFactory>
{
    private readonly NatsConsoleFactory _factory;

    public AppEventGrantsTests(NatsConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task A_grant_made_on_the_page_relays_the_source_apps_events_to_the_target_until_it_is_revoked()
    {
        if (NatsConsoleFactory.Url is null) return;
        var run = Guid.NewGuid().ToString("N")[..8];
        var (source, target) = ("crm" + run, "hub" + run + "-1");
        await _factory.DeployAsync(source + "-1", source);
        await _factory.DeployAsync(target, "hub" + run);

        using var services = _factory.Services.CreateScope();
        await using var context = ConsoleFactory.PageContext(services.ServiceProvider);
        context.AddAuthorization().SetAuthorized("admin");
        var page = context.Render(builder =>
        {
            builder.OpenComponent<MudPopoverProvider>(0);
            builder.CloseComponent();
            builder.OpenComponent<Grants>(1);
            builder.CloseComponent();
        });
        ConsoleFactory.Pick(page, ".mud-paper", 0, source);
        ConsoleFactory.Pick(page, ".mud-paper", 1, "*");
        ConsoleFactory.Pick(page, ".mud-paper", 2, $"({target})");
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Create grant").Click();
        page.WaitForAssertion(() => Assert.Contains(target, page.Find("table").TextContent));

        var subject = AppEventRelayService.DeliverySubject(target, source, "order.created");
        Assert.Equal(1, await PublishAndCountAsync(source, subject));

        page.FindAll("button").Single(b => b.TextContent.Trim() == "Revoke").Click();
        page.WaitForAssertion(() => Assert.Empty(page.FindAll("table")));
        Assert.Equal(1, await PublishAndCountAsync(source, subject));
    }

    /// <summary>Hands an order.created event of the source app's instance to the app-events
    /// handler, then counts the relay stream's messages on the delivery subject.</summary>
    private async Task<long> PublishAndCountAsync(string source, string subject)
    {
        var evt = new AppEventPayload
        {
            EventId = Guid.NewGuid().ToString(),
            AppId = source,
            InstanceId = source + "-1",
            EventType = "order.created",
            Title = "Order created",
            Body = "Order 42",
            Recipients = new AppEventRecipients { UserIds = ["user-a"] },
        };
        var handler = _factory.Services.GetRequiredService<AppEventsMessageHandler>();
        Assert.Equal(AppEventMessageAction.Ack,
            await handler.ProcessAsync(AppEventSubjects.For(source, evt.EventType), JsonSerializer.Serialize(evt), 1));

        await using var nats = new NatsClient(NatsConsoleFactory.Url!);
        var stream = await nats.CreateJetStreamContext().GetStreamAsync(AppEventRelayPublisher.StreamName,
            new StreamInfoRequest { SubjectsFilter = subject });
        return stream.Info.State.Subjects is { } counts && counts.TryGetValue(subject, out var count) ? count : 0;
    }
}
