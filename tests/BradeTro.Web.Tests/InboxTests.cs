/*
 * The portal inbox in the console's database: an app event addressed to two users reaches both
 * of their inboxes.
 */
using BradeTro.Web.Services.Inbox;
using Microsoft.Extensions.DependencyInjection;

namespace BradeTro.Web.Tests;

/// <summary>
/// Checks that one app event naming two user ids is ingested into the console's inbox as one entry
/// per user. The test ingests the event once, then reads each user's inbox through the same service
/// from the class fixture's host.
/// </summary>
public sealed class InboxTests : IClassFixture<ConsoleFactory>
{
    private readonly ConsoleFactory _factory;

    public InboxTests(ConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task An_event_for_two_users_reaches_both_inboxes()
    {
        var inbox = _factory.Services.GetRequiredService<IInboxService>();
        var evt = new AppEventPayload
        {
            EventId = Guid.NewGuid().ToString(),
            AppId = "crm",
            InstanceId = "crm-main",
            EventType = "report.ready",
            Title = "Weekly report ready",
            OccurredAt = DateTime.UtcNow,
            Recipients = new AppEventRecipients { UserIds = ["user-a", "user-b"] },
        };

        // The count returned by IngestAsync must equal the two ids in UserIds.
        Assert.Equal(2, await inbox.IngestAsync(evt));
        // Assert.Single means each inbox must hold exactly this one item, so any other item
        // already listed for these ids fails the test.
        foreach (var user in new[] { "user-a", "user-b" })
            Assert.Equal("Weekly report ready", Assert.Single(await inbox.ListAsync(user)).Title);
    }
}
