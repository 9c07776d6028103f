/*
 * Declares three asynchronous members whose behavior lives entirely in implementing classes.
 */
namespace MelneVex.Platform.Services.Services.Usage;

public interface IUsageTrackingService
{
    Task TrackAsync(string operation);
    Task<IReadOnlyList<UsageCounterRow>> GetSinceAsync(int days);
    Task<DateTime?> GetTrackingStartAsync();
}
