/*
 * Names a database to create and the owner string to give it.
 */
namespace MelneVex.Platform.Services;

public record PostgresDatabaseCreateRequest(string DatabaseName, string Owner);
