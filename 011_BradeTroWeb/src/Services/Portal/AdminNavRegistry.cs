/*
 * The admin console's left navigation as data: the groups and items that AdminLayout renders and
 * the command palette searches. Every href names a page that the console serves.
 */
using MudBlazor;

namespace BradeTro.Web.Services.Portal;

/// <summary>
/// Single source of the left-nav tree, described with <see cref="AdminNavGroup"/> and
/// <see cref="AdminNavItem"/>.
/// </summary>
public static class AdminNavRegistry
{
    /// <summary>The groups in the order the drawer shows them.</summary>
    public static IReadOnlyList<AdminNavGroup> Groups { get; } =
    [
        new AdminNavGroup
        {
            // Of the nine groups, only this first one sets Flat, and it is also the only one that
            // sets no TitleLiteral and no Icon. Its two links, Health and Notifications, are the
            // first entries in drawer order. AllItems also yields them first, each paired with
            // this untitled group rather than a titled one. Moving these links into another group,
            // or giving this group a title, changes both what the drawer shows at the top and
            // which group the command palette sees for them.
            Flat = true,
            Items =
            [
                new AdminNavItem { NameLiteral = "Health", Icon = Icons.Material.Filled.MonitorHeart, Href = "/system/health", ExactLink = true },
                new AdminNavItem { NameLiteral = "Notifications", Icon = Icons.Material.Filled.Notifications, Href = "/notifications" },
            ],
        },
        new AdminNavGroup
        {
            TitleLiteral = "Apps",
            Icon = Icons.Material.Filled.Apps,
            Items =
            [
                new AdminNavItem { NameLiteral = "Apps", Icon = Icons.Material.Filled.Apps, Href = "/admin/apps" },
                new AdminNavItem { NameLiteral = "Install jobs", Icon = Icons.Material.Filled.Downloading, Href = "/admin/jobs" },
                new AdminNavItem { NameLiteral = "External apps", Icon = Icons.Material.Filled.Extension, Href = "/external-apps" },
                new AdminNavItem { NameLiteral = "Containers", Icon = Icons.Material.Filled.ViewInAr, Href = "/containers" },
                new AdminNavItem { NameLiteral = "Images", Icon = Icons.Material.Filled.Layers, Href = "/admin/images" },
                new AdminNavItem { NameLiteral = "Instance operations", Icon = Icons.Material.Filled.PlaylistPlay, Href = "/admin/instance-operations" },
                new AdminNavItem { NameLiteral = "App event grants", Icon = Icons.Material.Filled.SyncAlt, Href = "/admin/app-events/grants" },
                new AdminNavItem { NameLiteral = "App event violations", Icon = Icons.Material.Filled.ReportProblem, Href = "/admin/app-events/violations" },
                new AdminNavItem { NameLiteral = "App backups", Icon = Icons.Material.Filled.Backup, Href = "/admin/app-backup/targets" },
                new AdminNavItem { NameLiteral = "Proxy routes", Icon = Icons.Material.Filled.AltRoute, Href = "/proxy", ExactLink = true },
                new AdminNavItem { NameLiteral = "Proxy targets", Icon = Icons.Material.Filled.CallSplit, Href = "/proxy-targets" },
            ],
        },
        new AdminNavGroup
        {
            TitleLiteral = "Infrastructure",
            Icon = Icons.Material.Filled.Hub,
            Items =
            [
                new AdminNavItem { NameLiteral = "Shared services", Icon = Icons.Material.Filled.Hub, Href = "/native/infrastructure" },
                new AdminNavItem { NameLiteral = "Inventory", Icon = Icons.Material.Filled.Inventory2, Href = "/admin/infra/inventory" },
                new AdminNavItem { NameLiteral = "Object storage", Icon = Icons.Material.Filled.CloudQueue, Href = "/admin/infra/storage" },
                new AdminNavItem { NameLiteral = "Disks", Icon = Icons.Material.Filled.Storage, Href = "/storage" },
                new AdminNavItem { NameLiteral = "Promote to PostgreSQL", Icon = Icons.Material.Filled.Upgrade, Href = "/infrastructure/promote-postgres" },
            ],
        },
        new AdminNavGroup
        {
            TitleLiteral = "Network & security",
            Icon = Icons.Material.Filled.Security,
            Items =
            [
                new AdminNavItem { NameLiteral = "DNS setup", Icon = Icons.Material.Filled.Dns, Href = "/network/dns-setup" },
                new AdminNavItem { NameLiteral = "Certificates", Icon = Icons.Material.Filled.VerifiedUser, Href = "/settings/certificates" },
                new AdminNavItem { NameLiteral = "Security", Icon = Icons.Material.Filled.Shield, Href = "/admin/security" },
            ],
        },
        new AdminNavGroup
        {
            TitleLiteral = "Identity",
            Icon = Icons.Material.Filled.People,
            Items =
            [
                new AdminNavItem { NameLiteral = "Users", Icon = Icons.Material.Filled.Person, Href = "/admin/users" },
                new AdminNavItem { NameLiteral = "Roles", Icon = Icons.Material.Filled.Badge, Href = "/admin/roles" },
                new AdminNavItem { NameLiteral = "Access groups", Icon = Icons.Material.Filled.GroupWork, Href = "/admin/access-groups" },
                new AdminNavItem { NameLiteral = "Departments", Icon = Icons.Material.Filled.AccountTree, Href = "/admin/departments" },
                new AdminNavItem { NameLiteral = "Identity providers", Icon = Icons.Material.Filled.Login, Href = "/admin/identity-providers" },
                new AdminNavItem { NameLiteral = "Audit logs", Icon = Icons.Material.Filled.FactCheck, Href = "/admin/audit-logs" },
                new AdminNavItem { NameLiteral = "Data management", Icon = Icons.Material.Filled.ImportExport, Href = "/admin/data-management" },
                new AdminNavItem { NameLiteral = "Rate limiting", Icon = Icons.Material.Filled.Speed, Href = "/admin/settings/rate-limiting" },
            ],
        },
        new AdminNavGroup
        {
            TitleLiteral = "Single sign-on",
            Icon = Icons.Material.Filled.Key,
            Items =
            [
                new AdminNavItem { NameLiteral = "Connected apps", Icon = Icons.Material.Filled.Link, Href = "/admin/sso/connected-apps" },
                new AdminNavItem { NameLiteral = "Task center", Icon = Icons.Material.Filled.Task, Href = "/task-center" },
                new AdminNavItem { NameLiteral = "API resources", Icon = Icons.Material.Filled.Api, Href = "/admin/api-resources" },
                new AdminNavItem { NameLiteral = "API scopes", Icon = Icons.Material.Filled.Tune, Href = "/admin/api-scopes" },
                new AdminNavItem { NameLiteral = "Scopes reference", Icon = Icons.Material.Filled.MenuBook, Href = "/admin/sso/scopes" },
            ],
        },
        new AdminNavGroup
        {
            TitleLiteral = "Portal",
            Icon = Icons.Material.Filled.Dashboard,
            Items =
            [
                new AdminNavItem { NameLiteral = "Company bookmarks", Icon = Icons.Material.Filled.Bookmarks, Href = "/settings/company-bookmarks" },
                new AdminNavItem { NameLiteral = "Feedback", Icon = Icons.Material.Filled.Feedback, Href = "/admin/feedback" },
            ],
        },
        new AdminNavGroup
        {
            TitleLiteral = "System",
            Icon = Icons.Material.Filled.Settings,
            Items =
            [
                new AdminNavItem { NameLiteral = "Settings", Icon = Icons.Material.Filled.Settings, Href = "/settings", ExactLink = true },
                new AdminNavItem { NameLiteral = "Webhooks", Icon = Icons.Material.Filled.Webhook, Href = "/settings/webhooks" },
                new AdminNavItem { NameLiteral = "Diagnostics", Icon = Icons.Material.Filled.BugReport, Href = "/system/diagnostics" },
                new AdminNavItem { NameLiteral = "Workers", Icon = Icons.Material.Filled.Engineering, Href = "/system/workers" },
                new AdminNavItem { NameLiteral = "Audit log", Icon = Icons.Material.Filled.History, Href = "/audit" },
                new AdminNavItem { NameLiteral = "Operations log", Icon = Icons.Material.Filled.ListAlt, Href = "/admin/operations" },
                new AdminNavItem { NameLiteral = "Licence", Icon = Icons.Material.Filled.CardMembership, Href = "/license", ExactLink = true },
                new AdminNavItem { NameLiteral = "Licence requests", Icon = Icons.Material.Filled.Inbox, Href = "/admin/license-requests" },
            ],
        },
        new AdminNavGroup
        {
            TitleLiteral = "Tools",
            Icon = Icons.Material.Filled.Build,
            Items =
            [
                new AdminNavItem { NameLiteral = "Token inspector", Icon = Icons.Material.Filled.Token, Href = "/admin/tools/token-inspector" },
                new AdminNavItem { NameLiteral = "About", Icon = Icons.Material.Filled.Info, Href = "/about" },
            ],
        },
    ];

    /// <summary>
    /// Every link of every group, paired with its group, in drawer order; headers are left out.
    /// </summary>
    public static IEnumerable<(AdminNavItem Item, AdminNavGroup Group)> AllItems() =>
        Groups.SelectMany(g => g.Items.Where(i => !i.IsHeader).Select(i => (i, g)));
}
