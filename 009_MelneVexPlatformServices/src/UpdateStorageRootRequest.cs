/*
 * Carries one storage root string exactly as given, with no path checks in the record.
 */
namespace MelneVex.Platform.Services;

public record UpdateStorageRootRequest(string StorageRoot);
