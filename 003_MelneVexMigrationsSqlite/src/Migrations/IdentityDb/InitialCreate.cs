using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MelneVex.Migrations.Sqlite.Migrations.IdentityDb
{
    /// <inheritdoc />
    [DbContext(typeof(IdentityDbContext))]
    [Migration("20260702204959_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
