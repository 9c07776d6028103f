/*
 * One test a page group of the admin console: every page of the group opens for the signed-in
 * admin (the prerender runs its initialisation against the real services and database, so a
 * page that throws answers 500 or the error boundary's error UI), and where the group's pages
 * list stored records, a record written first shows up on its page. Plus the sign-in page
 * refusing an empty password, the API resource form refusing a name outside its pattern, the
 * audit log search starting at page 1, the infra inventory reporting a recorded NATS user that
 * the users conf lacks as missing, bulk creation following its deactivated switch and the
 * storage page asking for a restart after a save.
 */
using System.Net;
using System.Text.RegularExpressions;
using Bunit;
using BradeTro.Web.Components.Pages.Admin.Jobs;
using BradeTro.Web.Services.Portal;
using MediatR;
using MelneVex.Identity.Application.ApiResources.Queries;
using MelneVex.Identity.Application.Departments.Commands.CreateDepartment;
using MelneVex.Identity.Application.Users.Queries.GetUserById;
using MelneVex.Identity.Domain.Audit;
using MelneVex.Identity.Infrastructure.Persistence;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using MelneVex.Platform.Services.Services;
using MelneVex.Platform.Services.Services.InfraInventory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PlatformAudit = MelneVex.Platform.Domain.Interfaces.IAuditLogService;

namespace BradeTro.Web.Tests;

/// <summary>
/// All tests here share one started console through the class fixture, so records written by one
/// test stay in the database for the others, and each test writes names of its own
/// (Dept-Pages-Test, pages-test-app, BookmarkPagesTest) to find its record again.
/// </summary>
public sealed class PageGroupTests : IClassFixture<ConsoleFactory>
{
    private readonly ConsoleFactory _factory;

    public PageGroupTests(ConsoleFactory factory) => _factory = factory;

    /// <summary>
    /// Signs in once through AdminAsync, then requests each route in turn on that client. The
    /// client does not follow redirects, so a page that sends the admin to sign-in answers 302 and
    /// fails here. The message names the first route that broke and its status code.
    /// </summary>
    private async Task OpensAsync(params string[] routes)
    {
        using var client = await _factory.AdminAsync();
        foreach (var route in routes)
        {
            var response = await client.GetAsync(route);
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{route} answered {(int)response.StatusCode}");
            // A prerendered page whose initialisation throws can still answer 200 when the error
            // boundary catches it, so the markup is searched for the boundary's class as well.
            Assert.DoesNotContain("blazor-error-boundary", await response.Content.ReadAsStringAsync());
        }
    }

    /// <summary>
    /// Runs the same checks as OpensAsync for one route with a fresh signed-in client, and returns
    /// the body so the caller can look for the record it stored first.
    /// </summary>
    private async Task<string> PageAsync(string route)
    {
        using var client = await _factory.AdminAsync();
        var response = await client.GetAsync(route);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Content.ReadAsStringAsync();
        Assert.DoesNotContain("blazor-error-boundary", body);
        return body;
    }

    /// <summary>
    /// Each action gets its own scope, so scoped services such as the DbContexts and ISender are
    /// disposed after the action's task completes, before the pages are requested.
    /// </summary>
    private async Task WithScopeAsync(Func<IServiceProvider, Task> action)
    {
        using var scope = _factory.Services.CreateScope();
        await action(scope.ServiceProvider);
    }

    [Fact]
    public async Task Identity_admin_pages_open_and_list_a_stored_department()
    {
        // The department is created through the mediator, so the list page must show a record that
        // went through the real command pipeline.
        await WithScopeAsync(sp => sp.GetRequiredService<ISender>().Send(new CreateDepartmentCommand("Dept-Pages-Test", null, "made by the page tests")));
        Assert.Contains("Dept-Pages-Test", await PageAsync("/admin/departments"));
        var users = await PageAsync("/admin/users");
        // The English label must appear and its key name must not, so a label that renders as its
        // raw key fails the test.
        Assert.Contains("Bulk create users", users);
        Assert.DoesNotContain("BulkCreateUsersTitle", users);
        await OpensAsync("/admin/users", "/admin/users/create", "/admin/users/bulk-create", "/admin/roles", "/admin/roles/create", "/admin/access-groups",
            "/admin/api-resources", "/admin/api-scopes", "/admin/identity-providers", "/admin/audit-logs", "/admin/data-management",
            "/admin/settings/rate-limiting", "/admin/sso/connected-apps", "/admin/sso/scopes", "/task-center", "/task-center/add-client");
    }

