/*
 * Reads and writes AppsConfig as JSON. LoadOrCreate is the entry point: it ensures the directory
 * exists and writes an indented default apps.json on first run. Otherwise it defers to Load, which
 * returns defaults instead of throwing.
 */
using System.Text.Json;

namespace MelneVex.Platform.Services.Models;

public static class ConfigLoader
{
    public static AppsConfig Load(string configPath)
    {
        // Any read or parse error is swallowed here, so a corrupt file yields defaults and is left
        // unchanged on disk.
        try
        {
            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                // Deserialize returns null for a JSON literal null, hence the fallback; keys
                // absent from the file keep their initializer defaults.
                return JsonSerializer.Deserialize<AppsConfig>(json) ?? new AppsConfig();
            }
        }
        catch { }

        return new AppsConfig();
    }

    public static void Save(string configPath, AppsConfig config)
    {
        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(config, options);
        File.WriteAllText(configPath, json);
    }

    public static AppsConfig LoadOrCreate(string configDir)
    {
        Directory.CreateDirectory(configDir);
        var path = Path.Combine(configDir, "apps.json");
        if (!File.Exists(path))
        {
            var config = new AppsConfig();
            // Errors from Save are not caught here, so a failed first write propagates to the
            // caller.
            Save(path, config);
            return config;
        }
        return Load(path);
    }
}
