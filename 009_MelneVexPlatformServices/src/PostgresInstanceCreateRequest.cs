/*
 * Carries the name, host, port and admin credentials that describe a Postgres server; Port is an
 * int with no range check.
 */
namespace MelneVex.Platform.Services;

public record PostgresInstanceCreateRequest(
    string Name,
    string Host,
    int Port,
    string AdminUser,
    string AdminPassword);
