/*
 * The program started in-process: it serves /health, publishes the OpenID discovery document,
 * lets the first-run admin sign in locally and refuses a wrong password, lets a user with
 * two-factor sign in with a password and the current authenticator code (a wrong code is
 * refused), answers a request that fails with the error page and its request id, and with its
 * database unreachable it sends requests to /setup. After setup is complete the sign-in page
 * answers on the admin and SSO hosts, a signed-in browser is sent to /setup while the database is
 * unreachable (from the SSO host to the admin host's), and a portal user refused an admin
 * endpoint lands on an access-denied page that answers. In the setup wizard, a database field
 * edited after a passed connection test asks for a new test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bunit;
using BradeTro.Web.Components.Pages.Auth.Wizard;
using BradeTro.Web.Services.Portal;
using MediatR;
using MelneVex.Identity.Application.Users.Commands.Mfa;
using MelneVex.Identity.Application.Users.Queries.GetUserForAuth;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OtpNet;

namespace BradeTro.Web.Tests;

/// <summary>
/// Tests run the program in-process through fixture factories. StartTests and DegradedStartTests
/// each get one factory instance from xUnit's class fixture, shared by all tests of the class.
/// State a test leaves in it, such as two-factor turned on for the seeded admin, persists for the
/// class's other tests, whose order xUnit does not fix. CompletedSetupTests builds and disposes its
/// own factories with SetupComplete set. The static helpers at the end of StartTests build form
/// bodies, read the antiforgery token out of rendered HTML and compute authenticator codes, and
/// PostgresStartTests reuses Form.
/// </summary>
public sealed class StartTests : IClassFixture<ConsoleFactory>
{
    private readonly ConsoleFactory _factory;

    public StartTests(ConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task Health_answers_ok()
    {
        using var client = _factory.CreateAdminClient();
        var response = await client.GetAsync("/health");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The quotes are part of the match, so the body must hold the JSON string "ok", not just
        // the letters inside some other word such as "token".
        Assert.Contains("\"ok\"", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Discovery_document_lists_the_endpoints()
    {
        using var client = _factory.CreateAdminClient();
        var response = await client.GetAsync("/.well-known/openid-configuration");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var expected = new Dictionary<string, string>
        {
            ["authorization_endpoint"] = "/connect/authorize",
            ["token_endpoint"] = "/connect/token",
            ["userinfo_endpoint"] = "/connect/userinfo",
            ["end_session_endpoint"] = "/connect/logout",
        };
        // GetProperty throws when a name is absent, so a missing endpoint fails the test as surely
        // as a wrong path.
        foreach (var (name, path) in expected)
            Assert.EndsWith(path, doc.RootElement.GetProperty(name).GetString());
    }

    [Fact]
    public async Task First_run_admin_signs_in_and_a_wrong_password_is_refused()
    {
        var (username, password) = _factory.LocalAdmin();

        using var wrong = _factory.CreateAdminClient();
        // Appending "x" always yields a password that differs from the right one. The refusal
        // comes back as a redirect with error=local_invalid in its query, not as an error status.
        var refused = await wrong.PostAsync("/auth/local-login", Form(username, password + "x"));
        Assert.Equal(HttpStatusCode.Redirect, refused.StatusCode);
        Assert.Contains("error=local_invalid", refused.Headers.Location!.ToString());

        // A fresh client makes sure no cookie from the refused attempt is carried into the
        // successful one.
        using var client = _factory.CreateAdminClient();
        var signedIn = await client.PostAsync("/auth/local-login", Form(username, password));
        Assert.Equal(HttpStatusCode.Redirect, signedIn.StatusCode);
        Assert.Equal("/", signedIn.Headers.Location!.ToString());
        // Only the presence of a Set-Cookie header is checked here, not the cookie's name or
        // value.
        Assert.True(signedIn.Headers.Contains("Set-Cookie"));
    }

    [Fact]
    public async Task Password_sign_in_with_two_factor_takes_the_current_code_and_refuses_a_wrong_one()
    {
        // The identity admin turns two-factor on through the app's own commands.
        string secret;
        // ISender is taken from a scope so any scoped services its handlers depend on live only
        // for this block.
        using (var scope = _factory.Services.CreateScope())
        {
            var sender = scope.ServiceProvider.GetRequiredService<ISender>();
            // The query result is nullable and is forced non-null; the seeded default admin must
            // exist, or user.Id throws.
            var user = (await sender.Send(new GetUserForAuthQuery(Email.Of(DataSeeder.DefaultAdminEmail))))!;
            // The secret is kept so the same key can produce codes both for enabling here and for
            // the sign-in below; enabling succeeds only with a code that is valid now.
            secret = (await sender.Send(new GenerateMfaSetupCommand(user.Id))).SecretKey;
            Assert.True((await sender.Send(new VerifyAndEnableMfaCommand(user.Id, CurrentCode(secret)))).Success);
        }

        // Password sign-in at the Razor login page leaves only the pending cookie and sends the
        // browser on to the two-factor page, which renders statically with its code form.
        using var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://apps.mylan.test"), AllowAutoRedirect = false });
        // The dictionary initializer runs the GET of /account/login before PostAsync is called.
        // The antiforgery cookie from that GET is therefore held by the client and matches the
        // token that is posted.
        var signIn = await client.PostAsync("/account/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = Token(await client.GetStringAsync("/account/login")),
            ["Email"] = DataSeeder.DefaultAdminEmail,
            ["Password"] = _factory.LocalAdmin().Password,
            ["returnUrl"] = "/",
        }));
        // With AllowAutoRedirect off, the response is the redirect itself, so its Location can be
        // compared exactly.
        Assert.Equal("/account/login-2fa", signIn.Headers.Location!.ToString());
        // No MelneVex.Auth cookie may be set yet: the full sign-in cookie must wait for a valid
        // code.
        Assert.DoesNotContain(SetCookies(signIn), c => c.StartsWith("MelneVex.Auth="));
        // The two-factor page is fetched once, and its antiforgery token serves both code posts
        // below.
        var form = await client.GetStringAsync("/account/login-2fa");

        var wrong = await client.PostAsync("/account/login-2fa", CodeForm(form, "000000"));
        // A refused code re-renders the page with 200 and the Code field again, instead of
        // redirecting.
        Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
        Assert.Contains("name=\"Code\"", await wrong.Content.ReadAsStringAsync());
        Assert.DoesNotContain(SetCookies(wrong), c => c.StartsWith("MelneVex.Auth="));

        // The code is computed again at this moment, not reused from enabling, because the time
        // step may have moved on since then.
        var right = await client.PostAsync("/account/login-2fa", CodeForm(form, CurrentCode(secret)));
        Assert.Equal(HttpStatusCode.Redirect, right.StatusCode);
        // Only the path is compared, so the scheme and host in the Location do not matter.
        Assert.Equal("/", right.Headers.Location!.AbsolutePath);
        Assert.Contains(SetCookies(right), c => c.StartsWith("MelneVex.Auth="));
    }

    [Fact]
    public async Task A_setup_database_field_edited_after_a_passed_test_asks_for_a_new_test()
    {
        await using var services = _factory.Services.CreateAsyncScope();
        await using var context = ConsoleFactory.PageContext(services.ServiceProvider);
        // The state starts as if a connection test had already passed, which is why IsValid is
        // expected to be true before any edit.
        var state = new SetupWizardState { DbChoice = "external", ExtHost = "db1", ExtDatabase = "apps", ExtUsername = "app", ExtTest = SetupWizardState.TestStatus.Success };
        var page = context.Render(builder =>
        {
            // The provider is rendered as a sibling before the step, so MudBlazor components
            // inside the step that need a popover provider find one in the tree.
            builder.OpenComponent<MudBlazor.MudPopoverProvider>(0);
            builder.CloseComponent();
            builder.OpenComponent<DatabaseStep>(1);
            builder.AddComponentParameter(2, "State", state);
            builder.AddComponentParameter(3, "Loc", services.ServiceProvider.GetRequiredService<ILocalizationService>());
            builder.AddComponentParameter(4, "ServiceProvider", services.ServiceProvider);
            builder.CloseComponent();
        });
        var step = page.FindComponent<DatabaseStep>();
        Assert.True(step.Instance.IsValid);

        // This finds the input showing host "db1" and fires an input event with "db2", as a user
        // typing would. The edit alone, with no new test, must turn IsValid false.
        step.Find("input[value='db1']").Input("db2");

        Assert.False(step.Instance.IsValid);
    }

    [Fact]
    public async Task A_request_that_fails_answers_the_error_page_with_its_request_id()
    {
        // Adding a PostgreSQL instance that refuses the connection throws in the endpoint.
        using var admin = await _factory.AdminAsync();
        var failed = await admin.PostAsJsonAsync("/api/postgres/instances", new { name = "pg", host = "127.0.0.1", port = 1, adminUser = "postgres", adminPassword = "x" });
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        // The pattern accepts lowercase hex digits and hyphens of any length inside the code tag
        // of the error page's Request ID line.
        Assert.Matches("Request ID:</strong> <code>[0-9a-f-]+</code>", await failed.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Gives an empty sequence when the header is absent, so DoesNotContain passes and Contains
    /// fails instead of throwing.
    /// </summary>
    private static IEnumerable<string> SetCookies(HttpResponseMessage response) =>
        response.Headers.TryGetValues("Set-Cookie", out var cookies) ? cookies : [];

    /// <summary>
    /// Decodes the Base32 secret and computes the code for the current time with OtpNet's defaults:
    /// a 30-second step, six digits and SHA-1.
    /// </summary>
    internal static string CurrentCode(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

    /// <summary>
    /// Takes the first token input whose name attribute comes before its value in the same tag;
    /// when nothing matches, Groups[1].Value is an empty string.
    /// </summary>
    internal static string Token(string html) =>
        Regex.Match(html, "name=\"__RequestVerificationToken\"[^>]*value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>
    /// "_handler" names the form that Blazor's static form handling should bind, here the page's
    /// "mfaCode" form.
    /// </summary>
    internal static FormUrlEncodedContent CodeForm(string html, string code) => new(new Dictionary<string, string>
    {
        ["__RequestVerificationToken"] = Token(html),
        ["_handler"] = "mfaCode",
        ["Code"] = code,
    });

    internal static FormUrlEncodedContent Form(string username, string password) => new(FormFields(username, password));

    /// <summary>
    /// returnUrl "/" is why a successful local sign-in redirects to "/", as the assertions in
    /// StartTests and PostgresStartTests expect.
    /// </summary>
    internal static Dictionary<string, string> FormFields(string username, string password) => new()
    {
        ["localUsername"] = username,
        ["localPassword"] = password,
        ["returnUrl"] = "/",
    };
}

/// <summary>
/// A separate class fixture builds the factory with the unreachable database once for this class,
/// so it never shares a host with the healthy factory.
/// </summary>
public sealed class DegradedStartTests : IClassFixture<DegradedConsoleFactory>
{
    private readonly DegradedConsoleFactory _factory;

    public DegradedStartTests(DegradedConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task Unreachable_database_redirects_to_setup_and_health_still_answers()
    {
        using var client = _factory.CreateAdminClient();
        var page = await client.GetAsync("/account/login");
        // The sign-in page is answered with a redirect to /setup, while /health is not redirected
        // and still returns 200 without a database.
        Assert.Equal(HttpStatusCode.Redirect, page.StatusCode);
        Assert.Equal("/setup", page.Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/health")).StatusCode);
    }
}

/// <summary>
/// There is no class fixture here: each test builds its factories with SetupComplete set and
/// disposes them through using, so the setting cannot reach any other test.
/// </summary>
public sealed class CompletedSetupTests
{
    [Fact]
    public async Task After_setup_sign_in_answers_on_the_admin_and_sso_hosts_and_degraded_mode_sends_a_signed_in_browser_to_setup()
    {
        // The first using block disposes the healthy factory before the degraded one is built in
        // the second block.
        using (var factory = new ConsoleFactory { SetupComplete = true })
        {
            // Each pair is a host and a path that needs sign-in. Redirects are followed, so
            // RequestMessage.RequestUri holds the URL where the browser finally landed.
            foreach (var (host, path) in new[] { ("admin.mylan.test", "/admin/users"), ("sso.mylan.test", "/") })
            {
                using var client = factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://" + host) });
                var page = await client.GetAsync(path);
                Assert.Equal(HttpStatusCode.OK, page.StatusCode);
                // GetLeftPart with UriPartial.Path drops any query, such as a return address,
                // before the compare.
                Assert.Equal("https://" + host + "/account/login", page.RequestMessage!.RequestUri!.GetLeftPart(UriPartial.Path));
                Assert.Contains("name=\"Password\"", await page.Content.ReadAsStringAsync());
            }

            // The two-factor step answers on the SSO host, where the sign-in page sends a user with
            // a pending cookie.
            var pending = factory.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get("SSO.MfaPending");
            using var sso = factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://sso.mylan.test") });
            // The pending scheme's options are read from the running host, so the ticket is
            // protected with that host's keys and the console can unprotect it. A ticket carrying
            // only a random sub claim is enough for the page to render its code form.
            sso.DefaultRequestHeaders.Add("Cookie", "SSO.MfaPending=" + pending.TicketDataFormat.Protect(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity([new Claim("sub", Guid.NewGuid().ToString())], "SSO.MfaPending")), "SSO.MfaPending")));
            Assert.Contains("name=\"Code\"", await sso.GetStringAsync("/account/login-2fa"));
        }

        using (var factory = new DegradedConsoleFactory { SetupComplete = true })
        {
            // The cookie the sign-in page writes, protected with this console's keys.
            var cookie = factory.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get(CookieAuthenticationDefaults.AuthenticationScheme);
            var identity = new ClaimsIdentity([new Claim("name", "admin"), new Claim("email", DataSeeder.DefaultAdminEmail)], CookieAuthenticationDefaults.AuthenticationScheme);
            using var client = factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://" + ConsoleFactory.AdminHost) });
            // The cookie name is taken from the options, so the header matches whatever name the
            // console configures for the default cookie scheme.
            client.DefaultRequestHeaders.Add("Cookie", cookie.Cookie.Name + "=" + cookie.TicketDataFormat.Protect(new AuthenticationTicket(new ClaimsPrincipal(identity), CookieAuthenticationDefaults.AuthenticationScheme)));
            var page = await client.GetAsync("/admin/users");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            // Redirects are followed, so a 200 whose final path is /setup shows the signed-in
            // browser was sent to setup instead of to /admin/users.
            Assert.Equal("/setup", page.RequestMessage!.RequestUri!.AbsolutePath);

            // The SSO host, where /setup does not answer after setup, sends the browser there too.
            using var sso = factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://sso.mylan.test") });
            var setup = await sso.GetAsync("/");
            Assert.Equal(HttpStatusCode.OK, setup.StatusCode);
            // The final URL is on the admin host, which shows that the redirect from the SSO host
            // crossed hosts.
            Assert.Equal("https://" + ConsoleFactory.AdminHost + "/setup", setup.RequestMessage!.RequestUri!.GetLeftPart(UriPartial.Path));
        }
    }

    [Fact]
    public async Task After_setup_a_portal_user_refused_an_admin_endpoint_lands_on_an_access_denied_page_that_answers()
    {
        using var factory = new ConsoleFactory { SetupComplete = true };
        var cookie = factory.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get(CookieAuthenticationDefaults.AuthenticationScheme);
        // The identity has a NameIdentifier and a name but no role or permission claim, so it is
        // signed in yet lacks admin rights.
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, Guid.NewGuid().ToString()), new Claim("name", "nora")], CookieAuthenticationDefaults.AuthenticationScheme);
        var header = cookie.Cookie.Name + "=" + cookie.TicketDataFormat.Protect(new AuthenticationTicket(new ClaimsPrincipal(identity), CookieAuthenticationDefaults.AuthenticationScheme));
        // Redirects are off so the refusal's redirect can be seen and its target inspected.
        using var apps = factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://apps.mylan.test"), AllowAutoRedirect = false });
        apps.DefaultRequestHeaders.Add("Cookie", header);
        var refused = await apps.GetAsync("/api/metrics/oidc/authorize");
        // A signed-in caller without rights is answered by the cookie scheme's forbid handling,
        // which is a redirect to the access-denied page, not a 403.
        Assert.Equal(HttpStatusCode.Redirect, refused.StatusCode);

        var target = refused.Headers.Location!;
        // The target may be on another host, so a client is built for its scheme and authority,
        // and the same cookie is sent so the page sees the same user.
        using var next = factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri(target.GetLeftPart(UriPartial.Authority)), AllowAutoRedirect = false });
        next.DefaultRequestHeaders.Add("Cookie", header);
        // PathAndQuery keeps any query that the redirect put on the access-denied address.
        var page = await next.GetAsync(target.PathAndQuery);
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("Access Denied", await page.Content.ReadAsStringAsync());
    }
}

/// <summary>
/// This class gets its own factory for the PostgreSQL run, built once and shared by the tests of
/// this class.
/// </summary>
public sealed class PostgresStartTests : IClassFixture<PostgresConsoleFactory>
{
    private readonly PostgresConsoleFactory _factory;

    public PostgresStartTests(PostgresConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task On_postgresql_the_start_migrates_seeds_and_the_first_run_admin_signs_in()
    {
        // When PostgresConsoleFactory.Server is null, the test returns at once and asserts
        // nothing.
        if (PostgresConsoleFactory.Server is null) return;

        using var client = _factory.CreateAdminClient();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/health")).StatusCode);
        var (username, password) = _factory.LocalAdmin();
        var signedIn = await client.PostAsync("/auth/local-login", StartTests.Form(username, password));
        Assert.Equal("/", signedIn.Headers.Location!.ToString());
        // A 200 from /api/ApiKeys after the sign-in shows the seeded admin exists and the sign-in
        // cookie reached the next request.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/ApiKeys")).StatusCode);
    }
}
