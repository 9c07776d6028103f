/*
 * Exchanges platform-update state as JSON files under {stateDir}/updates: an apply request, a
 * progress record, and a history log with one entry per line. Request and progress are written to
 * a .tmp file and then moved over the target, so a reader sees either the old complete file or the
 * new one. Reads return null, or an empty list for history, when the file is missing, so "nothing
 * requested yet" needs no exception handling.
 */
using System.Text.Json;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Serializable platform-update intent and progress shared between the API
/// container (writes request) and the platform host (reads request, writes
/// progress). Lives under Platform.Services/Services so both processes
/// reference the same payload shape.
/// </summary>
public static class PlatformUpdateState
{
    public const string AppId = "apphubcc";
    public static string UpdatesDir(string stateDir) => Path.Combine(stateDir, "updates");
    /// <summary>
    /// Only the path of a staged version is computed here; nothing in this class creates that
    /// directory.
    /// </summary>
    public static string StagedDir(string stateDir, string version) => Path.Combine(UpdatesDir(stateDir), "staged", version);
    public static string ApplyRequestPath(string stateDir) => Path.Combine(UpdatesDir(stateDir), "apply.json");
    public static string ProgressPath(string stateDir) => Path.Combine(UpdatesDir(stateDir), "progress.json");
    public static string HistoryPath(string stateDir) => Path.Combine(UpdatesDir(stateDir), "history.jsonl");

    public static async Task<PlatformUpdateRequest?> ReadRequestAsync(string stateDir, CancellationToken ct = default)
    {
        var path = ApplyRequestPath(stateDir);
        if (!File.Exists(path)) return null;
        var json = await File.ReadAllTextAsync(path, ct);
        // Unlike ReadProgressAsync, this lets malformed JSON throw JsonException to the caller.
        return JsonSerializer.Deserialize<PlatformUpdateRequest>(json, Json);
    }

    public static async Task WriteRequestAsync(string stateDir, PlatformUpdateRequest request, CancellationToken ct = default)
    {
        Directory.CreateDirectory(UpdatesDir(stateDir));
        var path = ApplyRequestPath(stateDir);
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(request, Json), ct);
        // Moving the temp file replaces apply.json in one step, and overwrite lets a new request
        // replace an earlier one.
        File.Move(tmp, path, overwrite: true);
    }

    public static async Task<PlatformUpdateProgress?> ReadProgressAsync(string stateDir, CancellationToken ct = default)
    {
        var path = ProgressPath(stateDir);
        if (!File.Exists(path)) return null;
        try
        {
            var json = await File.ReadAllTextAsync(path, ct);
            return JsonSerializer.Deserialize<PlatformUpdateProgress>(json, Json);
        }
        catch (JsonException)
        {
            // A progress file that cannot be parsed reads as no progress.
            return null;
        }
    }

    public static async Task WriteProgressAsync(string stateDir, PlatformUpdateProgress progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(UpdatesDir(stateDir));
        var path = ProgressPath(stateDir);
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(progress, Json), ct);
        File.Move(tmp, path, overwrite: true);
    }

    public static async Task AppendHistoryAsync(string stateDir, PlatformUpdateHistoryEntry entry, CancellationToken ct = default)
    {
        Directory.CreateDirectory(UpdatesDir(stateDir));
        var path = HistoryPath(stateDir);
        // Each entry is serialized without the indented options so it stays on one line, which
        // ReadHistoryAsync relies on.
        await File.AppendAllTextAsync(path, JsonSerializer.Serialize(entry) + Environment.NewLine, ct);
    }

    public static async Task<List<PlatformUpdateHistoryEntry>> ReadHistoryAsync(string stateDir, CancellationToken ct = default)
    {
        var path = HistoryPath(stateDir);
        if (!File.Exists(path)) return [];
        var lines = await File.ReadAllLinesAsync(path, ct);
        var items = new List<PlatformUpdateHistoryEntry>();
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                // Blank or malformed lines are skipped, so one bad entry does not hide the rest.
                var entry = JsonSerializer.Deserialize<PlatformUpdateHistoryEntry>(line);
                if (entry is not null) items.Add(entry);
            }
            catch (JsonException) { /* skip malformed line */ }
        }
        // Reversing puts the newest entry, which was appended last, first.
        items.Reverse();
        return items;
    }

    /// <summary>
    /// These indented options apply only to the request and progress files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