    [Fact]
    public async Task The_api_resource_form_sends_no_name_outside_its_pattern()
    {
        // The page and the later ISender query resolve from this one scope, as on a circuit.
        await using var scope = _factory.Services.CreateAsyncScope();
        await using var context = ConsoleFactory.PageContext(scope.ServiceProvider);
        var page = context.Render<BradeTro.Web.Pages.Identity.ApiResources.Create>();
        // The test relies on the first input being the name field and the last button sending the
        // form. The space in "bad name-api" breaks the pattern.
        page.FindAll("input")[0].Change("bad name-api");
        page.FindAll("button").Last().Click();
        page.WaitForAssertion(() => Assert.Contains("Name can only contain letters", page.Markup));
        // The validation message alone does not prove nothing was sent, so the stored resources
        // are also checked for the refused name.
        Assert.DoesNotContain(await scope.ServiceProvider.GetRequiredService<ISender>().Send(new ListApiResourcesQuery()), r => r.Name == "bad name-api");
    }

    [Fact]
    public async Task Bulk_created_users_with_the_deactivated_switch_turned_off_are_active()
    {
        await using var scope = _factory.Services.CreateAsyncScope();
        await using var context = ConsoleFactory.PageContext(scope.ServiceProvider);
        var page = context.Render<BradeTro.Web.Pages.Identity.Users.BulkCreate>();
        // One line of input yields one user. The switch is then set to false before the form is
        // sent.
        page.Find("textarea").Change("bulk.active@mylan.test, Bea, Active");
        page.Find(".mud-switch input").Change(false);
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Create users").Click();

        // For an href such as /admin/users/<id>/edit, Split('/') gives "", admin, users, <id> and
        // edit, so element 3 is the new user's id.
        var edit = page.WaitForElement("a[href$='/edit']").GetAttribute("href")!;
        var user = await scope.ServiceProvider.GetRequiredService<ISender>().Send(new GetUserByIdQuery(Guid.Parse(edit.Split('/')[3])));
        Assert.True(user!.IsActive);
    }

