/*
 * One request to each API controller of the console, signed in as the seeded admin, plus the error
 * path each one guards: API keys (create, list, empty name), key introspection (owner lookup, wrong
 * service token), portal keys (the user's own keys, refused without a user id), licence hub
 * (customer of a key, unknown key), deploy (admin-only, unknown job), metrics and webhooks, and
 * dynamic client registration under the RFC 7591 field names (a wrong admin token refused), a
 * generated admin token kept out of appsettings.json (so deleting its file rotates it), and an
 * uploaded update package, staged and then reported by the update check.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BradeTro.Web.Services.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BradeTro.Web.Tests;

/// <summary>
/// xUnit builds one ConsoleFactory for the whole class and hands it to every test, so the host, its
/// database and the keys each test creates stay alive across tests; that is why every test picks
/// its own key names rather than assuming an empty store.
/// </summary>
public sealed class ApiTests : IClassFixture<ConsoleFactory>
{
    private readonly ConsoleFactory _factory;

    public ApiTests(ConsoleFactory factory) => _factory = factory;

    /// <summary>
    /// Each call signs in through the same login form the browser uses and hands back a new client
    /// for that session, so a test can dispose its client without affecting the others.
    /// </summary>
    private Task<HttpClient> SeededAdminAsync()
    {
        // The seeded identity admin shares the first-run password (DataSeeder syncs it).
        var (_, password) = _factory.LocalAdmin();
        return _factory.SignedInClientAsync("/auth/login", new()
        {
            ["username"] = "admin",
            ["password"] = password,
            ["returnUrl"] = "/",
        });
    }

    [Fact]
    public async Task Seeded_admin_signs_in_with_password_and_a_wrong_one_is_refused()
    {
        // This client is never signed in, so it stands for an anonymous caller here and in the
        // later tests.
        using var client = _factory.CreateAdminClient();
        var refused = await client.PostAsync("/auth/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = "admin",
            ["password"] = "not-the-password",
        }));
        // The refusal is read from the redirect response itself, which only works if this client
        // does not follow redirects.
        Assert.Equal(HttpStatusCode.Redirect, refused.StatusCode);
        Assert.Contains("error=invalid", refused.Headers.Location!.ToString());

        // The correct password is then proven by reaching an admin-only API rather than by
        // inspecting the login response.
        using var admin = await SeededAdminAsync();
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/ApiKeys")).StatusCode);
    }

    [Fact]
    public async Task Api_keys_are_created_listed_introspected_and_resolved_to_their_customer()
    {
        using var admin = await SeededAdminAsync();

        // An empty name must be refused with 400 before any key is created, so the listing below
        // cannot gain a nameless entry.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await admin.PostAsJsonAsync("/api/ApiKeys", new { name = "" })).StatusCode);

        var created = await admin.PostAsJsonAsync("/api/ApiKeys", new { name = "ci-key", customerEmail = "buyer@example.test" });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // The plain secret is read from the creation response and reused below as the credential
        // for the licence hub.
        var secret = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("secret").GetString()!;
        Assert.Contains("ci-key", await admin.GetStringAsync("/api/ApiKeys"));

        // The licence hub resolves a customer-bound key and refuses an unknown one.
        using var anonymous = _factory.CreateAdminClient();
        // The licence hub is called without any sign-in; the key in the body is the only
        // credential, and it resolves to the customerEmail given at creation.
        var customer = await anonymous.PostAsJsonAsync("/api/license-hub/customer", new { apiKey = secret });
        Assert.Equal(HttpStatusCode.OK, customer.StatusCode);
        Assert.Equal("buyer@example.test", (await customer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("email").GetString());
        // A well-formed prefix alone is not enough: a key that was never issued gets 401, not 404.
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await anonymous.PostAsJsonAsync("/api/license-hub/customer", new { apiKey = "ahk_unknown" })).StatusCode);
    }

    [Fact]
    public async Task Portal_keys_belong_to_the_signed_in_user_and_introspect_to_them()
    {
        using var admin = await SeededAdminAsync();
        var created = await admin.PostAsJsonAsync("/api/portal/apikeys", new { name = "my-key" });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var secret = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("secret").GetString()!;
        // Portal keys carry a different prefix from the key tried against the licence hub above,
        // so the prefix shows which issuer made the key.
        Assert.StartsWith("ahcc_live_", secret);
        Assert.Contains("my-key", await admin.GetStringAsync("/api/portal/apikeys"));

        using var service = _factory.CreateAdminClient();
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/api-keys/introspect") { Content = JsonContent.Create(new { key = secret }) };
        // Introspection is a service-to-service call, so it is authorised by this header matching
        // the factory's internal token rather than by a user session.
        request.Headers.Add("X-Internal-Service-Token", ConsoleFactory.InternalToken);
        var introspected = await service.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, introspected.StatusCode);
        // Only the presence of userId is checked, tying the key to a user account without
        // depending on the seeded admin's id.
        Assert.True((await introspected.Content.ReadFromJsonAsync<JsonElement>()).TryGetProperty("userId", out _));

        // A new request message is built because an HttpRequestMessage cannot be sent twice by
        // HttpClient.
        var wrongToken = new HttpRequestMessage(HttpMethod.Post, "/api/api-keys/introspect") { Content = JsonContent.Create(new { key = secret }) };
        wrongToken.Headers.Add("X-Internal-Service-Token", "wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.SendAsync(wrongToken)).StatusCode);

        // The first-run local admin has no user id, so it owns no portal keys.
        var (username, password) = _factory.LocalAdmin();
        // The local admin signs in through its own endpoint, so this session has no identity user
        // behind it.
        using var local = await _factory.SignedInClientAsync("/auth/local-login", StartTests.FormFields(username, password));
        Assert.Equal(HttpStatusCode.Unauthorized, (await local.GetAsync("/api/portal/apikeys")).StatusCode);
    }

    [Fact]
    public async Task An_introspected_key_lists_when_it_was_last_used()
    {
        using var admin = await SeededAdminAsync();
        var created = await admin.PostAsJsonAsync("/api/portal/apikeys", new { name = "used-key" });
        var secret = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("secret").GetString()!;

        // Order matters here: the key must be introspected before it is listed, or lastUsedAt has
        // nothing to show.
        using var service = _factory.CreateAdminClient();
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/api-keys/introspect") { Content = JsonContent.Create(new { key = secret }) };
        request.Headers.Add("X-Internal-Service-Token", ConsoleFactory.InternalToken);
        Assert.Equal(HttpStatusCode.OK, (await service.SendAsync(request)).StatusCode);

        var keys = await admin.GetFromJsonAsync<JsonElement>("/api/portal/apikeys");
        // Single fails on duplicates, so the name used-key must stay unique among all keys the
        // shared factory holds.
        var key = keys.EnumerateArray().Single(k => k.GetProperty("name").GetString() == "used-key");
        // A string rather than null shows that introspection stamped the key's last use.
        Assert.Equal(JsonValueKind.String, key.GetProperty("lastUsedAt").ValueKind);
    }

    [Fact]
    public async Task Deploy_metrics_and_webhooks_answer_the_admin_and_deploy_refuses_anonymous_callers()
    {
        using var anonymous = _factory.CreateAdminClient();
        // Job 999999 is assumed absent; an anonymous caller gets 401 before the lookup happens,
        // while the admin below gets 404 for the same id, which shows that authorisation runs
        // first.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/deploy/jobs/999999/output")).StatusCode);

        using var admin = await SeededAdminAsync();
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/deploy/jobs/999999/output")).StatusCode);

        var metrics = await admin.GetAsync("/api/Metrics/cpu");
        Assert.Equal(HttpStatusCode.OK, metrics.StatusCode);
        // The metric name in the path is echoed back in the response, which shows the route value
        // reached the controller.
        Assert.Equal("cpu", (await metrics.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("metric").GetString());

        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/Webhooks")).StatusCode);
    }

    [Fact]
    public async Task An_uploaded_update_package_is_staged_and_is_what_check_reports()
    {
        using var admin = await SeededAdminAsync();
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(ConsoleFactory.Zip(("VERSION", "99.2.0"))), "file", "update.zip" },
        };
        var staged = await (await admin.PostAsync("/api/updates/stage", form)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("staged", staged.GetProperty("stage").GetString());

        // The check is posted with no body; it must report the staged package rather than another
        // source, and the test expects 99.2.0 to count as newer than the running console.
        var check = await (await admin.PostAsync("/api/updates/check", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("99.2.0", check.GetProperty("latestVersion").GetString());
        Assert.True(check.GetProperty("updateAvailable").GetBoolean());
    }

    [Fact]
    public async Task A_client_registers_under_the_rfc_7591_field_names_and_a_wrong_admin_token_is_refused()
    {
        using var client = _factory.CreateAdminClient();
        // A local function is used so that each send gets a fresh request message with only the
        // bearer token changed.
        HttpRequestMessage Register(string token) => new(HttpMethod.Post, "/connect/register")
        {
            Headers = { Authorization = new("Bearer", token) },
            Content = JsonContent.Create(new
            {
                client_name = "Team Wiki",
                redirect_uris = new[] { "https://wiki.example.test/cb" },
                grant_types = new[] { "authorization_code", "refresh_token" },
                scope = "openid profile",
                metadata = new { melnevex_app_id = "wiki" },
            }),
        };

        // The wrong token is tried first, so a refusal cannot be explained by a client already
        // being registered.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Register("wrong-token"))).StatusCode);

        // The valid token is taken from the host's own SsoAdminTokenService, the same value the
        // endpoint compares against.
        var token = _factory.Services.GetRequiredService<SsoAdminTokenService>().Token;
        var created = await client.SendAsync(Register(token));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var clientId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("client_id").GetString()!;
        // The id is expected to be derived from client_name: "Team Wiki" folded to teamwiki,
        // followed by a generated suffix.
        Assert.StartsWith("teamwiki-", clientId);

        // Reading the registration back uses the same bearer token and checks that both the RFC
        // 7591 field and the custom metadata were stored.
        using var read = new HttpRequestMessage(HttpMethod.Get, "/connect/register/" + clientId) { Headers = { Authorization = new("Bearer", token) } };
        var stored = await (await client.SendAsync(read)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("https://wiki.example.test/cb", stored.GetProperty("redirect_uris")[0].GetString());
        Assert.Equal("wiki", stored.GetProperty("metadata").GetProperty("melnevex_app_id").GetString());
    }

    [Fact]
    public void A_generated_admin_token_stays_out_of_appsettings_json_so_deleting_its_file_rotates_it()
    {
        // The token is written to a separate data folder under the factory root so that this test
        // does not touch the running host's token.
        var dataPath = Path.Combine(_factory.Root, "token-rotation");
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["MelneVex:DataPath"] = dataPath }).Build();
        // Constructing the service with no configured token makes it generate one and write it to
        // the data path.
        var token = new SsoAdminTokenService(NullLogger<SsoAdminTokenService>.Instance, config).Token;
        // The file must hold exactly the token, with nothing else, because that file is what the
        // next start reads back.
        Assert.Equal(token, File.ReadAllText(Path.Combine(dataPath, ".sso-admin-token")));
        // appsettings.json outranks the token file at the next start.
        Assert.DoesNotContain(token, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
    }
}
