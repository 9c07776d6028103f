/*
 * IUserNotifier for the services host, which has no connection to the dashboard's SignalR hub:
 * messages meant for the user's toast area are written to the log instead.
 */
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>Notifier that logs instead of showing toasts.</summary>
public sealed class NullUserNotifier : IUserNotifier
{
    private readonly ILogger<NullUserNotifier> _logger;

    public NullUserNotifier(ILogger<NullUserNotifier> logger)
    {
        _logger = logger;
    }

    public void Error(string message) => _logger.LogError("[UserNotifier] {Message}", message);

    public void Warning(string message) => _logger.LogWarning("[UserNotifier] {Message}", message);

    public void Info(string message) => _logger.LogInformation("[UserNotifier] {Message}", message);
}
