/*
 * Identifies one drift finding, whose Key joins service, name, kind and drift type into one
 * string.
 */
namespace MelneVex.Platform.Services.Services.InfraInventory;

public sealed record InfraDriftSignature(string Service, string Name, string Kind, InfraDriftKind Drift)
{
    public string Key => $"{Service}|{Name}|{Kind}|{Drift}";
}
