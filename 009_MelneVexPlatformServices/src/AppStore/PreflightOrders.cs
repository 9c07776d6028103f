/*
 * Fixes the run order of the five preflight checks in steps of 100, leaving room to slot new
 * checks between existing ones.
 */
namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Execution order of the preflight checks; lower values run first.
/// </summary>
public static class PreflightOrders
{
    public const int Structure = 100;
    public const int YamlParse = 200;
    public const int Placeholder = 300;
    public const int Image = 400;
    public const int Port = 500;
}
