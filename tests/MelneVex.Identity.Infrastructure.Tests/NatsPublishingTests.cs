/*
 * SSO event publishing against the real NATS server named by MELNEVEX_TEST_NATS (skipped when it
 * is unset): the SSO_EVENTS stream is provisioned, a user deletion publishes USERS.deleted into it
 * and the publish log records the stream sequence. Without NATS the same job logs a failed publish.
 * With MELNEVEX_TEST_NATS_MONITOR (the server's HTTP monitoring URL) set as well, the monitoring
 * views and the client session sampler read that server.
 */
using MelneVex.Identity.Application.Users.Commands;
using MelneVex.Identity.Infrastructure.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelneVex.Identity.Infrastructure.Tests;

public class NatsPublishingTests
{
    [Fact]
    public async Task User_deletion_is_published_to_the_sso_events_stream_and_logged()
    {
        // With no NATS URL set the test returns early and counts as passed.
        var natsUrl = Environment.GetEnvironmentVariable("MELNEVEX_TEST_NATS");
        if (string.IsNullOrEmpty(natsUrl))
            return;

        await using var host = await IdentityTestHost.CreateAsync(new Dictionary<string, string?> { ["NATS:Url"] = natsUrl });
        // The provisioner is resolved from the root provider. Either outcome is accepted, since
        // the stream may already exist on a server that has run these tests before.
        var provisioned = await host.Services.GetRequiredService<SsoEventsStreamProvisioner>().ProvisionAsync();
        Assert.Contains(provisioned.Outcome, new[] { SsoStreamProvisionOutcome.Created, SsoStreamProvisionOutcome.AlreadyExists });

        var userId = await UserJobsTests.CreateUserAsync(host, "liam");
        await host.SendAsync(new DeleteUserCommand(userId));

        // Deleting the user publishes an event, and the publish log, filtered to user subjects,
        // must hold exactly one "USERS.deleted" entry.
        var log = await host.InScopeAsync(sp => sp.GetRequiredService<SsoEventPublishLogService>().ListAsync(SsoEventSubjectFilter.Users));
        var deleted = Assert.Single(log.Items, e => e.Subject == "USERS.deleted");
        Assert.True(deleted.Success, deleted.ErrorMessage);
        // A stream sequence above zero shows that JetStream acknowledged the message.
        Assert.True(deleted.Sequence > 0);
        // The logged payload must contain the deleted user's id.
        Assert.Contains(userId.ToString(), deleted.PayloadJson);

        var monitorUrl = Environment.GetEnvironmentVariable("MELNEVEX_TEST_NATS_MONITOR");
        if (string.IsNullOrEmpty(monitorUrl))
            return;

        // The monitoring service is built by hand so it gets a configuration with MonitorUrl. It
        // reuses the host's publisher, whose connection the sampler later finds.
        var monitoring = new NatsMonitoringService(
            new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["NATS:MonitorUrl"] = monitorUrl }).Build(),
            host.Services.GetRequiredService<JetStreamNatsEventPublisher>(),
            NullLogger<NatsMonitoringService>.Instance);
        var status = await monitoring.GetServerStatusAsync();
        Assert.True(status.Reachable && status.JetStreamEnabled, status.ErrorMessage);
        var stream = Assert.Single((await monitoring.GetStreamsAsync()).Streams, s => s.Name == "SSO_EVENTS");
        // SSO_EVENTS must be flagged as the platform stream and must already hold at least one
        // message.
        Assert.True(stream.IsPlatformStream && stream.Messages > 0);

        var sampler = new NatsClientSessionSampler(host.Services.GetRequiredService<IServiceScopeFactory>(), monitoring,
            NullLogger<NatsClientSessionSampler>.Instance);
        await sampler.SampleOnceAsync();
        // Two samples of the same live connection give one connect and two samples for the
        // publisher's session.
        await sampler.SampleOnceAsync();
        var session = Assert.Single(await host.InScopeAsync(sp => sp.GetRequiredService<NatsClientSessionService>().GetSessionsAsync()),
            s => s.ClientName == "MelneVex-SSO-Publisher");
        Assert.Equal((1, 2), (session.ConnectCount, session.SampleCount));
    }

    [Fact]
    public async Task Without_nats_a_publish_is_logged_as_failed()
    {
        // No NATS:Url is configured here, so the publish after deleting the user fails and the
        // failure is logged.
        await using var host = await IdentityTestHost.CreateAsync();
        var userId = await UserJobsTests.CreateUserAsync(host, "mona");
        await host.SendAsync(new DeleteUserCommand(userId));

        var stats = await host.InScopeAsync(sp => sp.GetRequiredService<SsoEventPublishLogService>().GetStatsAsync());
        Assert.True(stats.FailureCount >= 1);
        Assert.Equal("USERS.deleted", stats.LastFailure!.Subject);
        // At least one failure is recorded, the latest is "USERS.deleted", and publishing is
        // reported as unhealthy.
        Assert.False(stats.IsPublishingHealthy);
    }
}
