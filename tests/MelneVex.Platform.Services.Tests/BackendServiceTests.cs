/*
 * PostgresService, RedisService and ResticService against the real servers and tools of this
 * machine (PostgreSQL from MELNEVEX_TEST_PG, Redis from MELNEVEX_TEST_REDIS, restic on PATH); each
 * test returns early when its server is not configured.
 */
using MelneVex.Platform.Services.Services;
using Npgsql;

namespace MelneVex.Platform.Services.Tests;

public class BackendServiceTests
{
    /// <summary>
    /// Maps the user, password, host and port of the connection string into the Postgres:Default
    /// keys, which the tests reach as the instance named "default". Null means no server, and
    /// callers return early.
    /// </summary>
    private static ServicesTestHost? PostgresHost()
    {
        var cs = Environment.GetEnvironmentVariable("MELNEVEX_TEST_PG");
        if (string.IsNullOrEmpty(cs)) return null;
        var b = new NpgsqlConnectionStringBuilder(cs);
        return ServicesTestHost.Create(new Dictionary<string, string?>
        {
            ["Postgres:DefaultUser"] = b.Username,
            ["Postgres:DefaultPassword"] = b.Password,
            ["Postgres:DefaultHost"] = b.Host,
            ["Postgres:DefaultPort"] = b.Port.ToString(),
        });
    }

