/*
 * Contract for a single inventory run that compares what app records and secrets say exists for
 * each infra service against what actually runs in Docker. It returns one report of drift in both
 * directions.
 */
namespace MelneVex.Platform.Services.Services.InfraInventory;

/// <summary>
/// App-vs-Docker-Reality-Inventar. Liefert pro Infra-Service (Postgres, Redis, MinIO,
/// NATS) eine Drift-Liste in beide Richtungen — Apps die noch in der File-Cache oder
/// Secrets Vault stehen, obwohl ihr Backend physisch fehlt, UND Docker-Container die
/// in keiner Bibliothek stehen.
///
/// Use-Cases: `make diagnose-infra` und der manuelle Pre-/Post-Reconcile-Vergleich.
/// NICHT Teil des Boot-Flow — der ist In-Process via ICredentialReconcileJob. Diese
/// Quelle beantwortet nur die dritte Information, die der Job bewusst nicht sammelt
/// und nicht reinigt: welche Namespaces leben in der File, welche in Docker, welche
/// Apps verweisen auf Beides/Beides auf Geist oder Orphan.
/// </summary>
public interface IInfraInventoryService
{
    Task<InfraInventoryReport> CollectAsync(CancellationToken ct = default);
}

/// <summary>
/// Missing marks a backend that records refer to but that is absent; Extra marks a container that
/// no record refers to.
/// </summary>
public enum InfraDriftKind { Missing, Extra }
