/*
 * Reverts the initial schema by dropping thirteen tables, one DropTable call each, in alphabetical
 * order. Reverting this migration through the Entity Framework Core tools runs Down.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace MelneVex.Migrations.Postgres.Migrations.MelneVexDb
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropTable removes the table together with all of its rows, so reverting loses
            // that data. Nothing in this method recreates the tables or keeps a copy.
            migrationBuilder.DropTable(
                name: "AdminUsers");

            migrationBuilder.DropTable(
                name: "ApiKeys");

            migrationBuilder.DropTable(
                name: "AppCredentialStates");

            migrationBuilder.DropTable(
                name: "AppInstallSessions");

            migrationBuilder.DropTable(
                name: "AppSettings");

            migrationBuilder.DropTable(
                name: "AuditLogEntries");

            migrationBuilder.DropTable(
                name: "ComposeApps");

            migrationBuilder.DropTable(
                name: "DeploymentJobs");

            migrationBuilder.DropTable(
                name: "HealthCheckRecords");

            migrationBuilder.DropTable(
                name: "NetworkAliases");

            migrationBuilder.DropTable(
                name: "SystemLogs");

            migrationBuilder.DropTable(
                name: "TimeSeriesSamples");

            // WebhookConfigs is the last of the thirteen tables, so once this call runs, every
            // table named in this method is gone.
            migrationBuilder.DropTable(
                name: "WebhookConfigs");
        }
    }
}
