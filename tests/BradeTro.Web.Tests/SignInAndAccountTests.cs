/*
 * Sign-in and the own account, through the console as it starts: a user signed in with a TOTP code
 * changes their password; the token endpoint's password grant refuses a wrong password; API keys
 * record who created them; a sign-in adds a session that /account/sessions lists; a profile save
 * is stored and read back; the reset page sets a password that then signs in and refuses a wrong
 * token; a security key registered on its page is stored with the authenticator's attestation; the
 * MFA setup page shows why a setup did not start; an external OpenID Connect provider's challenge
 * stays behind the social-login gate, and with the gate open its DynamicOidc scheme is found and
 * sends the browser to the provider; the Google button and handler follow one setting; an external
 * sign-in takes an existing account by email only when the provider marks the email verified; and
 * on PostgreSQL the connection count stays bounded over many requests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using BradeTro.Web.Components.Identity;
using BradeTro.Web.Services.Portal;
using Bunit;
using MediatR;
using MelneVex.Identity.Application.IdentityProviders.Commands;
using MelneVex.Identity.Application.Users.Commands.CreateUser;
using MelneVex.Identity.Application.Users.Commands.Mfa;
using MelneVex.Identity.Application.Users.Queries.GetUserById;
using MelneVex.Identity.Application.Users.Queries.GetUserForAuth;
using MelneVex.Identity.Application.WebAuthn.Queries;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Infrastructure.Persistence;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;

namespace BradeTro.Web.Tests;

/// <summary>
/// The tests share one started console and its data through the class fixture, so each test creates
/// its users under a name of its own and reads back only what it wrote.
/// </summary>
public sealed class SignInAndAccountTests : IClassFixture<ConsoleFactory>
{
    /// <summary>
    /// Every user that CreateUserAsync makes gets this password. SignedInAsync uses it by default,
    /// and the TOTP test checks that it stops passing once the password is changed.
    /// </summary>
    private const string Password = "Initial-Passw0rd!";
    private readonly ConsoleFactory _factory;

    public SignInAndAccountTests(ConsoleFactory factory) => _factory = factory;

    /// <summary>
    /// Each request runs in a fresh scope that is disposed when the call returns, so successive
    /// calls share no scoped services.
    /// </summary>
    private async Task<T> SendAsync<T>(IRequest<T> request)
    {
        using var scope = _factory.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ISender>().Send(request);
    }

    /// <summary>
    /// The name becomes the email's local part, and the sign-in helpers then pass that full email
    /// back to the login form.
    /// </summary>
    private Task<Guid> CreateUserAsync(string name) =>
        SendAsync(new CreateUserCommand($"{name}@mylan.test", name, Password, "First", "Last"));

    /// <summary>A client on the portal host after the password step of /account/login.</summary>
    private async Task<(HttpClient Client, HttpResponseMessage Response)> PasswordStepAsync(string email, string password, string? userAgent = null)
    {
        // Redirects are not followed, so callers can read the Location of the login POST. A target
        // of "/" means signed in; the second-factor page means a code is still due.
        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://apps.mylan.test"), AllowAutoRedirect = false });
        // Only the sessions test sets a user agent, so that its two sign-ins can be told apart on
        // the sessions page.
        if (userAgent is not null)
            client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        // The login page is fetched first so that its antiforgery field can be copied into the
        // POST. The returnUrl of "/" is what a completed sign-in redirects to.
        var response = await client.PostAsync("/account/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = StartTests.Token(await client.GetStringAsync("/account/login")),
            ["Email"] = email,
            ["Password"] = password,
            ["returnUrl"] = "/",
        }));
        // The client is returned along with the response because it carries the cookies set by
        // this step, which the second-factor POST needs.
        return (client, response);
    }

    private async Task<HttpClient> SignedInAsync(string email, string password = Password, string? userAgent = null)
    {
        var (client, response) = await PasswordStepAsync(email, password, userAgent);
        // This passes only for users without MFA. A user with TOTP enabled is redirected to the
        // second-factor page instead and fails here.
        Assert.Equal("/", response.Headers.Location?.ToString());
        return client;
    }

    [Fact]
    public async Task A_user_signed_in_with_a_totp_code_changes_their_password()
    {
        var id = await CreateUserAsync("totp-user");
        string secret;
        using (var scope = _factory.Services.CreateScope())
        {
            var sender = scope.ServiceProvider.GetRequiredService<ISender>();
            // The setup command creates the secret, and verifying a code derived from that secret
            // turns MFA on, so the password alone no longer completes a sign-in.
            secret = (await sender.Send(new GenerateMfaSetupCommand(id))).SecretKey;
            Assert.True((await sender.Send(new VerifyAndEnableMfaCommand(id, StartTests.CurrentCode(secret)))).Success);
        }

        var (client, passwordStep) = await PasswordStepAsync("totp-user@mylan.test", Password);
        // With MFA enabled, the correct password leads only to the second-factor page.
        Assert.Equal("/account/login-2fa", passwordStep.Headers.Location!.ToString());
        // The code form is built from the second-factor page fetched by the same client, and the
        // code is computed from the secret at the moment of posting.
        var signedIn = await client.PostAsync("/account/login-2fa",
            StartTests.CodeForm(await client.GetStringAsync("/account/login-2fa"), StartTests.CurrentCode(secret)));
        Assert.Equal(HttpStatusCode.Redirect, signedIn.StatusCode);

        // The change form is filled from its own page so that its antiforgery token matches this
        // signed-in client.
        var changed = await client.PostAsync("/ChangePassword", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = StartTests.Token(await client.GetStringAsync("/ChangePassword")),
            ["CurrentPassword"] = Password,
            ["NewPassword"] = "Changed-Passw0rd!",
            ["ConfirmPassword"] = "Changed-Passw0rd!",
        }));
        Assert.Contains("Password changed successfully!", await changed.Content.ReadAsStringAsync());

        // The new password passes the password step; the old one no longer does.
        Assert.Equal("/account/login-2fa", (await PasswordStepAsync("totp-user@mylan.test", "Changed-Passw0rd!")).Response.Headers.Location?.ToString());
        // A 200 here means the login page was rendered again rather than redirected, so the old
        // password was refused.
        Assert.Equal(HttpStatusCode.OK, (await PasswordStepAsync("totp-user@mylan.test", Password)).Response.StatusCode);
    }

    [Fact]
    public async Task The_password_grant_issues_tokens_only_for_the_right_password()
    {
        await CreateUserAsync("grant-user");
        // The client is registered as public, so the token request needs no secret. It is allowed
        // only the token endpoint and the password grant.
        using (var scope = _factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IOpenIddictApplicationManager>().CreateAsync(new OpenIddictApplicationDescriptor
            {
                ClientId = "password-grant-client",
                ClientType = OpenIddictConstants.ClientTypes.Public,
                Permissions = { OpenIddictConstants.Permissions.Endpoints.Token, OpenIddictConstants.Permissions.GrantTypes.Password },
            });
        using var client = _factory.CreateAdminClient();
        Task<HttpResponseMessage> TokenAsync(string password) => client.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["client_id"] = "password-grant-client",
            ["username"] = "grant-user@mylan.test",
            ["password"] = password,
        }));

        // The token endpoint answers a refused password grant with 400, as OAuth 2.0 does for an
        // invalid grant, and issues nothing.
        Assert.Equal(HttpStatusCode.BadRequest, (await TokenAsync("Not-the-Passw0rd!")).StatusCode);
        var issued = await TokenAsync(Password);
        Assert.Equal(HttpStatusCode.OK, issued.StatusCode);
        // Only the presence of an access token is checked, not its content.
        Assert.True((await issued.Content.ReadFromJsonAsync<JsonElement>()).TryGetProperty("access_token", out _));
    }

    [Fact]
    public async Task Api_keys_created_after_a_password_sign_in_record_their_creator()
    {
        using var admin = await SignedInAsync(DataSeeder.DefaultAdminEmail, _factory.LocalAdmin().Password);
        // Keys are created through two endpoints, the admin API and the portal API, both called
        // with the cookie from the password sign-in.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/ApiKeys", new { name = "creator-admin-key" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/portal/apikeys", new { name = "creator-portal-key" })).StatusCode);

        using var scope = _factory.Services.CreateScope();
        var keys = await scope.ServiceProvider.GetRequiredService<ApiKeyService>().ListAsync();
        // Each key stores "admin" as its creator, whichever endpoint created it.
        Assert.Equal("admin", keys.Single(k => k.Name == "creator-admin-key").CreatedBy);
        Assert.Equal("admin", keys.Single(k => k.Name == "creator-portal-key").CreatedBy);
    }

    [Fact]
    public async Task A_sign_in_adds_a_session_that_the_sessions_page_lists()
    {
        await CreateUserAsync("session-user");
        // The two clients differ only in user agent, so the sessions page can show each session's
        // browser.
        using var firefox = await SignedInAsync("session-user@mylan.test", userAgent: "Mozilla/5.0 (X11; Linux x86_64; rv:140.0) Gecko/20100101 Firefox/140.0");
        using var other = await SignedInAsync("session-user@mylan.test", userAgent: "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/140.0 Safari/537.36");

        // The page is fetched by the second client. The first session appears under its browser
        // name, while the caller's own session is shown as the current device, so its browser
        // label is absent.
        var page = await other.GetStringAsync("/account/sessions");
        Assert.Contains("Firefox Browser", page);
        Assert.DoesNotContain("Chrome Browser", page); // the page's own session shows as the current device
    }

    [Fact]
    public async Task A_profile_save_is_stored_and_read_back()
    {
        // The seeded identity admin edits their own profile; the save passes the admin-command
        // check that the circuit's request runs (its user is the signed-in admin).
        var id = (await SendAsync(new GetUserForAuthQuery(Email.Of(DataSeeder.DefaultAdminEmail))))!.Id;
        // Giving the identity an authentication type makes IsAuthenticated true. The Admin role is
        // what lets the admin-command check accept the save.
        var user = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, id.ToString()), new Claim(ClaimTypes.Role, "Admin")], "Cookies"));
        // The page renders in a scope of the console, as on a circuit, whose navigation manager
        // the circuit's start would initialize.
        await using var scope = _factory.Services.CreateAsyncScope();
        ((IHostEnvironmentNavigationManager)scope.ServiceProvider.GetRequiredService<NavigationManager>())
            .Initialize("https://admin.mylan.test/", "https://admin.mylan.test/account/profile");
        // Services that read the current user through IHttpContextAccessor get this principal.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = user };
        await using var context = new BunitContext();
        // Services that bUnit does not provide itself are taken from the console's scope, so the
        // page uses the real handlers and database.
        context.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        // In loose mode, JS calls that nothing has set up return default values instead of failing
        // the render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.AddAuthorization().SetAuthorized("admin").SetClaims([.. user.Claims]);

        var profile = context.Render<BradeTro.Web.Pages.Account.Profile>();
        // The form loads asynchronously, so the test waits until the inputs are rendered. The
        // first input is taken to be the first name.
        profile.WaitForAssertion(() => Assert.NotEmpty(profile.FindAll("input.mud-input-slot")));
        profile.FindAll("input.mud-input-slot")[0].Change("Renamed");
        profile.Find("form").Submit();

        // The expected message comes from the same localization service as the page's text, so the
        // assertion does not depend on the UI language.
        var updated = scope.ServiceProvider.GetRequiredService<ILocalizationService>()["ProfileUpdated"];
        profile.WaitForAssertion(() => Assert.Contains(updated, profile.Markup));
        // The stored value is read through a query in a separate scope rather than from the
        // rendered page.
        Assert.Equal("Renamed", (await SendAsync(new GetUserByIdQuery(id)))!.FirstName);
    }

    [Fact]
    public async Task The_reset_page_sets_a_password_that_then_signs_in_and_refuses_a_wrong_token()
    {
        await CreateUserAsync("reset-user");
        await using var scope = _factory.Services.CreateAsyncScope();
        // The token as ForgotPasswordCommand sets it (behind the e-mail licence gate), through the
        // user's own method.
        var users = scope.ServiceProvider.GetRequiredService<IUserRepository>();
        var user = (await users.GetByEmailAsync(Email.Of("reset-user@mylan.test")))!;
        // The token is generated on the user entity and saved through the unit of work, so the
        // stored user now holds it for the reset page to check.
        var token = user.GeneratePasswordResetToken();
        users.Update(user);
        await scope.ServiceProvider.GetRequiredService<MelneVex.Identity.Application.Common.Interfaces.IUnitOfWork>().SaveChangesAsync();

        await using var context = ConsoleFactory.PageContext(scope.ServiceProvider);
        var done = scope.ServiceProvider.GetRequiredService<ILocalizationService>()["PasswordResetDone"];
        // The wrong token is tried first, against the same stored user. The real token is then
        // used, and the sign-in at the end shows that only it took effect.
        foreach (var (given, expected) in new[] { ("wrong-token", "Invalid or expired reset token."), (token, done) })
        {
            // Navigating puts the token in the query string, where the page reads it when it
            // renders.
            context.Services.GetRequiredService<NavigationManager>().NavigateTo("/account/reset-password?token=" + given);
            var page = context.Render<BradeTro.Web.Pages.Account.ResetPassword>();
            // Every input gets the same value, so the new-password and confirmation fields match.
            foreach (var field in page.FindAll("input.mud-input-slot"))
                field.Change("Reset-Passw0rd!");
            page.Find("button").Click();
            page.WaitForAssertion(() => Assert.Contains(expected, page.Markup));
        }
        // SignedInAsync asserts the redirect to "/", which proves the reset password signs in.
        using var _ = await SignedInAsync("reset-user@mylan.test", "Reset-Passw0rd!");
    }

    [Fact]
    public async Task A_security_key_registered_on_its_page_is_stored()
    {
        var id = await CreateUserAsync("key-user");
        await using var scope = _factory.Services.CreateAsyncScope();
        await using var context = ConsoleFactory.PageContext(scope.ServiceProvider);
        context.AddAuthorization().SetAuthorized("key-user").SetClaims(new Claim("sub", id.ToString()), new Claim("name", "key-user"));
        // The edition gate shows its content; the browser's authenticator is the software key,
        // answering the challenge of the options that the page hands to the browser.
        context.ComponentFactories.AddStub<LicenseGate>(gate => gate.Get(g => g.ChildContent)!);
        using var passkey = new MelneVex.Identity.Infrastructure.Tests.SoftwareAuthenticator();
        // Parsing the options in the browser is faked, but the call still records the options
        // object that the page passed, including its challenge.
        context.JSInterop.SetupModule("PublicKeyCredential.parseCreationOptionsFromJSON", _ => true);
        // The toJSON result is left pending so that the test can answer it once it has read the
        // page's challenge.
        var toJson = context.JSInterop.SetupModule("navigator.credentials.create", _ => true).Setup<JsonElement>("toJSON");
        var loc = scope.ServiceProvider.GetRequiredService<ILocalizationService>();
        var page = ConsoleFactory.RenderWithDialogs<BradeTro.Web.Pages.Account.SecurityKeys>(context);

        // The click is retried until the button bearing the localized label has rendered.
        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == loc["RegisterNewKey"]).Click());
        page.WaitForAssertion(() => Assert.Single(context.JSInterop.Invocations["PublicKeyCredential.parseCreationOptionsFromJSON"]));
        var options = (JsonElement)context.JSInterop.Invocations["PublicKeyCredential.parseCreationOptionsFromJSON"][0].Arguments[0]!;
        // The challenge arrives base64url-encoded and is handed to the software key as standard
        // base64. The key's registration response then completes the pending toJSON call.
        toJson.SetResult(JsonSerializer.Deserialize<JsonElement>(passkey.Register(
            Convert.ToBase64String(System.Buffers.Text.Base64Url.DecodeFromChars(options.GetProperty("challenge").GetString())))));
        // After the credential is returned, a dialog asks for the key's name.
        page.WaitForAssertion(() => page.Find(".mud-dialog input").Change("Desk key"));
        page.FindAll("button").Single(b => b.TextContent.Trim() == loc["Register"]).Click();

        page.WaitForAssertion(() => Assert.Contains(loc["SecurityKeyRegistered"], page.Markup));
        // Exactly one credential is stored for the user, under the name typed into the dialog.
        Assert.Equal("Desk key", Assert.Single(await SendAsync(new GetWebAuthnCredentialsQuery(id))).Name);
    }

    [Fact]
    public async Task The_mfa_setup_page_shows_why_a_setup_did_not_start()
    {
        // A signed-in user whose account has since been deleted.
        var id = Guid.NewGuid();
        await using var scope = _factory.Services.CreateAsyncScope();
        await using var context = ConsoleFactory.PageContext(scope.ServiceProvider);
        context.AddAuthorization().SetAuthorized("gone-user").SetClaims(new Claim("sub", id.ToString()));
        var loc = scope.ServiceProvider.GetRequiredService<ILocalizationService>();
        var page = context.Render<BradeTro.Web.Pages.Account.MfaSetup>();

        page.FindAll("button").Single(b => b.TextContent.Trim() == loc["GenerateQrCode"]).Click();

        // The page shows the failure message from the setup attempt in its alert rather than
        // starting a setup.
        page.WaitForAssertion(() => Assert.Contains($"User with id '{id}' was not found.", page.Find(".mud-alert").TextContent));
    }

    [Fact]
    public async Task An_external_provider_challenge_stays_behind_the_social_login_gate()
    {
        // The provider is created enabled, but this fixture does not set the social-login switch
        // that SocialLoginConsoleFactory turns on.
        await SendAsync(new CreateExternalIdpCommand("gated", "Gated SSO", "oidc", "https://idp.mylan.test", "gated-client", "secret", null, null, true, null));
        using var client = _factory.CreateAdminClient();
        var response = await client.GetAsync("/external-login/challenge/gated");
        // The challenge never reaches the provider and instead returns to the login page with an
        // error code.
        Assert.Equal("/account/login?error=social_login_disabled", response.Headers.Location?.ToString());
    }
}

/// <summary>
/// The console with social login switched on (the configuration value its gate reads) and a
/// Google client id under the name that both the sign-in page and the handler read.
/// </summary>
public sealed class SocialLoginConsoleFactory : ConsoleFactory
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // Setting this to "true" opens the social-login gate that blocks external challenges on
        // the plain console.
        builder.UseSetting("Features:SocialLogin:Enabled", "true");
        // The login page and the Google handler both read this client id, so the button and the
        // challenge appear or vanish together.
        builder.UseSetting("Authentication:Google:ClientId", "google-client.test");
        builder.UseSetting("Authentication:Google:ClientSecret", "google-secret.test");
    }
}

public sealed class ExternalSignInTests : IClassFixture<SocialLoginConsoleFactory>
{
    private readonly SocialLoginConsoleFactory _factory;

    public ExternalSignInTests(SocialLoginConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task The_google_button_shows_and_its_challenge_goes_to_google()
    {
        using var client = _factory.CreateAdminClient();
        // The login page links to the Google challenge only because a client id is configured.
        Assert.Contains("/external-login/challenge/Google", await client.GetStringAsync("/account/login"));
        var challenge = await client.GetAsync("/external-login/challenge/Google");
        Assert.StartsWith("https://accounts.google.com/", challenge.Headers.Location!.ToString());
        // The configured client id is sent to Google in the challenge's query string.
        Assert.Contains("client_id=google-client.test", challenge.Headers.Location.Query);
    }

    [Fact]
    public async Task A_provider_created_after_the_start_gets_a_dynamic_oidc_scheme_that_challenges_it()
    {
        // A small stand-in provider on loopback answers the discovery request.
        var port = FreePort();
        var authority = $"http://127.0.0.1:{port}";
        using var provider = new HttpListener();
        provider.Prefixes.Add(authority + "/");
        provider.Start();
        _ = Task.Run(async () =>
        {
            var context = await provider.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new
            {
                issuer = authority,
                authorization_endpoint = authority + "/authorize",
            }));
            context.Response.Close();
        });

        // The provider is added only after the console has started, so its scheme has to be
        // created on demand.
        using (var scope = _factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ISender>().Send(new CreateExternalIdpCommand(
                "corp", "Corp SSO", "oidc", authority, "corp-client", "corp-secret", null, "openid;profile;email", true, null));

        using var client = _factory.CreateAdminClient();
        var challenge = await client.GetAsync("/external-login/challenge/corp");
        Assert.Equal(HttpStatusCode.Redirect, challenge.StatusCode);
        var location = challenge.Headers.Location!.ToString();
        Assert.StartsWith(authority + "/authorize?", location);
        Assert.Contains("client_id=corp-client", location);
        // The redirect URI is the console's callback path for this provider's key, URL-escaped in
        // the query string.
        Assert.Contains(Uri.EscapeDataString("https://admin.mylan.test/signin-oidc-corp"), location);

        // The scheme is named DynamicOidc- followed by the provider key and carries the display
        // name given at creation.
        var scheme = await _factory.Services.GetRequiredService<IAuthenticationSchemeProvider>().GetSchemeAsync("DynamicOidc-corp");
        Assert.Equal("Corp SSO", scheme?.DisplayName);
    }

    [Fact]
    public async Task An_external_sign_in_takes_an_existing_account_by_email_only_when_the_provider_verified_it()
    {
        using (var scope = _factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ISender>().Send(new CreateUserCommand("linked-user@mylan.test", "linked-user", "Initial-Passw0rd!", "First", "Last"));

        // The callback reads what the provider's handler stored in the external cookie.
        async Task<string?> CallbackAsync(params Claim[] extra)
        {
            // The ticket takes the form the provider's handler leaves behind: an external id, the
            // email, and the provider key in the .AuthScheme item.
            var ticket = new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(
                [new Claim(ClaimTypes.NameIdentifier, "corp-42"), new Claim(ClaimTypes.Email, "linked-user@mylan.test"), .. extra], "corp")),
                new AuthenticationProperties { Items = { [".AuthScheme"] = "corp" } }, "ExternalCookie");
            // The ticket is protected with the ExternalCookie scheme's own data format, so the
            // callback can read it as if the handler had written it.
            var cookie = _factory.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get("ExternalCookie").TicketDataFormat.Protect(ticket);
            using var client = _factory.CreateAdminClient();
            // The ticket is sent under the cookie name SSO.External, which the callback reads.
            client.DefaultRequestHeaders.Add("Cookie", "SSO.External=" + cookie);
            return (await client.GetAsync("/external-login/callback")).Headers.Location?.ToString();
        }

        // Without email_verified, the callback refuses to attach the external login to the account
        // that has the same email.
        Assert.Equal("/account/login?error=email_not_verified", await CallbackAsync());
        // With the email marked verified, the external login is linked to the existing account and
        // signed in.
        Assert.Equal("/", await CallbackAsync(new Claim("email_verified", "true")));
        // Linked now, the same external login signs in again without the claim.
        Assert.Equal("/", await CallbackAsync());
    }

    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public sealed class PostgresConnectionTests : IClassFixture<PostgresConsoleFactory>
{
    private readonly PostgresConsoleFactory _factory;

    public PostgresConnectionTests(PostgresConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task On_postgresql_the_connection_count_stays_bounded_over_many_requests()
    {
        // The test passes without checking anything when no PostgreSQL server is configured.
        if (PostgresConsoleFactory.Server is null) return;

        using var admin = await _factory.AdminAsync();
        // There are 150 authenticated requests, each touching the database, so a connection left
        // open per request would show up in the count.
        for (var i = 0; i < 150; i++)
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/ApiKeys")).StatusCode);

        // The database name comes from the running console's own connection string, so only that
        // database's sessions are counted.
        var database = new Npgsql.NpgsqlConnectionStringBuilder(
            _factory.Services.GetRequiredService<IConfiguration>().GetConnectionString("DefaultConnection")).Database;
        await using var conn = new Npgsql.NpgsqlConnection(PostgresConsoleFactory.Server);
        await conn.OpenAsync();
        await using var count = new Npgsql.NpgsqlCommand("SELECT count(*) FROM pg_stat_activity WHERE datname = @db", conn);
        count.Parameters.AddWithValue("db", database!);
        // After the requests, the sessions that pg_stat_activity shows on the console's database
        // must number between 1 and 20.
        Assert.InRange((long)(await count.ExecuteScalarAsync())!, 1, 20);
    }
}
