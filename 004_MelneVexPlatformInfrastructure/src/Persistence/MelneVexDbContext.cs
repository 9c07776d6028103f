/*
 * The platform's EF Core context: one set per platform table (audit log, API keys, credential
 * state, settings, deployment jobs, DNS records, external apps, health checks, incidents, the
 * outbox, installed-app containers, licence requests, managed certificates, portal layout, proxy
 * targets, metric samples and webhooks). It runs on SQLite or PostgreSQL, as the host configures
 * it; every DateTime is stored and read back as UTC so both providers agree.
 */
using MelneVex.Platform.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace MelneVex.Platform.Infrastructure.Persistence;

public class MelneVexDbContext : DbContext
{
    public MelneVexDbContext(DbContextOptions<MelneVexDbContext> options) : base(options)
    {
    }

    public DbSet<ApiKey> ApiKeys => Set<ApiKey>();
    public DbSet<AppCredentialState> AppCredentialStates => Set<AppCredentialState>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<AuditLogEntry> AuditLogEntries => Set<AuditLogEntry>();
    public DbSet<DeploymentJob> DeploymentJobs => Set<DeploymentJob>();
    public DbSet<DnsRecord> DnsRecords => Set<DnsRecord>();
    public DbSet<ExternalApp> ExternalApps => Set<ExternalApp>();
    public DbSet<HealthCheckRecord> HealthCheckRecords => Set<HealthCheckRecord>();
    public DbSet<Incident> Incidents => Set<Incident>();
    public DbSet<InstalledAppContainer> InstalledAppContainers => Set<InstalledAppContainer>();
    public DbSet<LicenseRequestTask> LicenseRequestTasks => Set<LicenseRequestTask>();
    public DbSet<ManagedCertificate> ManagedCertificates => Set<ManagedCertificate>();
    public DbSet<OutboxMessage> OutboxMessages => Set<OutboxMessage>();
    public DbSet<PortalAppPreference> PortalAppPreferences => Set<PortalAppPreference>();
    public DbSet<PortalBookmark> PortalBookmarks => Set<PortalBookmark>();
    public DbSet<PortalZone> PortalZones => Set<PortalZone>();
    public DbSet<ProxyTarget> ProxyTargets => Set<ProxyTarget>();
    public DbSet<TimeSeriesSample> TimeSeriesSamples => Set<TimeSeriesSample>();
    public DbSet<WebhookConfig> WebhookConfigs => Set<WebhookConfig>();

    /// <summary>
    /// SQLite hands DateTime back without a kind and PostgreSQL's timestamptz accepts only UTC, so
    /// every DateTime goes through one converter: stored as UTC, read back marked UTC.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
        configurationBuilder.Properties<DateTime?>().HaveConversion<UtcDateTimeConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<AppCredentialState>(e =>
        {
            // Column types and lengths as in the InitialCreate migration.
            e.HasKey(x => new { x.AppSlug, x.Service });
            e.Property(x => x.AppSlug).HasMaxLength(128);
            e.Property(x => x.Service).HasMaxLength(32);
            e.Property(x => x.LastVerificationSource).HasMaxLength(64);
            e.Property(x => x.LastFailureClassification).HasMaxLength(32);
            e.Property(x => x.PollingMode).HasMaxLength(16);
            e.Property(x => x.SseConnectionState).HasMaxLength(32);
        });

        modelBuilder.Entity<ApiKey>(e =>
        {
            e.HasIndex(x => x.KeyHash).IsUnique();
            e.HasIndex(x => x.CreatedByUserId);
        });

        modelBuilder.Entity<AppSetting>().HasIndex(x => x.Key).IsUnique();
        modelBuilder.Entity<AuditLogEntry>().HasIndex(x => x.Timestamp);
        modelBuilder.Entity<DeploymentJob>().HasIndex(x => new { x.CommandType, x.Status });
        modelBuilder.Entity<DnsRecord>().HasIndex(x => x.Hostname).IsUnique();
        modelBuilder.Entity<ExternalApp>().HasIndex(x => x.Slug).IsUnique();
        modelBuilder.Entity<HealthCheckRecord>().HasIndex(x => x.CheckedAt);
        modelBuilder.Entity<Incident>().HasIndex(x => x.InstanceId);
        modelBuilder.Entity<InstalledAppContainer>(e =>
        {
            e.HasIndex(x => x.ContainerId).IsUnique();
            e.HasIndex(x => x.InstanceId);
        });
        modelBuilder.Entity<LicenseRequestTask>().HasIndex(x => x.RequestId).IsUnique();
        modelBuilder.Entity<ManagedCertificate>().HasIndex(x => x.Domain).IsUnique();
        modelBuilder.Entity<OutboxMessage>().HasIndex(x => new { x.DeliveredAtUtc, x.CreatedAtUtc });
        modelBuilder.Entity<PortalAppPreference>().HasIndex(x => new { x.UserId, x.AppId }).IsUnique();
        modelBuilder.Entity<PortalZone>().HasIndex(x => x.UserId);
        modelBuilder.Entity<ProxyTarget>().HasIndex(x => x.Subdomain).IsUnique();
        modelBuilder.Entity<TimeSeriesSample>().HasIndex(x => new { x.Metric, x.Timestamp });
    }

    internal sealed class UtcDateTimeConverter : ValueConverter<DateTime, DateTime>
    {
        public UtcDateTimeConverter()
            : base(
                v => v.Kind == DateTimeKind.Local ? v.ToUniversalTime() : DateTime.SpecifyKind(v, DateTimeKind.Utc),
                v => DateTime.SpecifyKind(v, DateTimeKind.Utc))
        {
        }
    }
}
