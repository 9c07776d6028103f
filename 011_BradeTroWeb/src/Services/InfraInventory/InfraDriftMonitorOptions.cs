/*
 * Holds the drift check's on switch and run interval, defaulting to enabled every five minutes.
 */
namespace BradeTro.Web.Services.InfraInventory;

/// <summary>
/// Settings for the periodic infrastructure drift check.
/// </summary>
public sealed class InfraDriftMonitorOptions
{
    public bool Enabled { get; init; } = true;
    public int IntervalMinutes { get; init; } = 5;
}
