/*
 * Audit log listing and export, data export then import, TOTP setup and verification, and a
 * passkey registered against its WebAuthn challenge and then used to sign in, through the
 * services and MediatR requests that the pages use.
 */
using System.Text.Json;
using MelneVex.Identity.Application.Audit.Commands;
using MelneVex.Identity.Application.Audit.Queries;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.Roles.Commands;
using MelneVex.Identity.Application.Roles.Queries.ListRoles;
using MelneVex.Identity.Application.Users.Commands.Mfa;
using MelneVex.Identity.Application.Users.Queries.ListUsers;
using MelneVex.Identity.Domain.Audit;
using MelneVex.Identity.Infrastructure.Persistence;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.EntityFrameworkCore.Models;
using OtpNet;

namespace MelneVex.Identity.Infrastructure.Tests;

public class DataAndSecurityJobsTests
{
    /// <summary>
    /// Three entries are written: two in the "auth" category for one email, and one in "admin" for
    /// another email whose details text holds double quotes.
    /// </summary>
    [Fact]
    public async Task Audit_logs_are_listed_newest_first_filtered_and_exported()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        await host.InScopeAsync(async sp =>
        {
            var repository = sp.GetRequiredService<IAuditLogRepository>();
            // The 5 ms pauses between adds space the entries apart in time, so newest-first order
            // among them is fixed rather than left to timestamps that might tie.
            await repository.AddAsync(AuditLog.Create("user.login", "auth", null, "ann@example.test", null, null, "ok", "127.0.0.1", "ua"), default);
            await Task.Delay(5);
            await repository.AddAsync(AuditLog.Create("role.create", "admin", null, "bo@example.test", "role", "r1", "made \"ops\"", null, null), default);
            await Task.Delay(5);
            await repository.AddAsync(AuditLog.Create("user.logout", "auth", null, "ann@example.test", null, null, null, null, null), default);
            // Nothing is stored until SaveChangesAsync runs; the scope's result is the save's
            // return value, which the test ignores.
            return await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        });

        // Both "auth" entries match, so TotalCount is 2, but PageSize 1 keeps only the first page.
        // Newest-first puts the later logout ahead of the login, so the single item is
        // "user.logout".
        var auth = await host.SendAsync(new ListAuditLogsQuery(Category: "auth", PageSize: 1));
        Assert.Equal(2, auth.TotalCount);
        Assert.Equal("user.logout", Assert.Single(auth.Items).Action);
        // The search term matches only the email on the role entry, so one item comes back and the
        // two "auth" entries are left out.
        var search = await host.SendAsync(new ListAuditLogsQuery(SearchTerm: "bo@"));
        Assert.Equal("role.create", Assert.Single(search.Items).Action);

