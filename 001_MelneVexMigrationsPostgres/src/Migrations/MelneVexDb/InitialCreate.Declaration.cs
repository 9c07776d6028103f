using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MelneVex.Migrations.Postgres.Migrations.MelneVexDb;

/// <inheritdoc />
public partial class InitialCreate : Migration
{
}
