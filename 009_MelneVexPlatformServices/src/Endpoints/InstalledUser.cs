/*
 * Positional records carry the connection settings with no validation of their own.
 */
namespace MelneVex.Platform.Services.Endpoints;

public record PromoteRequest(
    string Host,
    int Port,
    string Database,
    string Username,
    string Password,
    bool UseSsl,
    string? RootCaPath);

/// <summary>
/// Only SqlitePath and RootCaPath are nullable; server fields stay non-nullable whatever Mode
/// holds.
/// </summary>
public record ApplyDatabaseRequest(
    string Mode,
    string? SqlitePath,
    string Host,
    int Port,
    string Database,
    string Username,
    string Password,
    bool UseSsl,
    string? RootCaPath);