    [Fact]
    public async Task Postgres_creates_database_and_user_grants_lists_queries_and_backs_up()
    {
        // Declaring a null value with using is allowed; disposal is then skipped.
        using var host = PostgresHost();
        if (host is null) return;
        var pg = host.Get<IPostgresService>();
        // A random ten-character suffix keeps names unique across runs. The drops sit in finally
        // so a failing assertion leaves nothing behind.
        var suffix = Guid.NewGuid().ToString("N")[..10];
        var db = "mvx_t_" + suffix;
        var user = "mvx_u_" + suffix;

        // The single quote in the password covers quoting in the statement that sets it. The empty
        // collection passes no extra roles.
        await pg.CreateUserAsync("default", user, "pw'" + suffix, []);
        await pg.CreateDatabaseAsync("default", db, user);
        try
        {
            // A table to browse, made as the owning app would.
            var cs = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("MELNEVEX_TEST_PG")) { Database = db };
            await using (var conn = new NpgsqlConnection(cs.ToString()))
            {
                await conn.OpenAsync();
                await using var cmd = new NpgsqlCommand("CREATE TABLE notes (id int PRIMARY KEY, body text); INSERT INTO notes VALUES (1, 'hello'), (2, 'world')", conn);
                await cmd.ExecuteNonQueryAsync();
            }
            await pg.GrantDatabaseAccessAsync("default", user, db, "ALL");

            Assert.Contains(await pg.GetDatabasesAsync("default"), d => d.Name == db && d.Owner == user);
            Assert.Contains(await pg.GetUsersAsync("default"), u => u.Username == user);
            var table = Assert.Single(await pg.GetTablesAsync("default", db));
            Assert.Equal("notes", table.Name);
            var schema = await pg.GetTableSchemaAsync("default", db, "notes");
            Assert.True(schema.Columns.Single(c => c.Name == "id").IsPrimaryKey);

            // With maxRows set to 1 and two rows present, only "hello" (id 1) is expected back.
            // Truncated is set because "world" was cut.
            var result = await pg.QueryAsync("default", db, "SELECT body FROM notes ORDER BY id", maxRows: 1);
            Assert.True(result.Success, result.Error);
            Assert.Equal("hello", Assert.Single(result.Rows)["body"]);
            Assert.True(result.Truncated);

            // The backup is expected to be a plain SQL dump. Listing the backups for this database
            // is expected to give exactly that file.
            var file = await pg.BackupDatabaseAsync("default", db);
            Assert.Contains("CREATE TABLE public.notes", await File.ReadAllTextAsync(file));
            Assert.Equal(file, Assert.Single(await pg.GetBackupsAsync("default", db)).FilePath);
        }
        finally
        {
            // The database is dropped before its owner, because PostgreSQL refuses to drop a role
            // that still owns a database.
            await pg.DropDatabaseAsync("default", db);
            await pg.DropUserAsync("default", user);
        }
    }

    [Fact]
    public async Task Postgres_lists_app_databases()
    {
        using var host = PostgresHost();
        if (host is null) return;
        var pg = host.Get<IPostgresService>();
        // Both names share the slug, for example mvxa1234abcd_db and mvxa1234abcd_app.
        // ListAppDatabasesAsync is expected to pair them under that slug.
        var slug = "mvxa" + Guid.NewGuid().ToString("N")[..8];
        await pg.CreateUserAsync("default", slug + "_app", "pw" + slug, []);
        await pg.CreateDatabaseAsync("default", slug + "_db", slug + "_app");
        try
        {
            var app = Assert.Single(await pg.ListAppDatabasesAsync("default"), a => a.AppSlug == slug);
            Assert.Equal(slug + "_app", app.RoleName);
        }
        finally
        {
            await pg.DropDatabaseAsync("default", slug + "_db");
            await pg.DropUserAsync("default", slug + "_app");
        }
    }

    [Fact]
    public async Task Postgres_refuses_writes_through_the_query_console_and_unknown_instances()
    {
        using var host = PostgresHost();
        if (host is null) return;
        var pg = host.Get<IPostgresService>();

        // A plain write against the built-in postgres database is expected to be refused.
        var delete = await pg.QueryAsync("default", "postgres", "DELETE FROM pg_class");
        Assert.False(delete.Success);
        // Starts with SELECT but writes: the read-only transaction stops it.
        var selectInto = await pg.QueryAsync("default", "postgres", "SELECT 1 AS x INTO mvx_should_not_exist");
        Assert.False(selectInto.Success);
        Assert.Contains("read-only", selectInto.Error);

        // An unknown instance name throws ArgumentException, and so does a privilege string
        // carrying extra SQL.
        await Assert.ThrowsAsync<ArgumentException>(() => pg.GetTablesAsync("nope", "postgres"));
        await Assert.ThrowsAsync<ArgumentException>(() => pg.GrantDatabaseAccessAsync("default", "x", "postgres", "ALL; DROP"));
    }

    [Fact]
    public async Task Redis_sets_reads_expires_and_runs_commands_on_keys()
    {
        var endpoint = Environment.GetEnvironmentVariable("MELNEVEX_TEST_REDIS");
        if (string.IsNullOrEmpty(endpoint)) return;
        // The variable holds host:port; for example, "localhost:6379" splits into "localhost" and
        // 6379.
        var (hostName, port) = (endpoint.Split(':')[0], int.Parse(endpoint.Split(':')[1]));
        using var host = ServicesTestHost.Create();
        var redis = host.Get<IRedisService>();
        // Adds an instance named test with no password and index 0. The returned Id addresses it
        // in every later call.
        var instance = await redis.AddInstanceAsync("test", hostName, port, null, 0);
        const int dbIndex = 9;
        // A GUID in the key keeps each run from touching another run's key.
        var key = "mvx:test:" + Guid.NewGuid().ToString("N");

        Assert.True(await redis.TestConnectionAsync(instance.Id));
        Assert.True(await redis.SetValueAsync(instance.Id, dbIndex, key, "v1", TimeSpan.FromMinutes(5)));
        var details = await redis.GetKeyDetailsAsync(instance.Id, dbIndex, key);
        Assert.Equal("v1", details!.Value);
        // The range allows for time passing between SET and the TTL read.
        Assert.InRange(details.Ttl!.Value, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));

        // A null TTL removes the expiry, so the details then show no TTL.
        Assert.True(await redis.SetTtlAsync(instance.Id, dbIndex, key, null));
        Assert.Null((await redis.GetKeyDetailsAsync(instance.Id, dbIndex, key))!.Ttl);

        // The exact key used as the pattern matches only itself. Cursor 0 starts a scan, with a
        // page size of 100.
        var page = await redis.ScanKeysAsync(instance.Id, dbIndex, key, 0, 100);
        Assert.Contains(page.Keys, k => k.Key == key);

        var get = await redis.ExecuteCommandAsync(instance.Id, dbIndex, ["GET", key]);
        Assert.True(get.Success, get.Error);
        Assert.Equal("v1", get.Result);
        // Naming the key twice in MGET returns its value twice, delivered in ResultList rather
        // than Result.
        Assert.Equal(["v1", "v1"], (await redis.ExecuteCommandAsync(instance.Id, dbIndex, ["MGET", key, key])).ResultList);
        var bad = await redis.ExecuteCommandAsync(instance.Id, dbIndex, ["NOSUCHCOMMAND"]);
        Assert.False(bad.Success);

        Assert.True(await redis.DeleteKeyAsync(instance.Id, dbIndex, key));
        // A deleted key is still expected to give details, with its type reading "None".
        Assert.Equal("None", (await redis.GetKeyDetailsAsync(instance.Id, dbIndex, key))!.Type);
        // An unknown instance id throws instead of returning false.
        await Assert.ThrowsAsync<ArgumentException>(() => redis.SetValueAsync("nope", dbIndex, key, "v", null));
    }

    [Fact]
    public async Task Redis_scan_pages_reach_every_key()
    {
        var endpoint = Environment.GetEnvironmentVariable("MELNEVEX_TEST_REDIS");
        if (string.IsNullOrEmpty(endpoint)) return;
        using var host = ServicesTestHost.Create();
        var redis = host.Get<IRedisService>();
        var instance = await redis.AddInstanceAsync("test", endpoint.Split(':')[0], int.Parse(endpoint.Split(':')[1]), null, 0);
        var prefix = "mvx:scan:" + Guid.NewGuid().ToString("N") + ":";
        string[] keys = [prefix + "a", prefix + "b", prefix + "c"];
        foreach (var k in keys) await redis.SetValueAsync(instance.Id, 9, k, "v", TimeSpan.FromMinutes(5));

        var found = new List<string>();
        // Cursor 0 starts a new scan, and each round feeds the returned cursor back in until
        // Finished is set.
        RedisKeyPage page = new() { Cursor = 0 };
        do
        {
            // A page size of 1 forces several rounds, so the loop must follow cursors to reach all
            // three keys.
            page = await redis.ScanKeysAsync(instance.Id, 9, prefix + "*", page.Cursor, 1);
            found.AddRange(page.Keys.Select(k => k.Key));
        } while (!page.Finished);
        // SCAN gives no order, so the found keys are sorted before the comparison. A key reported
        // twice would also fail this equality.
        Assert.Equal(keys, found.Order());
    }

    [Fact]
    public async Task Restic_backs_up_into_a_local_repository_and_lists_the_snapshot()
    {
        // Looks only in these two fixed locations, not on PATH.
        if (!File.Exists("/usr/bin/restic") && !File.Exists("/usr/local/bin/restic")) return;
        using var host = ServicesTestHost.Create();
        var restic = host.Get<IResticService>();
        var repo = Path.Combine(host.Folder, "repo");
        var source = Path.Combine(host.Folder, "source");
        Directory.CreateDirectory(source);
        await File.WriteAllTextAsync(Path.Combine(source, "notes.txt"), "hello restic");

        // Before the repository exists, listing fails with restic's own message.
        var config = new BackupRepositoryConfig("local", repo, null, null, null, null, false, null);
        host.Get<SystemConfigService>().SetAsync("Backup:Path", repo);
        // GetSnapshotsAsync takes no configuration, so the repository comes from the saved
        // Backup:Path setting.
        await Assert.ThrowsAnyAsync<Exception>(() => restic.GetSnapshotsAsync());

        await restic.InitRepositoryAsync(config);
        var reports = new List<BackupProgressInfo>();
        // SyncProgress calls the list's Add directly, so every report is in place when BackupAsync
        // returns. Progress<T> would post the reports elsewhere and could add them later.
        await restic.BackupAsync(new BackupRequest([source], ["mvx-test"], null), new SyncProgress(reports.Add));

        // A summary message with its data is expected among the reports.
        Assert.Contains(reports, r => r.MessageType == "summary" && r.Summary is not null);
        var snapshot = Assert.Single(await restic.GetSnapshotsAsync());
        Assert.Contains("mvx-test", snapshot.Tags);
        // The snapshot is expected to record exactly the source folder as its path.
        Assert.Equal([source], snapshot.Paths);
        Assert.Contains(await restic.ListFilesAsync(snapshot.Id), f => f.EndsWith("notes.txt"));
    }

    [Fact]
    public async Task Restic_follows_a_changed_backup_path()
    {
        if (!File.Exists("/usr/bin/restic") && !File.Exists("/usr/local/bin/restic")) return;
        using var host = ServicesTestHost.Create();
        var restic = host.Get<IResticService>();
        var settings = host.Get<SystemConfigService>();
        var repo = Path.Combine(host.Folder, "repo");
        settings.SetAsync("Backup:Path", repo);
        await restic.InitRepositoryAsync(new BackupRepositoryConfig("local", repo, null, null, null, null, false, null));
        var source = Directory.CreateDirectory(Path.Combine(host.Folder, "source")).FullName;
        await restic.BackupAsync(new BackupRequest([source], ["mvx-test"], null), new SyncProgress(_ => { }));

        // A wrong path saved by the admin is used, and so is the corrected one saved after it.
        settings.SetAsync("Backup:Path", Path.Combine(host.Folder, "missing"));
        // Each listing reads the saved path again, so the missing folder makes it fail and the
        // restored path finds the one snapshot.
        await Assert.ThrowsAnyAsync<Exception>(() => restic.GetSnapshotsAsync());
        settings.SetAsync("Backup:Path", repo);
        Assert.Single(await restic.GetSnapshotsAsync());
    }

    [Fact]
    public async Task Restic_copies_snapshots_into_another_repository()
    {
        if (!File.Exists("/usr/bin/restic") && !File.Exists("/usr/local/bin/restic")) return;
        using var host = ServicesTestHost.Create();
        var restic = host.Get<IResticService>();
        var settings = host.Get<SystemConfigService>();
        // Two local repositories: the main one named by Backup:Path, and a second one that
        // receives the copy.
        var (repo, offsite) = (Path.Combine(host.Folder, "repo"), Path.Combine(host.Folder, "offsite"));
        var offsiteConfig = new BackupRepositoryConfig("local", offsite, null, null, null, null, false, null);
        settings.SetAsync("Backup:Path", repo);
        await restic.InitRepositoryAsync(new BackupRepositoryConfig("local", repo, null, null, null, null, false, null));
        await restic.InitRepositoryAsync(offsiteConfig);
        var source = Directory.CreateDirectory(Path.Combine(host.Folder, "source")).FullName;
        await restic.BackupAsync(new BackupRequest([source], ["mvx-test"], null), new SyncProgress(_ => { }));

        // Copies the snapshots from the repository at Backup:Path into offsite, using offsite's
        // own configuration.
        await restic.CopyAsync(offsite, offsiteConfig);

        // Pointing Backup:Path at offsite makes the listing read the copy, which should hold the
        // one tagged snapshot.
        settings.SetAsync("Backup:Path", offsite);
        Assert.Contains("mvx-test", Assert.Single(await restic.GetSnapshotsAsync()).Tags);
    }

    /// <summary>
    /// Reports synchronously on the calling thread by invoking the given action for each value.
    /// </summary>
    private sealed class SyncProgress(Action<BackupProgressInfo> report) : IProgress<BackupProgressInfo>
    {
        public void Report(BackupProgressInfo value) => report(value);
    }
}
