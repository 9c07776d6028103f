/*
 * Carries a username, password and array of role names; record equality compares Roles by array
 * reference, not contents.
 */
namespace MelneVex.Platform.Services;

public record PostgresUserCreateRequest(string Username, string Password, string[] Roles);
