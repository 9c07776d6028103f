/*
 * The identity database context: one set per stored aggregate of the identity domain, the mapping
 * classes of Persistence/Configurations, and OpenIddict's application, authorization, scope and
 * token sets (UseOpenIddict) under snake_case table and column names. It runs on SQLite and on
 * PostgreSQL; on SQLite, DateTimeOffset values are stored as sortable UTC text so that queries can
 * compare and order by them. After a successful save, the domain events that the tracked
 * aggregates raised are cleared and handed to the IDomainEventDispatcher, when one is given.
 */
using System.Globalization;
using System.Text;
using MelneVex.Identity.Domain.AccessGroups;
using MelneVex.Identity.Domain.ApiResources;
using MelneVex.Identity.Domain.Audit;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Departments;
using MelneVex.Identity.Domain.IdentityProviders;
using MelneVex.Identity.Domain.Ldap;
using MelneVex.Identity.Domain.Nats;
using MelneVex.Identity.Domain.Permissions;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Sessions;
using MelneVex.Identity.Domain.SsoEvents;
using MelneVex.Identity.Domain.Tenants;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Domain.WebAuthn;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace MelneVex.Identity.Infrastructure.Persistence;

public class IdentityDbContext : DbContext
{
    private readonly IDomainEventDispatcher? _domainEventDispatcher;

    public IdentityDbContext(DbContextOptions<IdentityDbContext> options) : base(options)
    {
    }

    public IdentityDbContext(DbContextOptions<IdentityDbContext> options, IDomainEventDispatcher domainEventDispatcher)
        : base(options)
    {
        _domainEventDispatcher = domainEventDispatcher;
    }

    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<AccessGroup> AccessGroups => Set<AccessGroup>();
    public DbSet<Department> Departments => Set<Department>();
    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<Domain.Settings.Settings> Settings => Set<Domain.Settings.Settings>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<ApiResource> ApiResources => Set<ApiResource>();
    public DbSet<ExternalIdp> ExternalIdps => Set<ExternalIdp>();
    public DbSet<LdapGroupMapping> LdapGroupMappings => Set<LdapGroupMapping>();
    public DbSet<UserSession> UserSessions => Set<UserSession>();
    public DbSet<WebAuthnCredential> WebAuthnCredentials => Set<WebAuthnCredential>();
    public DbSet<SsoEventPublishLog> SsoEventPublishLogs => Set<SsoEventPublishLog>();
    public DbSet<NatsClientSession> NatsClientSessions => Set<NatsClientSession>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.ApplyConfigurationsFromAssembly(typeof(IdentityDbContext).Assembly);

        // The data export writes a password_salt column for each user; the domain keeps no salt
        // beside the bcrypt hash, so the column is kept as an optional shadow value.
        modelBuilder.Entity<User>().Property<string?>("PasswordSalt").HasColumnName("password_salt").HasMaxLength(512);
        // Rows that the export's INSERT writes without these JSON lists start with empty ones.
        modelBuilder.Entity<User>().Property<List<AccessGroupId>>("_accessGroupIds").HasDefaultValueSql("'[]'");
        modelBuilder.Entity<User>().Property<List<string>>("_recoveryCodes").HasDefaultValueSql("'[]'");

        modelBuilder.UseOpenIddict();
        foreach (var entityType in modelBuilder.Model.GetEntityTypes()
                     .Where(t => t.ClrType.Namespace == "OpenIddict.EntityFrameworkCore.Models"))
        {
            // OpenIddictEntityFrameworkCoreApplication -> openiddict_applications
            var kind = entityType.ClrType.Name.Replace("OpenIddictEntityFrameworkCore", string.Empty);
            entityType.SetTableName("openiddict_" + ToSnakeCase(kind) + "s");
            foreach (var property in entityType.GetProperties())
            {
                property.SetColumnName(ToSnakeCase(property.Name));
            }

            // The data export reads an application's client type from a column named "type".
            if (kind == "Application")
                entityType.FindProperty("ClientType")?.SetColumnName("type");

            // The export's INSERTs of applications and scopes carry no id, so the database makes one.
            if (kind is "Application" or "Scope")
                entityType.FindProperty("Id")?.SetDefaultValueSql(
                    Database.ProviderName == "Microsoft.EntityFrameworkCore.Sqlite" ? "(lower(hex(randomblob(16))))" : "gen_random_uuid()::text");
        }

        if (Database.ProviderName == "Microsoft.EntityFrameworkCore.Sqlite")
        {
            // SQLite cannot compare or order DateTimeOffset values; UTC text in a fixed format sorts
            // in time order.
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetProperties()))
            {
                if (property.ClrType == typeof(DateTimeOffset) || property.ClrType == typeof(DateTimeOffset?))
                    property.SetValueConverter(SqliteDateTimeOffsetConverter);
            }
        }
    }

    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        var aggregates = ChangeTracker.Entries()
            .Select(e => e.Entity)
            .Where(e => GetDomainEvents(e)?.Count > 0)
            .Distinct()
            .ToList();
        var domainEvents = aggregates.SelectMany(a => GetDomainEvents(a)!).ToList();

        var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);

        foreach (var aggregate in aggregates)
            aggregate.GetType().GetMethod(nameof(AggregateRoot<Guid>.ClearDomainEvents))?.Invoke(aggregate, null);

        if (_domainEventDispatcher is not null && domainEvents.Count > 0)
            await _domainEventDispatcher.DispatchAllAsync(domainEvents, cancellationToken);

        return result;
    }

    private static IReadOnlyList<DomainEvent>? GetDomainEvents(object entity) =>
        entity.GetType().GetProperty(nameof(AggregateRoot<Guid>.DomainEvents))?.GetValue(entity) as IReadOnlyList<DomainEvent>;

    private const string SqliteDateTimeOffsetFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

    private static readonly ValueConverter<DateTimeOffset, string> SqliteDateTimeOffsetConverter = new(
        v => v.UtcDateTime.ToString(SqliteDateTimeOffsetFormat, CultureInfo.InvariantCulture) + "+00:00",
        v => DateTimeOffset.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal));

    private static string ToSnakeCase(string name)
    {
        var sb = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsUpper(c))
            {
                if (i > 0 && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
                    sb.Append('_');
                sb.Append(char.ToLowerInvariant(c));
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
}
