/*
 * Handlers that need no repository of their own: the audit export renders the list query's page
 * (reached through the mediator as Program joins it) as escaped CSV or, for any other format, JSON;
 * the domain event dispatcher wraps each event in the notification of its own type.
 */
using System.Text;
using System.Text.Json;
using MediatR;
using MelneVex.Identity.Application.Audit.Commands;
using MelneVex.Identity.Application.Common.DomainEvents;
using MelneVex.Identity.Domain.Audit;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Events;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Identity.Application.Tests;

/// <summary>
/// These tests build a real mediator from AddApplication with logging and swap only the audit
/// repository for an in-memory one. Export commands therefore run through the registered behaviours
/// and handler and read the logs given to Sender. The dispatcher test bypasses the container
/// entirely and hands the dispatcher a publisher that only records what it receives.
/// </summary>
public class HandlerTests
{
    /// <summary>
    /// Filters by category alone and ignores searchTerm. Skip and take page the filtered logs in
    /// the order they were given, CountAsync applies the same filter, and AddAsync stores nothing.
    /// </summary>
    private sealed class InMemoryAuditLogs(params AuditLog[] logs) : IAuditLogRepository
    {
        public Task<List<AuditLog>> ListAsync(string? category, string? searchTerm, int skip, int take, CancellationToken ct) =>
            Task.FromResult(logs.Where(l => category is null || l.Category == category).Skip(skip).Take(take).ToList());
        public Task<int> CountAsync(string? category, string? searchTerm, CancellationToken ct) =>
            Task.FromResult(logs.Count(l => category is null || l.Category == category));
        public Task AddAsync(AuditLog auditLog, CancellationToken ct) => Task.CompletedTask;
    }

    private static ISender Sender(params AuditLog[] logs)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddApplication();
        // It is added after AddApplication, so this registration is the one resolved for a single
        // IAuditLogRepository, and every scope sees the same logs.
        services.AddSingleton<IAuditLogRepository>(new InMemoryAuditLogs(logs));
        return services.BuildServiceProvider().GetRequiredService<ISender>();
    }

    [Fact]
    public async Task ExportAuditLogs_Csv_QuotesEveryField_AndDoublesInnerQuotes_ForTheCategoryOnly()
    {
        var sender = Sender(
            AuditLog.Create("login", "auth", "1", "ann@example.com", "User", "1", "said \"hi\", then left", "127.0.0.1", null),
            AuditLog.Create("delete", "admin", null, null, null, null, null, null, null));

        // Only the "auth" log may appear, so the "admin" log must be dropped by the category
        // filter.
        var csv = Encoding.UTF8.GetString(await sender.Send(new ExportAuditLogsCommand("auth", Format: "CSV")));
        // TrimEnd removes the trailing newline, so the split yields the header plus one row
        // instead of an extra empty entry.
        var lines = csv.TrimEnd().Split(Environment.NewLine);

        Assert.Equal(2, lines.Length);
        Assert.Equal("Timestamp,Category,Action,ActorEmail,TargetType,TargetId,IpAddress,Details", lines[0]);
        // EndsWith skips the leading timestamp, whose text depends on when the log was created.
        // Every field is quoted and inner quotes are doubled, so said "hi", then left becomes
        // "said ""hi"", then left".
        Assert.EndsWith("\"auth\",\"login\",\"ann@example.com\",\"User\",\"1\",\"127.0.0.1\",\"said \"\"hi\"\", then left\"", lines[1]);
    }

    [Fact]
    public async Task ExportAuditLogs_AnyOtherFormat_IsCamelCaseJson()
    {
        var sender = Sender(AuditLog.Create("login", "auth", null, null, null, null, null, null, null));

        // "xml" is not CSV, so the handler returns JSON bytes: an array whose first element names
        // its action property in camelCase.
        using var json = JsonDocument.Parse(await sender.Send(new ExportAuditLogsCommand(Format: "xml")));

        Assert.Equal("login", json.RootElement[0].GetProperty("action").GetString());
    }

    /// <summary>
    /// Both Publish overloads add to the same list, so the test sees the notification whichever
    /// overload the dispatcher calls.
    /// </summary>
    private sealed class RecordingPublisher : IPublisher
    {
        public List<object> Published { get; } = new();
        public Task Publish(object notification, CancellationToken ct = default) { Published.Add(notification); return Task.CompletedTask; }
        public Task Publish<TNotification>(TNotification notification, CancellationToken ct = default) where TNotification : INotification
        { Published.Add(notification!); return Task.CompletedTask; }
    }

    [Fact]
    public async Task DomainEventDispatcher_WrapsEachEvent_InTheNotificationOfItsRuntimeType()
    {
        var publisher = new RecordingPublisher();
        // The event is declared as the base DomainEvent, so the wrapper type has to come from the
        // runtime type. It must be DomainEventNotification<OpenIddictClientDeletedDomainEvent>,
        // not DomainEventNotification<DomainEvent>.
        DomainEvent deleted = new OpenIddictClientDeletedDomainEvent("portal");

        // The same event is passed twice and must yield two notifications, so duplicates are not
        // collapsed.
        await new MediatRDomainEventDispatcher(publisher).DispatchAllAsync(new[] { deleted, deleted });

        Assert.Equal(2, publisher.Published.Count);
        var n = Assert.IsType<DomainEventNotification<OpenIddictClientDeletedDomainEvent>>(publisher.Published[0]);
        Assert.Equal("portal", n.DomainEvent.ClientId);
    }
}
