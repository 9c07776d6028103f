/*
 * Maps authorized routes that read the SSO and SSL settings, rewrite them in the appsettings.json
 * beside the app binary, and validate an app package. The PUT handler streams the existing JSON
 * through a Utf8JsonWriter and copies each top-level property unchanged, except two sections. SSO
 * is merged with the update, and Ssl is replaced when a CA path is given. Sections absent from the
 * file are appended at the end. The read route reports only whether an admin token is set, never
 * its value.
 */
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Endpoints;

public static class SystemConfigEndpoints
{
    public static IEndpointRouteBuilder MapSystemConfigEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Keys that are not set come back as null, and bypassCertValidation reads as false when
        // unset.
        endpoints.MapGet("/api/system/config/sso", (IConfiguration config, ILanDomainProvider lanDomainProvider) =>
        {
            return Results.Ok(new
            {
                authority = config["SSO:Authority"],
                baseDomain = lanDomainProvider.CurrentDomain,
                adminTokenSet = !string.IsNullOrWhiteSpace(config["SSO:AdminToken"]),
                defaultScopes = config["SSO:DefaultScopes"],
                trustedCaPath = config["Ssl:TrustedRootCertificate"],
                bypassCertValidation = config.GetValue<bool?>("Ssl:BypassCertificateValidation") ?? false
            });
        }).RequireAuthorization();

        endpoints.MapPut("/api/system/config/sso", async (
            [FromBody] SsoConfigUpdate update,
            SsoRegistrationService sso,
            ILoggerFactory loggerFactory) =>
        {
            var logger = loggerFactory.CreateLogger("SystemConfig");
            try
            {
                // Only the file in the app's base directory is edited; if it is missing the route
                // returns 404 and creates nothing.
                var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
                if (!File.Exists(path))
                    return Results.NotFound(new { error = "appsettings.json not found at " + path });

                var json = await File.ReadAllTextAsync(path);
                // Parse throws on malformed JSON; the catch below turns that into a 500, and the
                // file is not written.
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                using var stream = new MemoryStream();
                var writerOptions = new System.Text.Json.JsonWriterOptions { Indented = true };
                using (var writer = new System.Text.Json.Utf8JsonWriter(stream, writerOptions))
                {
                    writer.WriteStartObject();
                    foreach (var property in doc.RootElement.EnumerateObject())
                    {
                        // The SSO section always goes through WriteSsoSection, which keeps keys
                        // the update leaves alone. Ssl is replaced only when TrustedCaPath is set,
                        // so a request that sets only BypassCertValidation leaves Ssl unchanged.
                        if (property.NameEquals("SSO"))
                        {
                            WriteSsoSection(writer, update, property.Value);
                        }
                        else if (property.NameEquals("Ssl") && update.TrustedCaPath is not null)
                        {
                            WriteSslSection(writer, update);
                        }
                        else
                        {
                            property.WriteTo(writer);
                        }
                    }
                    // The ?? chain is non-null if any of the four SSO fields is set, so no empty
                    // SSO section is added. Both lookups are case-sensitive, so a file holding
                    // "sso" keeps it and gains a separate "SSO".
                    if (!doc.RootElement.TryGetProperty("SSO", out _) && (update.Authority ?? update.BaseDomain ?? update.DefaultScopes ?? update.AdminToken) is not null)
                        WriteSsoSection(writer, update, null);
                    if (!doc.RootElement.TryGetProperty("Ssl", out _) && update.TrustedCaPath is not null)
                        WriteSslSection(writer, update);
                    writer.WriteEndObject();
                    // The writer is flushed before the stream is read, so newJson includes every
                    // buffered byte.
                    writer.Flush();
                    var newJson = System.Text.Encoding.UTF8.GetString(stream.ToArray());
                    await File.WriteAllTextAsync(path, newJson);
                }

                logger.LogInformation("SSO system config updated");
                return Results.Ok(new { saved = true, path });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to persist SSO config");
                return Results.Problem(ex.Message, statusCode: 500);
            }
        }).RequireAuthorization();

        endpoints.MapPost("/api/system/validate-package", (
            [FromBody] ExtractedAppPackage pkg,
            AppPackageValidator validator) =>
        {
            // The validation result is returned with 200 whatever it contains.
            var result = validator.Validate(pkg);
            return Results.Ok(result);
        }).RequireAuthorization();

        return endpoints;
    }

    /// <summary>
    /// Writes only these two keys, so any other key previously under Ssl is dropped;
    /// BypassCertificateValidation becomes false when the update leaves it null.
    /// </summary>
    private static void WriteSslSection(System.Text.Json.Utf8JsonWriter writer, SsoConfigUpdate update)
    {
        writer.WritePropertyName("Ssl");
        writer.WriteStartObject();
        writer.WriteString("TrustedRootCertificate", update.TrustedCaPath);
        writer.WriteBoolean("BypassCertificateValidation", update.BypassCertValidation ?? false);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Old keys are copied except those the update replaces, and new values are appended after
    /// them, so a replaced key moves to the end of the section. A null or non-object existing value
    /// yields a section holding only the updated keys.
    /// </summary>
    private static void WriteSsoSection(System.Text.Json.Utf8JsonWriter writer, SsoConfigUpdate update, System.Text.Json.JsonElement? existing)
    {
        writer.WritePropertyName("SSO");
        writer.WriteStartObject();
        if (existing?.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            foreach (var item in existing.Value.EnumerateObject())
            {
                if ((item.NameEquals("Authority") && update.Authority is not null)
                    || (item.NameEquals("BaseDomain") && update.BaseDomain is not null)
                    || (item.NameEquals("DefaultScopes") && update.DefaultScopes is not null)
                    || (item.NameEquals("AdminToken") && update.AdminToken is not null))
                    continue;
                item.WriteTo(writer);
            }
        }
        if (update.Authority is not null)
            writer.WriteString("Authority", update.Authority);
        if (update.BaseDomain is not null)
            writer.WriteString("BaseDomain", update.BaseDomain);
        if (update.DefaultScopes is not null)
            writer.WriteString("DefaultScopes", update.DefaultScopes);
        if (update.AdminToken is not null)
            writer.WriteString("AdminToken", update.AdminToken);
        writer.WriteEndObject();
    }
}

/// <summary>
/// Each property is optional, and null leaves that setting as it is. The exception is
/// BypassCertValidation, which becomes false whenever Ssl is rewritten without it.
/// </summary>
public class SsoConfigUpdate
{
    public string? Authority { get; set; }
    public string? BaseDomain { get; set; }
    public string? DefaultScopes { get; set; }
    public string? AdminToken { get; set; }
    public string? TrustedCaPath { get; set; }
    public bool? BypassCertValidation { get; set; }
}
