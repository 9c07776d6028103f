/*
 * Compares expected and discovered items in two one-way passes, then sorts the combined result so
 * the same inputs always give the same list.
 */
namespace MelneVex.Platform.Services.Services.InfraInventory;

/// <summary>
/// Pure drift computation — set difference between the expected discovery baseline
/// and the actual discovery snapshot. Deterministically ordered, no I/O.
///
/// Items are matched by <c>Kind</c> + NAME. An expected item absent from the snapshot
/// is reported as <c>Missing</c>; an unexpected one as <c>Extra</c>.
/// </summary>
public static class InfraDrift
{
    public static IReadOnlyList<InfraDriftEntry> Evaluate(
        IReadOnlyList<InfraInventoryItem> expected,
        IReadOnlyList<InfraInventoryItem> actual)
    {
        var drift = new List<InfraDriftEntry>();

        // Tuple keys use case-sensitive string equality, so "vm" and "VM" kinds don't match; an
        // empty actual list makes every expected item Missing.
        var actualSet = actual
            .Select(i => (i.Name, i.Kind))
            .ToHashSet();
        // Duplicates in expected each yield their own Missing entry, because only the lookup side
        // is a set.
        foreach (var item in expected)
        {
            if (!actualSet.Contains((item.Name, item.Kind)))
                drift.Add(new InfraDriftEntry(item.Name, item.Kind, InfraDriftKind.Missing));
        }

        var expectedSet = expected
            .Select(i => (i.Name, i.Kind))
            .ToHashSet();
        foreach (var item in actual)
        {
            if (!expectedSet.Contains((item.Name, item.Kind)))
                drift.Add(new InfraDriftEntry(item.Name, item.Kind, InfraDriftKind.Extra));
        }

        // Ordinal comparers keep the order culture-independent, and entries are grouped by the
        // Drift enum's underlying values.
        return drift.OrderBy(d => d.Drift).ThenBy(d => d.Kind, StringComparer.Ordinal)
            .ThenBy(d => d.Name, StringComparer.Ordinal).ToList();
    }
}
