/*
 * Applying this migration creates one PostgreSQL table holding a single row of credential-check
 * state for each application and service pair. The columns record the latest check, the last
 * success, failure details, the polling mode and live-connection restart counters. Nullable
 * reference annotations are disabled, so column nullability is set only by each column's nullable
 * argument.
 */
#nullable disable

using System;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace MelneVex.Migrations.Postgres.Migrations.MelneVexDb
{
    /// <inheritdoc />
    [DbContext(typeof(MelneVexDbContext))]
    [Migration("20260702204729_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Strings map to bounded character varying columns, so longer values are rejected by
            // the database. Counters, the success flag and the last check time are required. The
            // success time, HTTP and app error codes, polling mode, payload and restart times, and
            // state-change time are nullable and may be absent. Timestamp with time zone stores an
            // absolute instant.
            migrationBuilder.CreateTable(
                name: "AppCredentialStates",
                columns: table => new
                {
                    AppSlug = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    Service = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    LastVerifiedUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastVerificationSource = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    LastVerificationSucceeded = table.Column<bool>(type: "boolean", nullable: false),
                    LastSuccessfulVerifiedUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastHttpStatusCode = table.Column<int>(type: "integer", nullable: true),
                    LastAppErrorCode = table.Column<int>(type: "integer", nullable: true),
                    LastFailureClassification = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    ConsecutiveFailureCount = table.Column<int>(type: "integer", nullable: false),
                    PollingMode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    SseConnectionState = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    LastSsePayloadUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SseExpectedRestartCount = table.Column<int>(type: "integer", nullable: false),
                    SseUnexpectedRestartCount = table.Column<int>(type: "integer", nullable: false),
                    LastSseRestartUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastVerificationStateChangeUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // The composite key allows only one row per AppSlug and Service pair, so
                    // inserting a duplicate pair fails. Its index leads with AppSlug, which also
                    // supports lookups by AppSlug alone.
                    table.PrimaryKey("PK_AppCredentialStates", x => new { x.AppSlug, x.Service });
                });
        }
    }
}