    [Fact]
    public async Task The_audit_log_search_from_a_later_page_shows_its_match()
    {
        await using var scope = _factory.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<IdentityDbContext>();
        // Fifty-one filler entries and then one needle entry make 52 rows, enough for the pager to
        // offer a second page.
        foreach (var email in Enumerable.Repeat("filler@mylan.test", 51).Append("needle@mylan.test"))
            db.AuditLogs.Add(AuditLog.Create("test.entry", "Test", null, email, null, null, null, null, null));
        await db.SaveChangesAsync();
        // The Next and Search buttons are found by their localized text, so the test reads the
        // same strings the page renders.
        var loc = scope.ServiceProvider.GetRequiredService<ILocalizationService>();
        await using var context = ConsoleFactory.PageContext(scope.ServiceProvider);
        // MudBlazor popovers need a popover provider in the render tree, as the console's layout
        // holds one.
        var page = context.Render(builder =>
        {
            builder.OpenComponent<MudBlazor.MudPopoverProvider>(0);
            builder.CloseComponent();
            builder.OpenComponent<BradeTro.Web.Pages.Identity.AuditLogs.Index>(1);
            builder.CloseComponent();
        });
        // WaitForAssertion retries until the first page has loaded and the Next button exists,
        // then clicks it.
        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == loc["Next"]).Click());
        page.WaitForAssertion(() => Assert.Contains("Page 2 of", page.Markup));
        // Only the needle entry matches "needle@", so the result fits on one page. A search that
        // stayed on page 2 would list no rows, and the assertion below would time out.
        page.Find("input[placeholder='Search actor email...']").Change("needle@");
        page.FindAll("button").Single(b => b.TextContent.Trim() == loc["Search"]).Click();
        page.WaitForAssertion(() => Assert.Contains("needle@mylan.test", page.Markup));
    }

    [Fact]
    public async Task Account_pages_open()
    {
        await OpensAsync("/account/profile", "/account/change-password", "/account/forgot-password", "/account/verify-email",
            "/account/mfa-setup", "/account/security-keys", "/account/sessions", "/profile");
    }

    [Fact]
    public async Task App_and_container_pages_open_and_list_a_stored_external_app()
    {
        await WithScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<MelneVexDbContext>();
            // ListenPort and the subdomain are set so the stored app is complete enough for the
            // list page to render it.
            db.ExternalApps.Add(new ExternalApp { Slug = "pages-test-app", Name = "PagesTestApp", Subdomain = "pagestest", BaseDomain = "mylan.test", ListenPort = 8099 });
            await db.SaveChangesAsync();
        });
        Assert.Contains("PagesTestApp", await PageAsync("/external-apps"));
        await OpensAsync("/admin/apps", "/containers", "/containers/pagestest/logs", "/admin/images", "/admin/jobs", "/admin/app-backup/targets");
    }

    [Fact]
    public async Task A_job_page_navigated_to_another_job_shows_that_job()
    {
        await using var services = _factory.Services.CreateAsyncScope();
        var db = services.ServiceProvider.GetRequiredService<MelneVexDbContext>();
        // Two jobs whose error messages differ show which job the page is displaying.
        var first = new DeploymentJob { CommandType = "INSTALL_APP_ASYNC", Status = "Failed", ErrorMessage = "first-job-error" };
        var second = new DeploymentJob { CommandType = "INSTALL_APP_ASYNC", Status = "Failed", ErrorMessage = "second-job-error" };
        db.DeploymentJobs.AddRange(first, second);
        await db.SaveChangesAsync();
        await using var context = ConsoleFactory.PageContext(services.ServiceProvider);

        var page = context.Render<InstallJobDetail>(p => p.Add(x => x.JobId, first.Id));
        page.WaitForAssertion(() => Assert.Contains("first-job-error", page.Markup));
        // The same component instance gets a new JobId. The second message appears only if the
        // page reloads on a parameter change, not just on first initialisation.
        page.Render(p => p.Add(x => x.JobId, second.Id));

        page.WaitForAssertion(() => Assert.Contains("second-job-error", page.Markup));
    }

    [Fact]
    public async Task Infrastructure_pages_open()
    {
        await OpensAsync("/native/infrastructure", "/admin/infra", "/admin/infra/storage", "/admin/infra/inventory",
            "/admin/infra/provision/postgres", "/infrastructure", "/infrastructure/promote-postgres", "/storage", "/admin/instance-operations");
    }

    [Fact]
    public async Task Inventory_shows_a_recorded_nats_user_that_the_users_conf_lacks_as_missing()
    {
        // A separate data folder under Root, not the console's DataPath, holds this test's
        // registry and NATS conf. Only the services built below read it.
        var data = Path.Combine(_factory.Root, "inventory-data");
        Directory.CreateDirectory(Path.Combine(data, "config"));
        // The registry declares NATS on port 4222, so the inventory has a NATS service to report.
        await File.WriteAllTextAsync(Path.Combine(data, "config", "infra-registry.json"), "{\"nats\":{\"port\":4222}}");
        Directory.CreateDirectory(Path.Combine(data, "infra", "nats"));
        // The users conf holds only melnevex_inventory_kept. The database below records both that
        // user and melnevex_inventory_test.
        await File.WriteAllTextAsync(Path.Combine(data, "infra", "nats", "nats-server.conf"),
            NatsUserRegistry.RenderConf("admin-pw", [new NatsAppUser("melnevex_inventory_kept", "pw", "kept", "kept-1")]));
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["MelneVex:DataPath"] = data }).Build();
        await WithScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<MelneVexDbContext>();
            db.AppCredentialStates.Add(new AppCredentialState { AppSlug = "inventory-test", Service = "nats", ResourceName = "melnevex_inventory_test" });
            db.AppCredentialStates.Add(new AppCredentialState { AppSlug = "inventory-kept", Service = "nats", ResourceName = "melnevex_inventory_kept" });
            await db.SaveChangesAsync();
            // ActivatorUtilities fills the given configuration and registry from the explicit
            // arguments and every other dependency from the scope. The inventory therefore reads
            // the test folder while using the console's database.
            var registry = ActivatorUtilities.CreateInstance<InfraRegistryService>(sp, config);
            var report = await ActivatorUtilities.CreateInstance<InfraInventoryService>(sp, config, registry).CollectAsync();

            var nats = report.Services.Single(s => s.Service == "nats");
            // A null Error shows the NATS conf was read, so the drift below compares real data.
            Assert.Null(nats.Error);
            // Expected holds the two recorded users and Actual holds the one in the conf. The test
            // user must come out Missing, and the kept user, present in both, must report no
            // drift.
            var drift = InfraDrift.Evaluate(nats.Expected, nats.Actual);
            Assert.Contains(drift, d => d.Name == "melnevex_inventory_test" && d.Drift == InfraDriftKind.Missing);
            Assert.DoesNotContain(drift, d => d.Name == "melnevex_inventory_kept");
        });
    }

    [Fact]
    public async Task The_storage_page_asks_for_a_restart_after_a_new_endpoint_is_saved()
    {
        await using var scope = _factory.Services.CreateAsyncScope();
        await using var context = ConsoleFactory.PageContext(scope.ServiceProvider);
        var page = context.Render<BradeTro.Web.Components.Pages.Admin.Infra.Storage>();
        // A freshly rendered page must start with no restart pending, so the later message can
        // only come from the save.
        Assert.Contains("No restart needed", page.Markup);

        // The first input is taken to be the endpoint field. After the save, the new value must
        // still show on the page.
        page.Find("input").Change("http://files.mylan.test:9000");
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Save").Click();

        page.WaitForAssertion(() => Assert.Contains("Restart required", page.Markup));
        Assert.Contains("http://files.mylan.test:9000", page.Markup);
    }

    [Fact]
    public async Task Network_and_certificate_pages_open()
    {
        await OpensAsync("/network/dns-setup", "/proxy", "/proxy-targets", "/settings/certificates");
    }

    [Fact]
    public async Task Settings_pages_open_and_list_a_stored_company_bookmark()
    {
        // The bookmark is written through the service before the page is requested, so the page
        // must list a stored record.
        await WithScopeAsync(sp => sp.GetRequiredService<PortalBookmarkService>().AddCompanyBookmarkAsync("BookmarkPagesTest", "https://wiki.mylan.test", null));
        Assert.Contains("BookmarkPagesTest", await PageAsync("/settings/company-bookmarks"));
        await OpensAsync("/settings", "/settings/webhooks", "/license", "/admin/license-requests", "/admin/security", "/admin/feedback");
    }

    [Fact]
    public async Task System_pages_open_and_the_audit_log_lists_a_stored_entry()
    {
        // PlatformAudit is the platform's audit service, aliased apart from the identity AuditLog
        // used above. The /audit page must list this entry.
        await WithScopeAsync(sp => sp.GetRequiredService<PlatformAudit>().LogAsync("pages.test.audit", "pages-test"));
        Assert.Contains("pages.test.audit", await PageAsync("/audit"));
        await OpensAsync("/system/health", "/system/diagnostics", "/system/workers", "/notifications", "/admin/operations",
            "/about", "/access-denied", "/Error", "/admin/tools/token-inspector");
    }

    [Fact]
    public async Task Portal_pages_open_for_a_signed_in_identity_user()
    {
        // The portal answers on its own host, apps.mylan.test. The client keeps cookies by
        // default, so the sign-in cookie and the antiforgery cookie from the login page carry to
        // the later requests.
        using var client = _factory.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://apps.mylan.test"), AllowAutoRedirect = false });
        var page = await client.GetAsync("/account/login");
        // The login form's antiforgery token is read from its hidden input and posted back with
        // the form.
        var token = Regex.Match(await page.Content.ReadAsStringAsync(), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var signIn = await client.PostAsync("/account/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = token,
            ["Email"] = "admin@localhost.com",
            ["Password"] = _factory.LocalAdmin().Password,
            ["returnUrl"] = "/",
        }));
        // A redirect is taken as a successful sign-in, and the loop below confirms it by
        // requesting portal pages.
        Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);

        foreach (var route in new[] { "/", "/Inbox", "/Activity", "/Feedback", "/Profile", "/ChangePassword" })
        {
            var response = await client.GetAsync(route);
            // The Location header goes into the message, so a page that redirects shows where it
            // sent the user.
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{route} answered {(int)response.StatusCode} {response.Headers.Location}");
        }
    }

    [Fact]
    public async Task Portal_sign_in_page_refuses_an_empty_password()
    {
        using var client = _factory.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://apps.mylan.test"), AllowAutoRedirect = false });
        var page = await client.GetAsync("/account/login");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        var token = Regex.Match(await page.Content.ReadAsStringAsync(), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

        var response = await client.PostAsync("/account/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = token,
            ["Email"] = "someone@mylan.test",
            ["Password"] = "",
            ["returnUrl"] = "/",
        }));

        // A refused sign-in renders the form again with 200 and the message, instead of
        // redirecting.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Email and password are required.", await response.Content.ReadAsStringAsync());
        // Only a cookie named .AspNetCore.Cookies counts as a sign-in. Other cookies, such as
        // antiforgery, may be set and do not fail the test.
        Assert.False(response.Headers.Contains("Set-Cookie") && response.Headers.GetValues("Set-Cookie").Any(c => c.StartsWith(".AspNetCore.Cookies")));
    }
}
