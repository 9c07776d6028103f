/*
 * Immutable positional records that shape the vault's request bodies; only Description and Type
 * are declared nullable, so every other field is expected.
 */
using MelneVex.Platform.Services.Services;

namespace MelneVex.Platform.Services.Endpoints;

public record SecretStoreRequestDto(string AppId, string Key, string Value, string? Description, string? Type);
public record SecretRotateRequest(string NewValue);
public record SecretExportRequest(string Password);
/// <summary>
/// Import reuses the SecretExport type from the services namespace, paired with a password.
/// </summary>
public record SecretImportRequest(SecretExport Data, string Password);
public record SecretInjectRequest(string ContainerName);
public record SecretInjectComposeRequest(string ComposePath);
