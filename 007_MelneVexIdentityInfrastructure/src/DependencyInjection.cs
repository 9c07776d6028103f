/*
 * Registers the identity infrastructure: the IdentityDbContext on PostgreSQL (a Host=... or
 * postgres:// connection string) or on SQLite (anything else), with the migrations read from the
 * provider's own migrations assembly; the repositories and the unit of work; password hashing,
 * tokens, TOTP, WebAuthn, e-mail and LDAP; the NATS event publisher, monitoring and SSO event
 * workers; data export and import; OpenIddict client management and reference reconciliation;
 * and licensing with its expiry checker.
 */
using MelneVex.Identity.Application.AccessGroups;
using MelneVex.Identity.Application.ApiResources;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Audit;
using MelneVex.Identity.Domain.Departments;
using MelneVex.Identity.Domain.IdentityProviders;
using MelneVex.Identity.Domain.Ldap;
using MelneVex.Identity.Domain.Permissions;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Sessions;
using MelneVex.Identity.Domain.Settings;
using MelneVex.Identity.Domain.Tenants;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Domain.WebAuthn;
using MelneVex.Identity.Infrastructure.Licensing;
using MelneVex.Identity.Infrastructure.Persistence;
using MelneVex.Identity.Infrastructure.Persistence.Repositories;
using MelneVex.Identity.Infrastructure.Security;
using MelneVex.Identity.Infrastructure.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Npgsql;

namespace MelneVex.Identity.Infrastructure;

/// <summary>
/// Extension methods for dependency injection registration.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Adds the identity infrastructure services to the service collection.
    /// </summary>
    public static IServiceCollection AddInfrastructure(
        this IServiceCollection services,
        string connectionString,
        IConfiguration configuration)
    {
        // One data source (and so one connection pool) for every identity context.
        NpgsqlDataSource? dataSource = null;
        if (IsPostgres(connectionString))
        {
            var dataSourceBuilder = new NpgsqlDataSourceBuilder(connectionString);
            dataSourceBuilder.EnableDynamicJson();
            dataSource = dataSourceBuilder.Build();
        }

        services.AddDbContext<IdentityDbContext>(options =>
        {
            if (dataSource is not null)
            {
                options.UseNpgsql(dataSource, npgsqlOptions => npgsqlOptions.MigrationsAssembly("MelneVex.Migrations.Postgres"));
                return;
            }

            var sqliteBuilder = new SqliteConnectionStringBuilder(connectionString);
            if (!string.IsNullOrEmpty(sqliteBuilder.DataSource) && sqliteBuilder.DataSource != ":memory:")
            {
                var dbDir = Path.GetDirectoryName(sqliteBuilder.DataSource);
                if (!string.IsNullOrEmpty(dbDir))
                    Directory.CreateDirectory(dbDir);
            }
            sqliteBuilder.DefaultTimeout = 30;
            options.UseSqlite(sqliteBuilder.ToString(), sqliteOptions => sqliteOptions.MigrationsAssembly("MelneVex.Migrations.Sqlite"));
        });

        // Repositories and unit of work (one context per scope).
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IRoleRepository, RoleRepository>();
        services.AddScoped<IPermissionRepository, PermissionRepository>();
        services.AddScoped<IAccessGroupRepository, AccessGroupRepository>();
        services.AddScoped<IDepartmentRepository, DepartmentRepository>();
        services.AddScoped<ITenantRepository, TenantRepository>();
        services.AddScoped<ISettingsRepository, SettingsRepository>();
        services.AddScoped<IAuditLogRepository, AuditLogRepository>();
        services.AddScoped<IWebAuthnCredentialRepository, WebAuthnCredentialRepository>();
        services.AddScoped<IApiResourceRepository, ApiResourceRepository>();
        services.AddScoped<IExternalIdpRepository, ExternalIdpRepository>();
        services.AddScoped<ILdapGroupMappingRepository, LdapGroupMappingRepository>();
        services.AddScoped<IUserSessionRepository, UserSessionRepository>();
        services.AddScoped<IUnitOfWork, UnitOfWork>();

        // Security.
        services.AddSingleton<IPasswordHasher, BcryptPasswordHasher>();
        services.AddSingleton<ITokenGenerator, JwtTokenGenerator>();
        services.AddSingleton<ITotpService, TotpService>();
        services.AddScoped<IWebAuthnService, WebAuthnService>();

        // E-mail and directory.
        services.AddScoped<IEmailService, SmtpEmailService>();
        services.AddScoped<ILdapService, LdapService>();

        // NATS publisher, monitoring and the SSO event workers.
        services.TryAddSingleton<JetStreamNatsEventPublisher>();
        services.TryAddSingleton<INatsEventPublisher>(sp => sp.GetRequiredService<JetStreamNatsEventPublisher>());
        services.TryAddSingleton<NatsMonitoringService>();
        services.TryAddScoped<SsoEventPublishLogService>();
        services.TryAddScoped<NatsClientSessionService>();
        services.AddHostedService<NatsClientSessionSampler>();
        services.TryAddSingleton<SsoEventsStreamProvisioner>();
        services.AddHostedService(sp => sp.GetRequiredService<SsoEventsStreamProvisioner>());
        services.AddHostedService<SsoEventsSyncWorker>();

        // Data export and import, OpenIddict clients.
        services.AddScoped<IDataExportService, DataExportService>();
        services.AddScoped<IDataImportService, DataImportService>();
        services.AddScoped<IOpenIddictClientManagementService, OpenIddictClientManagementService>();
        services.AddScoped<IReferenceReconciliationService, ReferenceReconciliationService>();

        // Licensing.
        services.AddSingleton<ILicenseProvider, StandaloneLicenseProvider>();
        services.AddScoped<ILicenseService, LicenseService>();
        services.AddHostedService<LicenseExpiryCheckerService>();

        return services;
    }

    private static bool IsPostgres(string connectionString) =>
        connectionString.StartsWith("Host=", StringComparison.OrdinalIgnoreCase)
        || connectionString.StartsWith("postgres://", StringComparison.OrdinalIgnoreCase)
        || connectionString.StartsWith("postgresql://", StringComparison.OrdinalIgnoreCase);
}
