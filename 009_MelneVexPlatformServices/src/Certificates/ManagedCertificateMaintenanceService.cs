/*
 * Keeps the managed per-domain certificate records honest: every hour it checks each record marked
 * Ready against its certificate file (PFX or PEM) and marks it NotReady when the file is gone, unreadable or past its
 * expiry, so the certificate selector stops serving it and the renewal service issues a new one.
 * The same pass can be run on demand through RunOnceAsync.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Certificates;

/// <summary>Periodic consistency check of managed certificate records against their files.</summary>
public sealed class ManagedCertificateMaintenanceService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<ManagedCertificateMaintenanceService> _logger;

    public ManagedCertificateMaintenanceService(IServiceScopeFactory scopes, ILogger<ManagedCertificateMaintenanceService> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunOnceAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "[CertMaintenance] pass failed");
            }
            await Task.Delay(Interval, stoppingToken);
        }
    }

    /// <summary>Checks every Ready record; returns how many were marked NotReady.</summary>
    public async Task<int> RunOnceAsync(CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<IManagedCertificateStore>();
        var marked = 0;
        foreach (var record in await store.GetAllAsync(ct))
        {
            if (!record.IsReady) continue;
            var problem = CheckFile(record.PfxPath, DateTime.UtcNow);
            if (problem is null) continue;
            record.MarkNotReady(problem);
            await store.UpsertAsync(record, ct);
            marked++;
            _logger.LogWarning("[CertMaintenance] {Domain}: {Problem}; marked not ready", record.Domain, problem);
        }
        return marked;
    }

    /// <summary>Null when the PFX at <paramref name="pfxPath"/> exists, loads and is unexpired;
    /// otherwise what is wrong with it.</summary>
    internal static string? CheckFile(string? pfxPath, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(pfxPath) || !File.Exists(pfxPath)) return $"certificate file missing ({pfxPath})";
        try
        {
            var ext = Path.GetExtension(pfxPath).ToLowerInvariant();
            using var cert = ext is ".pfx" or ".p12"
                ? X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null)
                : X509CertificateLoader.LoadCertificateFromFile(pfxPath);
            return cert.NotAfter.ToUniversalTime() <= nowUtc ? $"certificate expired on {cert.NotAfter:u}" : null;
        }
        catch (CryptographicException ex)
        {
            return $"certificate file unreadable: {ex.Message}";
        }
    }
}
