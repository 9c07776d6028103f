/*
 * Renders an admin report, built by hand with a RenderTreeBuilder instead of Razor markup, that
 * lists every user linked to one chosen application through a client role, an access group, or
 * both. On initialization the application picker is filled from the app-instance repository.
 * Picking an entry runs OnClientSelected, which loads all users, all roles (through a MediatR
 * query) and all access groups, then joins them in memory into one AccessRow per user. The private
 * fields are the only state shared between the loaders and BuildRenderTree, which redraws from
 * them whenever Blazor re-renders. Each row carries two precomputed mismatch flags that the user
 * column shows as an error or a warning chip.
 */
using MelneVex.Identity.Application.AccessGroups;
using MelneVex.Identity.Application.Roles.DTOs;
using MelneVex.Identity.Application.Roles.Queries.ListRoles;
using MelneVex.Identity.Domain.Users;
using MelneVex.Platform.Services.Domain;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Pages.Identity.TaskCenter;

/// <summary>
/// Only callers meeting the "UsersManage" policy reach the page; a clientId query value (the
/// connected-apps page links one) is chosen on opening, and later choices live in component state.
/// </summary>
[Authorize(Policy = "UsersManage")]
[Route("/task-center/who-has-access")]
public class WhoHasAccess : ComponentBase
{
    [Inject] private IAccessGroupRepository AccessGroupRepository { get; set; } = default!;
    [Inject] private IUserRepository UserRepository { get; set; } = default!;
    /// <summary>
    /// Supplies the application list for the picker; only LoadClientsAsync uses it.
    /// </summary>
    [Inject] private IAppInstanceRepository AppInstances { get; set; } = default!;
    /// <summary>
    /// Used only when building the access report fails; failures while loading the client list go
    /// through ErrorHandler instead.
    /// </summary>
    [Inject] private ILogger<WhoHasAccess> Logger { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    /// <summary>
    /// Roles are fetched by sending ListRolesQuery through MediatR, unlike users and access groups,
    /// which come straight from repositories.
    /// </summary>
    [Inject] private ISender Sender { get; set; } = default!;

    [SupplyParameterFromQuery] public string? ClientId { get; set; }

    /// <summary>
    /// Filled once during initialization and read on every render to build the picker items, in the
    /// order LoadClientsAsync gave them.
    /// </summary>
    private List<ClientStatusEntry> _clients = [];
    /// <summary>
    /// Always replaced as a whole list and never edited in place, so the table and the count chip
    /// each render one complete report.
    /// </summary>
    private List<AccessRow> _accessRows = [];
    /// <summary>
    /// Null until the first selection; while null the whole report panel is left out of the render
    /// tree.
    /// </summary>
    private string? _selectedClientId;
    /// <summary>
    /// True only while OnClientSelected awaits its loads; the finally block resets it on both
    /// success and failure.
    /// </summary>
    private bool _loadingReport;
    /// <summary>
    /// Incremented on each selection so that only the most recent load writes its results.
    /// </summary>
    private int _reportVersion;
    /// <summary>
    /// Set only when building the report fails, and cleared at the start of each new selection, so
    /// an old error does not outlive a retry.
    /// </summary>
    private string? _errorMessage;

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders; a
    /// number repeating inside a foreach is expected, because every pass emits the same frame
    /// shape. Output order is page title, header, optional error alert, application picker and,
    /// once an application is chosen, the report panel.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab text by joining the localized page name, the localized
        // Task Center name and the site name with " - ".
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Loc["WhoHasAccess"]);
            title.AddContent(3, " - ");
            title.AddContent(4, Loc["TaskCenter"]);
            title.AddContent(5, " - MelneVex");
        }));
        builder.CloseComponent();

        // The outer window-page div wraps all page content and is closed as the method's final
        // step, so every block below must stay balanced inside it.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "window-page");

        // Page header with breadcrumb, title and back button
        builder.OpenComponent<MudStack>(8);
        builder.AddComponentParameter(9, "Row", true);
        builder.AddComponentParameter(10, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(11, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(12, "Class", "mb-4");
        // The header is a row with the breadcrumb, icon title and subtitle stacked on the left and
        // the back button pushed to the right by SpaceBetween.
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudStack>(14);
            header.AddComponentParameter(15, "Spacing", 0);
            header.AddAttribute(16, "ChildContent", (RenderFragment)(titleStack =>
            {
                titleStack.OpenComponent<MudText>(17);
                titleStack.AddComponentParameter(18, "Typo", Typo.overline);
                titleStack.AddComponentParameter(19, "Color", Color.Default);
                titleStack.AddAttribute(20, "ChildContent", (RenderFragment)(crumb =>
                {
                    crumb.AddContent(21, Loc["TaskCenter"]);
                    crumb.AddContent(22, " / ");
                    crumb.AddContent(23, Loc["WhoHasAccess"]);
                }));
                titleStack.CloseComponent();

                titleStack.OpenComponent<MudStack>(24);
                titleStack.AddComponentParameter(25, "Row", true);
                titleStack.AddComponentParameter(26, "AlignItems", AlignItems.Center);
                titleStack.AddComponentParameter(27, "Spacing", 2);
                titleStack.AddAttribute(28, "ChildContent", (RenderFragment)(titleRow =>
                {
                    titleRow.OpenComponent<MudIcon>(29);
                    titleRow.AddComponentParameter(30, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.33-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.97 1.97 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z\"/>");
                    titleRow.AddComponentParameter(31, "Color", Color.Info);
                    titleRow.CloseComponent();

                    titleRow.OpenComponent<MudText>(32);
                    titleRow.AddComponentParameter(33, "Typo", Typo.h4);
                    titleRow.AddAttribute(34, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(35, Loc["WhoHasAccess"]);
                    }));
                    titleRow.CloseComponent();
                }));
                titleStack.CloseComponent();

                titleStack.OpenComponent<MudText>(36);
                titleStack.AddComponentParameter(37, "Typo", Typo.body2);
                titleStack.AddComponentParameter(38, "Color", Color.Default);
                titleStack.AddAttribute(39, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(40, Loc["WhoHasAccessSubtitle"]);
                }));
                titleStack.CloseComponent();
            }));
            header.CloseComponent();

            // The back button uses Href, so returning to the task center is plain link navigation
            // with no click handler on this component.
            header.OpenComponent<MudButton>(41);
            header.AddComponentParameter(42, "Variant", Variant.Outlined);
            header.AddComponentParameter(43, "Color", Color.Default);
            header.AddComponentParameter(44, "Href", "/task-center");
            header.AddComponentParameter(45, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>");
            header.AddAttribute(46, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(47, Loc["BackToTaskCenter"]);
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // The alert sits between the header and the picker and shows whenever _errorMessage is
        // set, whether or not a report is visible.
        if (_errorMessage != null)
        {
            builder.OpenComponent<MudAlert>(48);
            builder.AddComponentParameter(49, "Severity", Severity.Error);
            builder.AddComponentParameter(50, "Class", "mb-4");
            builder.AddAttribute(51, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddContent(52, _errorMessage);
            }));
            builder.CloseComponent();
        }

        // Step 1: pick the application
        builder.OpenComponent<MudPaper>(53);
        builder.AddComponentParameter(54, "Elevation", 2);
        builder.AddComponentParameter(55, "Class", "pa-4 mb-4");
        builder.AddAttribute(56, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(57);
            paper.AddComponentParameter(58, "Spacing", 2);
            paper.AddAttribute(59, "ChildContent", (RenderFragment)(step =>
            {
                step.OpenComponent<MudText>(60);
                step.AddComponentParameter(61, "Typo", Typo.h6);
                step.AddAttribute(62, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(63, Loc["WhoHasAccessStep1"]);
                }));
                step.CloseComponent();

                step.OpenComponent<MudText>(64);
                step.AddComponentParameter(65, "Typo", Typo.body2);
                step.AddComponentParameter(66, "Color", Color.Default);
                step.AddAttribute(67, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(68, Loc["WhoHasAccessStep1Desc"]);
                }));
                step.CloseComponent();

                // The select is driven one way: Value shows _selectedClientId and ValueChanged
                // calls OnClientSelected, which is the only place the selection is stored.
                step.OpenComponent<MudSelect<string>>(69);
                step.AddComponentParameter(70, "Value", _selectedClientId);
                step.AddComponentParameter(71, "ValueChanged", EventCallback.Factory.Create<string>(this, OnClientSelected));
                step.AddComponentParameter(72, "Placeholder", (string)Loc["SelectApp"]);
                step.AddComponentParameter(73, "Variant", Variant.Outlined);
                step.AddComponentParameter(74, "Adornment", Adornment.Start);
                step.AddComponentParameter(75, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M4 8h4V4H4v4zm6 12h4v-4h-4v4zm-6 0h4v-4H4v4zm0-6h4v-4H4v4zm6 0h4v-4h-4v4zm6-10v4h4V4h-4zm-6 4h4V4h-4v4zm6 6h4v-4h-4v4zm0 6h4v-4h-4v4z\"/>");
                step.AddComponentParameter(76, "Dense", true);
                step.AddAttribute(77, "ChildContent", (RenderFragment)(items =>
                {
                    // Each option's value is the client id, and its label reads as display name
                    // plus id, for example "Payroll (payroll-web)", which keeps two apps with the
                    // same display name apart.
                    foreach (var client in _clients)
                    {
                        items.OpenComponent<MudSelectItem<string>>(78);
                        items.AddComponentParameter(79, "Value", client.ClientId);
                        items.AddAttribute(80, "ChildContent", (RenderFragment)(item =>
                        {
                            item.AddContent(81, client.DisplayName);
                            item.AddContent(82, " (");
                            item.AddContent(83, client.ClientId);
                            item.AddContent(84, ")");
                        }));
                        items.CloseComponent();
                    }
                }));
                step.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();

        // The report panel appears only after an application has been chosen; before that the page
        // ends with the picker.
        if (_selectedClientId != null)
        {
            builder.OpenComponent<MudPaper>(85);
            builder.AddComponentParameter(86, "Elevation", 2);
            builder.AddAttribute(87, "ChildContent", (RenderFragment)(report =>
            {
                report.OpenComponent<MudToolBar>(88);
                report.AddComponentParameter(89, "Dense", true);
                report.AddComponentParameter(90, "DisableGutters", "true");
                report.AddComponentParameter(91, "Class", "px-4");
                report.AddAttribute(92, "ChildContent", (RenderFragment)(toolbar =>
                {
                    toolbar.OpenComponent<MudIcon>(93);
                    toolbar.AddComponentParameter(94, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.33-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.97 1.97 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z\"/>");
                    toolbar.AddComponentParameter(95, "Class", "mr-2");
                    toolbar.CloseComponent();

                    toolbar.OpenComponent<MudText>(96);
                    toolbar.AddComponentParameter(97, "Typo", Typo.subtitle1);
                    toolbar.AddAttribute(98, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(99, Loc["WhoHasAccessReport"]);
                    }));
                    toolbar.CloseComponent();

                    toolbar.OpenComponent<MudSpacer>(100);
                    toolbar.CloseComponent();

                    // The chip shows how many rows the report holds, which counts only users with
                    // at least one client role or scoped access group for the chosen application.
                    toolbar.OpenComponent<MudChip<string>>(101);
                    toolbar.AddComponentParameter(102, "Color", Color.Default);
                    toolbar.AddComponentParameter(103, "Size", Size.Small);
                    toolbar.AddAttribute(104, "ChildContent", (RenderFragment)(chip =>
                    {
                        chip.AddContent(105, _accessRows.Count);
                    }));
                    toolbar.CloseComponent();
                }));
                report.CloseComponent();

                report.OpenComponent<MudDivider>(106);
                report.CloseComponent();

                report.OpenElement(107, "div");
                report.AddAttribute(108, "class", "pa-4");
                // The loading check comes first, so a spinner replaces the body while a new report
                // loads; the empty-state message shows only after loading has finished with no
                // rows.
                if (_loadingReport)
                {
                    report.OpenElement(109, "div");
                    report.AddAttribute(110, "style", "display: flex; justify-content: center; padding: 40px;");
                    report.OpenComponent<MudProgressCircular>(111);
                    report.AddComponentParameter(112, "Indeterminate", true);
                    report.CloseComponent();
                    report.CloseElement();
                }
                else if (!_accessRows.Any())
                {
                    report.OpenElement(113, "div");
                    report.AddAttribute(114, "style", "text-align: center; padding: 40px 0;");
                    report.OpenComponent<MudIcon>(115);
                    report.AddComponentParameter(116, "Icon", "<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M8.65,5.82C9.36,4.72,10.6,4,12,4c2.21,0,4,1.79,4,4c0,1.4-0.72,2.64-1.82,3.35L8.65,5.82z M20,17.17 c-0.02-1.1-0.63-2.11-1.61-2.62c-0.54-0.28-1.13-0.54-1.77-0.76L20,17.17z M21.19,21.19L2.81,2.81L1.39,4.22l8.89,8.89 c-1.81,0.23-3.39,0.79-4.67,1.45C4.61,15.07,4,16.1,4,17.22V20h13.17l2.61,2.61L21.19,21.19z\"/></g>");
                    report.AddComponentParameter(117, "Size", Size.Large);
                    report.AddComponentParameter(118, "Color", Color.Default);
                    report.CloseComponent();

                    report.OpenComponent<MudText>(119);
                    report.AddComponentParameter(120, "Typo", Typo.body1);
                    report.AddComponentParameter(121, "Color", Color.Default);
                    report.AddComponentParameter(122, "Class", "mt-3");
                    report.AddAttribute(123, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(124, Loc["WhoHasAccessNone"]);
                    }));
                    report.CloseComponent();
                    report.CloseElement();
                }
                else
                {
                    // The list is cast to IEnumerable<AccessRow> so the parameter value carries
                    // the type of the table's Items parameter.
                    report.OpenComponent<MudTable<AccessRow>>(125);
                    report.AddComponentParameter(126, "Items", (IEnumerable<AccessRow>)_accessRows);
                    report.AddComponentParameter(127, "Dense", true);
                    report.AddComponentParameter(128, "Hover", true);
                    report.AddComponentParameter(129, "Elevation", 0);
                    report.AddAttribute(130, "HeaderContent", (RenderFragment)(headers =>
                    {
                        // The header keys double as localization keys, and their order has to
                        // match the six MudTd cells emitted by RowTemplate: user, roles, access
                        // groups, department, groups, status.
                        foreach (var key in new[] { "User", "Roles", "AccessGroups", "Department", "Groups", "Status" })
                        {
                            headers.OpenComponent<MudTh>(131);
                            headers.AddAttribute(132, "ChildContent", (RenderFragment)(th =>
                            {
                                th.AddContent(133, Loc[key]);
                            }));
                            headers.CloseComponent();
                        }
                    }));
                    // RowTemplate is a RenderFragment<AccessRow>: the outer lambda receives the
                    // row and returns the fragment that writes that row's six cells.
                    report.AddAttribute(134, "RowTemplate", (RenderFragment<AccessRow>)(row => cells =>
                    {
                        // User column with mismatch warnings
                        cells.OpenComponent<MudTd>(135);
                        cells.AddAttribute(136, "ChildContent", (RenderFragment)(td =>
                        {
                            td.OpenComponent<MudText>(137);
                            td.AddComponentParameter(138, "Typo", Typo.body2);
                            td.AddComponentParameter(139, "Style", "font-weight:500;");
                            td.AddAttribute(140, "ChildContent", (RenderFragment)(text =>
                            {
                                text.AddContent(141, row.DisplayName);
                            }));
                            td.CloseComponent();

                            td.OpenComponent<MudText>(142);
                            td.AddComponentParameter(143, "Typo", Typo.caption);
                            td.AddComponentParameter(144, "Color", Color.Secondary);
                            td.AddAttribute(145, "ChildContent", (RenderFragment)(text =>
                            {
                                text.AddContent(146, row.Email);
                            }));
                            td.CloseComponent();

                            // The two flags cannot both be true, since one needs roles without
                            // groups and the other groups without roles, so at most one chip
                            // shows; a user with both a role and a group gets no chip.
                            if (row.HasRoleButNoAccessGroup)
                            {
                                td.OpenComponent<MudChip<string>>(147);
                                td.AddComponentParameter(148, "Size", Size.Small);
                                td.AddComponentParameter(149, "Color", Color.Error);
                                td.AddComponentParameter(150, "Class", "mt-1");
                                td.AddAttribute(151, "ChildContent", (RenderFragment)(chip =>
                                {
                                    chip.AddContent(152, Loc["WhoHasAccessRoleBlocked"]);
                                }));
                                td.CloseComponent();
                            }
                            else if (row.HasAccessGroupButNoRole)
                            {
                                td.OpenComponent<MudChip<string>>(153);
                                td.AddComponentParameter(154, "Size", Size.Small);
                                td.AddComponentParameter(155, "Color", Color.Warning);
                                td.AddComponentParameter(156, "Class", "mt-1");
                                td.AddAttribute(157, "ChildContent", (RenderFragment)(chip =>
                                {
                                    chip.AddContent(158, Loc["WhoHasAccessNoRole"]);
                                }));
                                td.CloseComponent();
                            }
                        }));
                        cells.CloseComponent();

                        // Roles column
                        cells.OpenComponent<MudTd>(159);
                        cells.AddAttribute(160, "ChildContent", (RenderFragment)(td =>
                        {
                            td.OpenComponent<MudStack>(161);
                            td.AddComponentParameter(162, "Row", true);
                            td.AddComponentParameter(163, "Spacing", 1);
                            td.AddComponentParameter(164, "Style", "flex-wrap: wrap;");
                            td.AddAttribute(165, "ChildContent", (RenderFragment)(chips =>
                            {
                                // Each client role name becomes a primary chip; these are the
                                // names already filtered to the selected application and made
                                // unique.
                                foreach (var role in row.Roles)
                                {
                                    chips.OpenComponent<MudChip<string>>(166);
                                    chips.AddComponentParameter(167, "Size", Size.Small);
                                    chips.AddComponentParameter(168, "Color", Color.Primary);
                                    chips.AddAttribute(169, "ChildContent", (RenderFragment)(chip =>
                                    {
                                        chip.AddContent(170, role);
                                    }));
                                    chips.CloseComponent();
                                }
                                // Roles can be empty here, for a user who reached the report only
                                // through an access group, so a dash fills the cell instead of
                                // leaving it blank.
                                if (!row.Roles.Any())
                                {
                                    chips.OpenComponent<MudText>(171);
                                    chips.AddComponentParameter(172, "Typo", Typo.caption);
                                    chips.AddComponentParameter(173, "Color", Color.Default);
                                    chips.AddAttribute(174, "ChildContent", (RenderFragment)(text =>
                                    {
                                        text.AddContent(175, "-");
                                    }));
                                    chips.CloseComponent();
                                }
                            }));
                            td.CloseComponent();
                        }));
                        cells.CloseComponent();

                        // Access groups column
                        cells.OpenComponent<MudTd>(176);
                        cells.AddAttribute(177, "ChildContent", (RenderFragment)(td =>
                        {
                            td.OpenComponent<MudStack>(178);
                            td.AddComponentParameter(179, "Row", true);
                            td.AddComponentParameter(180, "Spacing", 1);
                            td.AddComponentParameter(181, "Style", "flex-wrap: wrap;");
                            td.AddAttribute(182, "ChildContent", (RenderFragment)(chips =>
                            {
                                // Access group chips list only groups that passed
                                // HasAccessToClient for the selected application, not every group
                                // the user belongs to.
                                foreach (var group in row.AccessGroups)
                                {
                                    chips.OpenComponent<MudChip<string>>(183);
                                    chips.AddComponentParameter(184, "Size", Size.Small);
                                    chips.AddComponentParameter(185, "Color", Color.Success);
                                    chips.AddAttribute(186, "ChildContent", (RenderFragment)(chip =>
                                    {
                                        chip.AddContent(187, group);
                                    }));
                                    chips.CloseComponent();
                                }
                                // Empty for users who hold a client role but no matching access
                                // group, the same rows that get the error chip in the user column.
                                if (!row.AccessGroups.Any())
                                {
                                    chips.OpenComponent<MudText>(188);
                                    chips.AddComponentParameter(189, "Typo", Typo.caption);
                                    chips.AddComponentParameter(190, "Color", Color.Default);
                                    chips.AddAttribute(191, "ChildContent", (RenderFragment)(text =>
                                    {
                                        text.AddContent(192, "-");
                                    }));
                                    chips.CloseComponent();
                                }
                            }));
                            td.CloseComponent();
                        }));
                        cells.CloseComponent();

                        // Department column
                        cells.OpenComponent<MudTd>(193);
                        cells.AddAttribute(194, "ChildContent", (RenderFragment)(td =>
                        {
                            // Only a null department turns into a dash; an empty string renders as
                            // an empty cell.
                            td.AddContent(195, row.Department ?? "-");
                        }));
                        cells.CloseComponent();

                        // Groups column
                        cells.OpenComponent<MudTd>(196);
                        cells.AddAttribute(197, "ChildContent", (RenderFragment)(td =>
                        {
                            // These are the user's general Groups, separate from access groups,
                            // joined with a comma, so ["Finance", "HR"] renders as "Finance, HR".
                            if (row.Groups.Any())
                                td.AddContent(198, string.Join(", ", row.Groups));
                            else
                                td.AddContent(199, "-");
                        }));
                        cells.CloseComponent();

                        // Status column
                        cells.OpenComponent<MudTd>(200);
                        cells.AddAttribute(201, "ChildContent", (RenderFragment)(td =>
                        {
                            // The status chip reflects the account's IsActive flag, so a disabled
                            // user who still holds roles or groups stays in the report, marked
                            // inactive.
                            if (row.IsActive)
                            {
                                td.OpenComponent<MudChip<string>>(202);
                                td.AddComponentParameter(203, "Size", Size.Small);
                                td.AddComponentParameter(204, "Color", Color.Success);
                                td.AddAttribute(205, "ChildContent", (RenderFragment)(chip =>
                                {
                                    chip.AddContent(206, Loc["Active"]);
                                }));
                                td.CloseComponent();
                            }
                            else
                            {
                                td.OpenComponent<MudChip<string>>(207);
                                td.AddComponentParameter(208, "Size", Size.Small);
                                td.AddComponentParameter(209, "Color", Color.Default);
                                td.AddAttribute(210, "ChildContent", (RenderFragment)(chip =>
                                {
                                    chip.AddContent(211, Loc["Inactive"]);
                                }));
                                td.CloseComponent();
                            }
                        }));
                        cells.CloseComponent();
                    }));
                    report.CloseComponent();
                }
                report.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs LoadClientsAsync through ErrorHandler with a localized failure message and a label
    /// naming this call site, then chooses the clientId of the query, if any.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await ErrorHandler.RunAsync(LoadClientsAsync, Loc["FailedToLoadClients"], "WhoHasAccess.OnInitializedAsync");
        if (ClientId is not null) await OnClientSelected(ClientId);
    }

    private async Task LoadClientsAsync()
    {
        // Applications flagged IsSelfAuth are dropped from the picker, and the rest are sorted
        // case-insensitively, so "alpha" comes before "Beta" instead of uppercase names sorting
        // first.
        var allClients = await AppInstances.ListAllClientsWithStatusAsync();
        _clients = allClients
            .Where(c => !c.IsSelfAuth)
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds the report for one client id by joining users, client roles and scoped access groups
    /// in memory; a null value only clears the rows and returns before any loading.
    /// </summary>
    private async Task OnClientSelected(string? clientId)
    {
        if (clientId is null)
        {
            _accessRows = [];
            return;
        }

        // Selection, loading flag and error are set before the first await, so the render Blazor
        // does when the handler yields already shows the spinner and no stale alert.
        _selectedClientId = clientId;
        var version = ++_reportVersion;
        _loadingReport = true;
        _errorMessage = null;

        try
        {
            // All users, all roles and all access groups are fetched in turn on every selection,
            // and filtering happens in memory; any failure here drops to the catch block.
            var allUsers = await UserRepository.GetAllAsync();
            var roles = await Sender.Send(new ListRolesQuery());
            var allAccessGroups = await AccessGroupRepository.ListAsync();
            if (version != _reportVersion)
                return;

            // Find role IDs for this client
            var clientRoles = roles
                .Where(r => r.ClientId is not null && string.Equals(r.ClientId, clientId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Client roles are those whose ClientId matches case-insensitively, so roles with no
            // ClientId are never included; the id set gives fast membership checks inside the
            // per-user loop.
            var clientRoleIds = clientRoles.Select(r => r.Id).ToHashSet();

            // Find access groups scoped to this client
            var scopedGroups = allAccessGroups
                .Where(g => g.HasAccessToClient(clientId))
                .ToList();

            // Build a map of user ID → access info
            var accessMap = new Dictionary<Guid, AccessRow>();

            // For each user, role ids found in clientRoleIds are turned into names through
            // clientRoles; First cannot fail because that set was built from the same list. Names
            // are made unique case-insensitively, so "Admin" and "admin" show once. Access group
            // names keep the order of scopedGroups.
            foreach (var user in allUsers)
            {
                // Find this user's client role names
                var userClientRoleNames = user.RoleIds
                    .Where(rid => clientRoleIds.Contains(rid.Value))
                    .Select(rid => clientRoles.First(r => r.Id == rid.Value).Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Find this user's access groups
                var userAccessGroupNames = scopedGroups
                    .Where(g => user.AccessGroupIds.Contains(g.Id))
                    .Select(g => g.Name.Value)
                    .ToList();

                // Users with neither a client role nor a scoped access group are skipped, so the
                // report holds only users touching this application.
                if (userClientRoleNames.Count == 0 && userAccessGroupNames.Count == 0)
                    continue;

                // Concatenating and trimming copes with a missing name part: "Ana" and "" give
                // "Ana"; when both parts are empty the result is blank and the email is used
                // instead.
                var displayName = (user.FirstName + " " + user.LastName).Trim();
                if (string.IsNullOrWhiteSpace(displayName))
                    displayName = user.Email.Value;

                // Rows are keyed by user id, so a user appearing twice in allUsers ends up as one
                // row, with the later entry winning. Example: a user with role "Viewer" and no
                // scoped group gets HasRoleButNoAccessGroup true and HasAccessGroupButNoRole
                // false.
                accessMap[user.Id.Value] = new AccessRow(
                    user.Id.Value,
                    user.Email.Value,
                    displayName,
                    userClientRoleNames,
                    userAccessGroupNames,
                    user.Department,
                    user.Groups.ToList(),
                    user.IsActive,
                    HasRoleButNoAccessGroup: userClientRoleNames.Count > 0 && userAccessGroupNames.Count == 0,
                    HasAccessGroupButNoRole: userAccessGroupNames.Count > 0 && userClientRoleNames.Count == 0);
            }

            // The finished rows replace the old list in one assignment, sorted case-insensitively
            // by display name.
            _accessRows = accessMap.Values
                .OrderBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            // The log entry records the exception type and message under a fixed page prefix,
            // along with the exception itself.
            Logger.LogError(ex, "[WhoHasAccess] OnClientSelected: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            // The alert text is the localized failure prefix followed by the exception message,
            // and it renders above the picker on the next render.
            if (version == _reportVersion)
                _errorMessage = Loc["FailedToLoadAccessReport"] + ": " + ex.Message;
        }
        finally
        {
            // Clearing the flag in finally ensures the spinner goes away on both paths once the
            // latest load ends; Blazor re-renders once the event handler completes.
            if (version == _reportVersion)
                _loadingReport = false;
        }
    }

    /// <summary>
    /// One immutable row per user in the report, private to this page. The mismatch flags are
    /// worked out once while building, so the row template only reads them.
    /// </summary>
    private sealed record AccessRow(
        Guid UserId,
        string Email,
        string DisplayName,
        List<string> Roles,
        List<string> AccessGroups,
        string? Department,
        List<string> Groups,
        bool IsActive,
        bool HasRoleButNoAccessGroup,
        bool HasAccessGroupButNoRole);
}