        // With no format given the export is a JSON array, one element per matching entry. It is
        // parsed straight from the returned bytes, and the two "auth" entries give length 2.
        var json = await host.SendAsync(new ExportAuditLogsCommand(Category: "auth"));
        Assert.Equal(2, JsonDocument.Parse(json).RootElement.GetArrayLength());
        // The same command with Format "csv" returns bytes that are decoded as UTF-8 text. The
        // term "ops" matches inside the role entry's details.
        var csv = System.Text.Encoding.UTF8.GetString(await host.SendAsync(new ExportAuditLogsCommand(SearchTerm: "ops", Format: "csv")));
        // CSV quoting doubles each embedded quote and wraps the field in quotes, so the details
        // made "ops" must appear as "made ""ops""".
        Assert.Contains("\"made \"\"ops\"\"\"", csv);
    }

    [Fact]
    public async Task Exported_identity_data_imports_into_an_empty_database_only_with_the_issued_code()
    {
        await using var source = await IdentityTestHost.CreateAsync();
        // The source holds one user, one role whose description has an apostrophe, and one
        // OpenIddict client and scope. These are the rows that must survive the round trip.
        await UserJobsTests.CreateUserAsync(source, "ivan");
        await source.SendAsync(new CreateRoleCommand("readers", null, "quote's test"));
        await source.InScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IdentityDbContext>();
            // OpenIddict application and scope rows are added through the DbContext set directly,
            // not through a MediatR request.
            db.Set<OpenIddictEntityFrameworkCoreApplication>().Add(new() { ClientId = "ledger", ClientType = "confidential", RedirectUris = "[\"https://ledger.test/cb\"]" });
            db.Set<OpenIddictEntityFrameworkCoreScope>().Add(new() { Name = "ledger.api", DisplayName = "Ledger API" });
            return await db.SaveChangesAsync();
        });
        // The export is a SQL script in text form, and it must contain an insert into the users
        // table.
        var script = await source.InScopeAsync(sp => sp.GetRequiredService<IDataExportService>().ExportToSqlScriptAsync());
        Assert.Contains("INSERT INTO users", script);

        await using var target = await IdentityTestHost.CreateAsync();
        var result = await target.InScopeAsync(async sp =>
        {
            var import = sp.GetRequiredService<IDataImportService>();
            // The target database is empty. An import offered a code the service did not issue is
            // refused, and the script is not applied.
            var refused = await import.ImportFromSqlScriptAsync(script, "000000");
            Assert.False(refused.Success);
            // The code comes from GenerateConfirmationCode on the same service instance, in the
            // same scope, just before the import that uses it.
            return await import.ImportFromSqlScriptAsync(script, import.GenerateConfirmationCode());
        });
        // If the import fails, its message and each error are added to the assertion text so the
        // failing statement can be seen.
        Assert.True(result.Success, result.Message + string.Join("\n", result.Errors));
        // The script for this data runs as exactly four statements.
        Assert.Equal(4, result.StatementsExecuted);

        // The imported user and the role, whose apostrophe must come through unchanged, are read
        // back through the same queries the pages use.
        Assert.Equal("ivan", Assert.Single((await target.SendAsync(new ListUsersQuery())).Items).Username);
        Assert.Equal("quote's test", Assert.Single(await target.SendAsync(new ListRolesQuery())).Description);
        var clients = await target.InScopeAsync(sp => sp.GetRequiredService<IOpenIddictClientManagementService>().ListAllClientIdsAsync());
        // Exactly one client id, "ledger", must exist in the target after import.
        Assert.Equal(new[] { "ledger" }, clients);
    }

    [Fact]
    public async Task Backslashes_and_line_breaks_survive_export_and_import()
    {
        // The description mixes backslashes, an apostrophe, a semicolon and a line break. Each of
        // these must pass through the export's escaping and the import's statement handling and
        // still compare equal.
        const string description = "C:\\temp\\'s notes; see\nthe second line";
        await using var source = await IdentityTestHost.CreateAsync();
        await source.SendAsync(new CreateRoleCommand("paths", null, description));
        var script = await source.InScopeAsync(sp => sp.GetRequiredService<IDataExportService>().ExportToSqlScriptAsync());

        await using var target = await IdentityTestHost.CreateAsync();
        var result = await target.InScopeAsync(sp =>
        {
            var import = sp.GetRequiredService<IDataImportService>();
            return import.ImportFromSqlScriptAsync(script, import.GenerateConfirmationCode());
        });
        Assert.True(result.Success, result.Message + string.Join("\n", result.Errors));
        // One role must come back, and its description must equal the original character for
        // character.
        Assert.Equal(description, Assert.Single(await target.SendAsync(new ListRolesQuery())).Description);
    }

    [Fact]
    public async Task Totp_setup_is_enabled_only_with_a_current_code()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        var userId = await UserJobsTests.CreateUserAsync(host, "judy");

        // One scope, as one page circuit sends both requests.
        await host.InScopeAsync(async sp =>
        {
            var mediator = sp.GetRequiredService<IMediator>();
            var setup = await mediator.Send(new GenerateMfaSetupCommand(userId));
            // The authenticator URI puts the issuer label before the user's email, with "@"
            // percent-encoded as %40. The secret query value must equal the returned SecretKey.
            Assert.StartsWith("otpauth://totp/MelneVex:judy%40example.test?secret=" + setup.SecretKey, setup.AuthenticatorUri);

            // A code that does not match the secret leaves MFA off and reports failure.
            var wrong = await mediator.Send(new VerifyAndEnableMfaCommand(userId, "000000"));
            Assert.False(wrong.Success);

            // OtpNet's Totp, given the Base32-decoded secret and its defaults, computes the code
            // for the current time step, the same value an authenticator app would show.
            var code = new Totp(Base32Encoding.ToBytes(setup.SecretKey)).ComputeTotp();
            var enabled = await mediator.Send(new VerifyAndEnableMfaCommand(userId, code));
            Assert.True(enabled.Success);
            // Enabling MFA with a valid code returns ten recovery codes.
            Assert.Equal(10, enabled.RecoveryCodes.Count);
            return 0;
        });

        // A new scope reads the stored user, so the recovery code comes from the database and not
        // from the result of the enable request.
        var recovery = await host.InScopeAsync(async sp =>
            (await sp.GetRequiredService<MelneVex.Identity.Domain.Users.IUserRepository>()
                .GetByIdAsync(MelneVex.Identity.Domain.Users.UserId.From(userId)))!.RecoveryCodes[0]);
        Assert.True(await host.SendAsync(new VerifyMfaCodeCommand(userId, recovery)));
        // The same recovery code is accepted once and refused the second time, so a successful use
        // consumes it.
        Assert.False(await host.SendAsync(new VerifyMfaCodeCommand(userId, recovery)));
    }

    [Fact]
    public async Task Passkey_registers_against_the_issued_challenge_and_then_signs_in()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        var userId = await UserJobsTests.CreateUserAsync(host, "kim");
        // The delegate resolves IWebAuthnService from whichever scope each step runs in, so every
        // begin and complete call gets its own scope.
        var webAuthn = (Func<IServiceProvider, IWebAuthnService>)(sp => sp.GetRequiredService<IWebAuthnService>());
        using var passkey = new SoftwareAuthenticator();

        // The registration options carry the relying-party id, and here it must be "localhost".
        var challenge = await host.InScopeAsync(sp => webAuthn(sp).BeginRegistrationAsync(userId, "kim", "Kim"));
        using (var options = JsonDocument.Parse(challenge.OptionsJson))
            Assert.Equal("localhost", options.RootElement.GetProperty("rp").GetProperty("id").GetString());

        var other = await host.InScopeAsync(sp => webAuthn(sp).BeginRegistrationAsync(userId, "kim", "Kim"));
        // The authenticator's response is built for the first challenge but submitted with a newer
        // one. The mismatch makes registration fail.
        var stale = await host.InScopeAsync(sp => webAuthn(sp).CompleteRegistrationAsync(userId, "key", passkey.Register(challenge.Challenge), other.Challenge));
        Assert.False(stale.Success);
        // The same kind of response, checked against the challenge it was built for, registers the
        // key under the name "My key".
        var registered = await host.InScopeAsync(sp => webAuthn(sp).CompleteRegistrationAsync(userId, "My key", passkey.Register(challenge.Challenge), challenge.Challenge));
        Assert.True(registered.Success, registered.ErrorMessage);

        // A second registration excludes the key already held.
        var next = await host.InScopeAsync(sp => webAuthn(sp).BeginRegistrationAsync(userId, "kim", "Kim"));
        // The one key already registered is listed in excludeCredentials, so the same
        // authenticator cannot enroll twice.
        using (var options = JsonDocument.Parse(next.OptionsJson))
            Assert.Single(options.RootElement.GetProperty("excludeCredentials").EnumerateArray());

        var signInChallenge = await host.InScopeAsync(sp => webAuthn(sp).BeginAssertionAsync(userId));
        // The sign-in response is built for the assertion challenge and the user id. Completing it
        // must succeed and report that same user id.
        var signedIn = await host.InScopeAsync(sp => webAuthn(sp).CompleteAssertionAsync(passkey.SignIn(signInChallenge.Challenge, userId), signInChallenge.Challenge));
        Assert.True(signedIn.Success, signedIn.ErrorMessage);
        Assert.Equal(userId, signedIn.UserId);
    }
}
