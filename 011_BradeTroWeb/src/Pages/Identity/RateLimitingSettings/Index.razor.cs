/*
 * Reads three rate-limit pairs (token, authorize, general) from configuration, shows them in a
 * table and in editable fields, and writes the edited values back into the settings file.
 * OnInitialized calls LoadConfiguration once, which fills both the six int fields bound to the
 * numeric inputs and the _endpoints table rows. ResetToDefaults and SaveConfiguration change or
 * read only the int fields, so the table keeps the values read at load time. SaveConfiguration
 * rebuilds the JSON file, copying every top-level property and replacing only RateLimiting.
 */
using MudBlazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using System.Text.Json;

namespace BradeTro.Web.Pages.Identity.RateLimitingSettings;

[Authorize]
[Route("/admin/settings/rate-limiting")]
public partial class Index : ComponentBase
{
    [Inject] private ILogger<Index> Logger { get; set; } = null!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> Localizer { get; set; } = null!;
    [Inject] private IWebHostEnvironment Env { get; set; } = null!;
    [Inject] private IConfiguration Configuration { get; set; } = null!;

    /// <summary>
    /// Bound two-way to the numeric inputs, which limit permit counts to 1–1000 and windows to 1–60
    /// minutes; these fields are what gets saved.
    /// </summary>
    private int _tokenPermitLimit;
    private int _tokenWindow;
    private int _authPermitLimit;
    private int _authWindow;
    private int _generalPermitLimit;
    private int _generalWindow;
    /// <summary>
    /// While true, the save button is disabled and shows a spinner instead of its icon.
    /// </summary>
    private bool _isSaving;
    /// <summary>
    /// Built only in LoadConfiguration; later edits to the int fields do not change these rows.
    /// </summary>
    private List<EndpointLimit> _endpoints = new();

    protected override void OnInitialized()
    {
        LoadConfiguration();
    }

    private void LoadConfiguration()
    {
        var section = Configuration.GetSection("RateLimiting");

        // GetValue returns the fallback when the key is absent, so with no RateLimiting section
        // the token endpoint gets 20 requests per 1 minute.
        _tokenPermitLimit = section.GetSection("TokenEndpoint").GetValue<int>("PermitLimit", 20);
        _tokenWindow = section.GetSection("TokenEndpoint").GetValue<int>("WindowMinutes", 1);
        _authPermitLimit = section.GetSection("AuthEndpoint").GetValue<int>("PermitLimit", 60);
        _authWindow = section.GetSection("AuthEndpoint").GetValue<int>("WindowMinutes", 1);
        _generalPermitLimit = section.GetSection("General").GetValue<int>("PermitLimit", 100);
        _generalWindow = section.GetSection("General").GetValue<int>("WindowMinutes", 1);

        // Each row copies the int values as they are now, so the table is a snapshot of the loaded
        // configuration.
        _endpoints = new List<EndpointLimit>
        {
            new("Token", "/connect/token", _tokenPermitLimit, _tokenWindow, Localizer["TokenEndpointDesc"], Color.Error),
            new("Auth", "/connect/authorize", _authPermitLimit, _authWindow, Localizer["AuthEndpointDesc"], Color.Warning),
            new("General", "All other endpoints", _generalPermitLimit, _generalWindow, Localizer["GeneralEndpointDesc"], Color.Info)
        };
    }

    /// <summary>
    /// Uses the same numbers as the fallbacks in LoadConfiguration and only changes the fields;
    /// nothing reaches the file until SaveConfiguration runs.
    /// </summary>
    private void ResetToDefaults()
    {
        _tokenPermitLimit = 20;
        _tokenWindow = 1;
        _authPermitLimit = 60;
        _authWindow = 1;
        _generalPermitLimit = 100;
        _generalWindow = 1;
    }

    private async Task SaveConfiguration()
    {
        _isSaving = true;

        try
        {
            // appsettings.Production.json is used only when appsettings.json is missing from the
            // content root.
            var configPath = Path.Combine(Env.ContentRootPath, "appsettings.json");
            
            if (!File.Exists(configPath))
            {
                configPath = Path.Combine(Env.ContentRootPath, "appsettings.Production.json");
            }

            if (!File.Exists(configPath))
            {
                Snackbar.Add("Configuration file not found.", Severity.Error);
                // Returning here still runs the finally block, so _isSaving is cleared.
                return;
            }

            var json = await File.ReadAllTextAsync(configPath);
            // Invalid JSON throws here and is handled by the catch below, before anything is
            // written.
            var config = JsonDocument.Parse(json);

            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

            writer.WriteStartObject();

            // Top-level properties keep their order; an existing RateLimiting entry is replaced in
            // place, otherwise one is added at the end, and it holds exactly three subsections.
            foreach (var property in config.RootElement.EnumerateObject())
            {
                if (property.Name == "RateLimiting")
                {
                    WriteRateLimiting(writer);
                }
                else
                {
                    property.WriteTo(writer);
                }
            }

            if (!config.RootElement.TryGetProperty("RateLimiting", out _))
            {
                WriteRateLimiting(writer);
            }

            writer.WriteEndObject();
            // Flush moves the writer's buffered bytes into the stream; ToArray would otherwise
            // miss them.
            writer.Flush();

            var newJson = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            await File.WriteAllTextAsync(configPath, newJson);

            Snackbar.Add(Localizer["RateLimitingSavedMessage"], Severity.Success);
        }
        catch (Exception ex)
        {
            // The same exception message is logged and shown to the user in the snackbar.
            Logger.LogError(ex, "[RateLimitingSettings.Index] SaveConfiguration: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _isSaving = false;
        }
    }

    private void WriteRateLimiting(Utf8JsonWriter writer)
    {
        writer.WritePropertyName("RateLimiting");
        writer.WriteStartObject();
        writer.WritePropertyName("TokenEndpoint");
        writer.WriteStartObject();
        writer.WriteNumber("PermitLimit", _tokenPermitLimit);
        writer.WriteNumber("WindowMinutes", _tokenWindow);
        writer.WriteEndObject();
        writer.WritePropertyName("AuthEndpoint");
        writer.WriteStartObject();
        writer.WriteNumber("PermitLimit", _authPermitLimit);
        writer.WriteNumber("WindowMinutes", _authWindow);
        writer.WriteEndObject();
        writer.WritePropertyName("General");
        writer.WriteStartObject();
        writer.WriteNumber("PermitLimit", _generalPermitLimit);
        writer.WriteNumber("WindowMinutes", _generalWindow);
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    /// <summary>
    /// One table row: Type selects the chip colour and label, and Color tints the permit count.
    /// </summary>
    private record EndpointLimit(
        string Type,
        string Path,
        int PermitLimit,
        int Window,
        string Description,
        Color Color);
}
