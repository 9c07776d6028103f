/*
 * Renders the signed-in user's account page by hand-building the Blazor render tree, and fills it
 * from MediatR queries that run once when the component initializes. OnInitializedAsync reads the
 * user id from the authentication state, and LoadUserData then fetches the user, every role with
 * its permission ids, and every permission, and derives the user's permission codes from them.
 * BuildRenderTree picks one of three states from the shared _loading and _user fields: a spinner,
 * an error alert, or a two-column grid. The profile form binds straight into _model through value
 * and change callbacks, and HandleSubmit drives the _isSaving, _successMessage and _errorMessage
 * fields that the form reads on its next render.
 */
using MelneVex.Identity.Application.Permissions.DTOs;
using MelneVex.Identity.Application.Permissions.Queries.ListPermissions;
using MelneVex.Identity.Application.Roles.DTOs;
using MelneVex.Identity.Application.Roles.Queries.GetRolesWithPermissions;
using MelneVex.Identity.Application.Users.Commands;
using MelneVex.Identity.Application.Users.DTOs;
using MelneVex.Identity.Application.Users.Queries.GetUserById;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Pages.Account;

[Authorize]
[Route("/account/profile")]
public class Profile : ComponentBase
{
    // ── Injected services ─────────────────────────────────────────────────────
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] private ILogger<Profile> Logger { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Inject] private ISender Sender { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    // ── Form model ────────────────────────────────────────────────────────────
    private ProfileModel _model = new();

    /// <summary>
    /// Holds the editable copy of the profile that the form binds to; LoadUserData replaces it with
    /// values copied from the loaded UserDto, and each text field writes back into it through its
    /// change callback.
    /// </summary>
    public class ProfileModel
    {
        /// <summary>
        /// Has no initializer, so it is null until LoadUserData copies the user's first name in;
        /// the same holds for LastName and PhoneNumber.
        /// </summary>
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string PhoneNumber { get; set; }

        /// <summary>
        /// Email and Username start empty rather than null, and the form shows both read-only.
        /// </summary>
        public string Email { get; set; } = string.Empty;

        public string Username { get; set; } = string.Empty;
    }

    // ── Form binding ─────────────────────────────────────────────────────────
    [SupplyParameterFromForm]
    private ProfileModel? _formModel { get; set; }

    // ── State ────────────────────────────────────────────────────────────────
    private List<string> _userRoles = new();
    /// <summary>
    /// Holds permission codes, not ids; LoadUserData resolves them through the role and permission
    /// lists, and the list stays empty when that resolution never completes.
    /// </summary>
    private List<string> _userPermissions = new();
    /// <summary>
    /// Starts true so the first render, which happens while OnInitializedAsync is still awaiting,
    /// shows the spinner instead of the "unable to load" alert.
    /// </summary>
    private bool _loading = true;

    // ── Layout ────────────────────────────────────────────────────────────────
    private const string ShieldIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4z\"/>";
    /// <summary>
    /// Each of these constants holds raw SVG markup that MudBlazor accepts as an icon string;
    /// LockIcon appears as the end adornment on read-only text fields.
    /// </summary>
    private const string LockIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zm3.1-9H8.9V6c0-1.71 1.39-3.1 3.1-3.1 1.71 0 3.1 1.39 3.1 3.1v2z\"/>";
    private const string KeyIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M21,10h-8.35C11.83,7.67,9.61,6,7,6c-3.31,0-6,2.69-6,6s2.69,6,6,6c2.61,0,4.83-1.67,5.65-4H13l2,2l2-2l2,2l4-4.04L21,10z M7,15c-1.65,0-3-1.35-3-3c0-1.65,1.35-3,3-3s3,1.35,3,3C10,13.65,8.65,15,7,15z\"/></g>";
    private const string UsbIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 7v4h1v2h-3V5h2l-3-4-3 4h2v8H8v-2.07c.7-.37 1.2-1.08 1.2-1.93 0-1.21-.99-2.2-2.2-2.2-1.21 0-2.2.99-2.2 2.2 0 .85.5 1.56 1.2 1.93V13c0 1.11.89 2 2 2h3v3.05c-.71.37-1.2 1.1-1.2 1.95 0 1.22.99 2.2 2.2 2.2 1.21 0 2.2-.98 2.2-2.2 0-.85-.49-1.58-1.2-1.95V15h3c1.11 0 2-.89 2-2v-2h1V7h-4z\"/>";
    private const string LaptopIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\" x=\"0\"/></g><g><g><g><path d=\"M20,18c1.1,0,2-0.9,2-2V6c0-1.1-0.9-2-2-2H4C2.9,4,2,4.9,2,6v10c0,1.1,0.9,2,2,2H0v2h24v-2H20z M4,6h16v10H4V6z\"/></g></g></g>";
    private const string PersonIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>";
    private const string TreeIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22 11V3h-7v3H9V3H2v8h7V8h2v10h4v3h7v-8h-7v3h-2V8h2v3z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";

    /// <summary>
    /// Sequence numbers in a render tree must be constant for each source position so the diff can
    /// match frames between renders. Every nested RenderFragment lambda gets its own builder, which
    /// is why numbering restarts at 0 inside each one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(0, Loc["Profile"]);
            title.AddContent(1, " - MelneVex");
        }));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "window-page");

        // Loading takes priority: a user who is not authenticated is redirected while _loading is
        // still true, so the spinner stays up until the navigation happens.
        if (_loading)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "display: flex; justify-content: center; padding: 60px;");
            builder.OpenComponent<MudProgressCircular>(6);
            builder.AddComponentParameter(7, "Indeterminate", true);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_user == null)
        {
            builder.OpenComponent<MudAlert>(8);
            builder.AddComponentParameter(9, "Severity", Severity.Error);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, Loc["UnableToLoadProfile"])));
            builder.CloseComponent();
        }
        else
        {
            // MudGrid uses twelve columns, so xs 12 stacks both columns on narrow screens, while
            // md 4 and md 8 place them side by side at a one-third to two-thirds split from medium
            // width up.
            builder.OpenComponent<MudGrid>(11);
            builder.AddComponentParameter(12, "Spacing", 3);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(0);
                grid.AddComponentParameter(1, "xs", 12);
                grid.AddComponentParameter(2, "md", 4);
                // The method group is cast to RenderFragment so the column renders into the child
                // builder that MudItem supplies, not into the outer one.
                grid.AddAttribute(3, "ChildContent", (RenderFragment)RenderOverviewColumn);
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(4);
                grid.AddComponentParameter(5, "xs", 12);
                grid.AddComponentParameter(6, "md", 8);
                grid.AddAttribute(7, "ChildContent", (RenderFragment)RenderDetailsColumn);
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Stacks two cards: the centred identity summary and, below it with a top margin, the list of
    /// security links.
    /// </summary>
    private void RenderOverviewColumn(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-6");
        builder.AddComponentParameter(2, "Elevation", 2);
        builder.AddComponentParameter(3, "Style", "text-align: center;");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderUserSummary);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(5);
        builder.AddComponentParameter(6, "Class", "mt-4");
        builder.AddComponentParameter(7, "Elevation", 2);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderSecurityLinks);
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs only on the loaded branch of BuildRenderTree, which is why the _user! dereferences
    /// below cannot see null.
    /// </summary>
    private void RenderUserSummary(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAvatar>(0);
        builder.AddComponentParameter(1, "Size", Size.Large);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "Style", "width: 100px; height: 100px; font-size: 2.5rem; margin: 0 auto;");
        // GetInitials supplies the avatar text; for a user named ada lovelace it renders "AL".
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(avatar => avatar.AddContent(0, GetInitials())));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.h6);
        builder.AddComponentParameter(7, "Class", "mt-3");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(name =>
        {
            // Name parts are added as separate content frames, so a null FirstName or LastName
            // renders as empty text around the space rather than throwing.
            name.AddContent(0, _user!.FirstName);
            name.AddContent(1, " ");
            name.AddContent(2, _user!.LastName);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(9);
        builder.AddComponentParameter(10, "Typo", Typo.body2);
        builder.AddComponentParameter(11, "Color", Color.Default);
        builder.AddComponentParameter(12, "Class", "mb-3");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(email => email.AddContent(0, _user!.Email)));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(14);
        builder.AddComponentParameter(15, "Row", true);
        builder.AddComponentParameter(16, "Justify", Justify.Center);
        builder.AddComponentParameter(17, "Spacing", 1);
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(badges =>
        {
            // Exactly one of Active or Inactive always appears, each branch with its own sequence
            // number; Verified is added only when the email is confirmed.
            if (_user!.IsActive)
            {
                RenderChip(badges, 0, Color.Success, Loc["Active"]);
            }
            else
            {
                RenderChip(badges, 1, Color.Default, Loc["Inactive"]);
            }

            if (_user!.EmailConfirmed)
            {
                RenderChip(badges, 2, Color.Info, Loc["Verified"]);
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a dense list whose subheader pairs the shield icon with the localized Security title,
    /// followed by one navigation item for each account-security page.
    /// </summary>
    private void RenderSecurityLinks(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudList<string>>(0);
        builder.AddComponentParameter(1, "Dense", true);
        builder.AddComponentParameter(2, "DisableGutters", "true");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(list =>
        {
            list.OpenComponent<MudListSubheader>(0);
            list.AddAttribute(1, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudStack>(0);
                header.AddComponentParameter(1, "Row", true);
                header.AddComponentParameter(2, "AlignItems", AlignItems.Center);
                header.AddComponentParameter(3, "Spacing", 2);
                header.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudIcon>(0);
                    stack.AddComponentParameter(1, "Icon", ShieldIcon);
                    stack.AddComponentParameter(2, "Size", Size.Small);
                    stack.CloseComponent();

                    stack.OpenComponent<MudText>(3);
                    stack.AddComponentParameter(4, "Typo", Typo.subtitle2);
                    stack.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, Loc["Security"])));
                    stack.CloseComponent();
                }));
                header.CloseComponent();
            }));
            list.CloseComponent();

            // These items take sequences 2 to 5 because the subheader above already used 0 and 1
            // in this builder. Each item navigates through its Href rather than through a click
            // handler.
            RenderSecurityLink(list, 2, KeyIcon, "/account/change-password", Loc["ChangePassword"]);
            RenderSecurityLink(list, 3, ShieldIcon, "/account/mfa-setup", Loc["TwoFactorAuth"]);
            RenderSecurityLink(list, 4, UsbIcon, "/account/security-keys", Loc["SecurityKeys"]);
            RenderSecurityLink(list, 5, LaptopIcon, "/account/sessions", Loc["ActiveSessions"]);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The first card holds the header, a divider and the edit form; the second card shows roles
    /// and permissions below it.
    /// </summary>
    private void RenderDetailsColumn(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            RenderCardHeader(card, 0, PersonIcon, Loc["ProfileInformation"]);

            card.OpenComponent<MudDivider>(1);
            card.CloseComponent();

            card.OpenElement(2, "div");
            card.AddAttribute(3, "class", "pa-4");
            card.OpenComponent<EditForm>(4);
            // The form is built around _model itself, so values typed into the fields are the ones
            // validated and submitted.
            card.AddComponentParameter(5, "Model", _model);
            // Created with this component as receiver, so Blazor re-renders the page after
            // HandleSubmit finishes, and also at its first await, when the saving spinner appears.
            card.AddComponentParameter(6, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleSubmit));
            card.AddComponentParameter(7, "FormName", "profileForm");
            // The context argument is ignored; the lambda returns RenderProfileForm as the
            // fragment, and the fields reach their state through the component's own fields.
            card.AddAttribute(8, "ChildContent", (RenderFragment<EditContext>)(context => RenderProfileForm));
            card.CloseComponent();
            card.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(3);
        builder.AddComponentParameter(4, "Class", "mt-4");
        builder.AddComponentParameter(5, "Elevation", 2);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderRolesAndPermissions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out the form as first and last name side by side, then email with a hint, username and
    /// phone, any status alerts, and finally the submit button.
    /// </summary>
    private void RenderProfileForm(RenderTreeBuilder builder)
    {
        // Attaches data-annotation validation to the form's EditContext, and OnValidSubmit runs
        // only after that validation passes.
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(1);
        builder.AddComponentParameter(2, "Spacing", 2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(0);
            grid.AddComponentParameter(1, "xs", 12);
            grid.AddComponentParameter(2, "sm", 6);
            grid.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
                RenderTextField(item, 0, Loc["FirstName"], _model.FirstName, value => _model.FirstName = value)));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(4);
            grid.AddComponentParameter(5, "xs", 12);
            grid.AddComponentParameter(6, "sm", 6);
            grid.AddAttribute(7, "ChildContent", (RenderFragment)(item =>
                RenderTextField(item, 0, Loc["LastName"], _model.LastName, value => _model.LastName = value)));
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        // Email is read-only, so its change callback is wired but the user cannot trigger it; the
        // caption after it points the user to an administrator instead.
        RenderTextField(builder, 4, Loc["Email"], _model.Email, value => _model.Email = value, "mt-3", readOnly: true);

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.caption);
        builder.AddComponentParameter(7, "Color", Color.Default);
        builder.AddComponentParameter(8, "Class", "mt-1 mb-3");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(hint => hint.AddContent(0, Loc["ContactAdminToChangeEmail"])));
        builder.CloseComponent();

        RenderTextField(builder, 10, Loc["Username"], _model.Username, value => _model.Username = value, readOnly: true);
        RenderTextField(builder, 11, Loc["PhoneNumber"], _model.PhoneNumber, value => _model.PhoneNumber = value, "mt-3");

        // The success and error alerts are independent; HandleSubmit clears both before each save,
        // so at most one of them comes from the latest submit.
        if (_successMessage != null)
        {
            // Closing the alert sets the message back to null, and the re-render that follows the
            // callback then drops the alert.
            RenderAlert(builder, 12, Severity.Success, _successMessage, () => _successMessage = null);
        }

        if (_errorMessage != null)
        {
            // This alert can also show a failure from LoadUserData when the user loaded but a
            // later query threw.
            RenderAlert(builder, 13, Severity.Error, _errorMessage, () => _errorMessage = null);
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "d-flex justify-content-end mt-3");
        builder.OpenComponent<MudButton>(16);
        builder.AddComponentParameter(17, "ButtonType", ButtonType.Submit);
        builder.AddComponentParameter(18, "Variant", Variant.Filled);
        builder.AddComponentParameter(19, "Color", Color.Primary);
        builder.AddComponentParameter(20, "StartIcon", CheckIcon);
        // Disabling the button while _isSaving is true stops a second submit from starting during
        // the save delay.
        builder.AddComponentParameter(21, "Disabled", _isSaving);
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(button =>
        {
            // While saving, a small spinner is placed before the label; the label itself uses
            // sequence 4 in both cases, so its frame keeps the same position.
            if (_isSaving)
            {
                button.OpenComponent<MudProgressCircular>(0);
                button.AddComponentParameter(1, "Size", Size.Small);
                button.AddComponentParameter(2, "Indeterminate", true);
                button.AddComponentParameter(3, "Class", "mr-1");
                button.CloseComponent();
            }

            button.AddContent(4, Loc["SaveChanges"]);
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Writes the header, a divider and a padded body containing a roles section and a permissions
    /// section, each showing chips or a localized placeholder.
    /// </summary>
    private void RenderRolesAndPermissions(RenderTreeBuilder builder)
    {
        RenderCardHeader(builder, 0, TreeIcon, Loc["RolesAndPermissions"]);

        builder.OpenComponent<MudDivider>(1);
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "pa-4");

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.overline);
        builder.AddComponentParameter(6, "Color", Color.Default);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(label => label.AddContent(0, Loc["Roles"])));
        builder.CloseComponent();

        // Roles appear as filled primary chips in a wrapping row, and an empty list shows the
        // NoRolesAssigned text instead.
        if (_userRoles.Any())
        {
            builder.OpenComponent<MudStack>(8);
            builder.AddComponentParameter(9, "Row", true);
            builder.AddComponentParameter(10, "Spacing", 1);
            builder.AddComponentParameter(11, "Class", "mb-3");
            builder.AddComponentParameter(12, "Style", "flex-wrap: wrap;");
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(roles =>
            {
                foreach (var role in _userRoles)
                {
                    RenderChip(roles, 0, Color.Primary, role);
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudText>(14);
            builder.AddComponentParameter(15, "Typo", Typo.body2);
            builder.AddComponentParameter(16, "Color", Color.Default);
            builder.AddComponentParameter(17, "Class", "mb-3");
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(0, Loc["NoRolesAssigned"])));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudText>(19);
        builder.AddComponentParameter(20, "Typo", Typo.overline);
        builder.AddComponentParameter(21, "Color", Color.Default);
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(label => label.AddContent(0, Loc["Permissions"])));
        builder.CloseComponent();

        // Permission codes appear as outlined success chips, in the order ListPermissionsQuery
        // returned them rather than in role order.
        if (_userPermissions.Any())
        {
            builder.OpenComponent<MudStack>(23);
            builder.AddComponentParameter(24, "Row", true);
            builder.AddComponentParameter(25, "Spacing", 1);
            builder.AddComponentParameter(26, "Style", "flex-wrap: wrap;");
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(permissions =>
            {
                foreach (var permission in _userPermissions)
                {
                    RenderChip(permissions, 0, Color.Success, permission, Variant.Outlined);
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudText>(28);
            builder.AddComponentParameter(29, "Typo", Typo.body2);
            builder.AddComponentParameter(30, "Color", Color.Default);
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(text => text.AddContent(0, Loc["NoPermissionsAssigned"])));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Static because it uses only its arguments; the caller's sequence numbers the toolbar frame,
    /// and the toolbar's parameters use fixed numbers.
    /// </summary>
    private static void RenderCardHeader(RenderTreeBuilder builder, int sequence, string icon, string title)
    {
        builder.OpenComponent<MudToolBar>(sequence);
        builder.AddComponentParameter(0, "Dense", true);
        builder.AddComponentParameter(1, "DisableGutters", "true");
        builder.AddComponentParameter(2, "Class", "px-4");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudIcon>(0);
            toolbar.AddComponentParameter(1, "Icon", icon);
            toolbar.AddComponentParameter(2, "Class", "mr-2");
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudText>(3);
            toolbar.AddComponentParameter(4, "Typo", Typo.subtitle1);
            toolbar.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, title)));
            toolbar.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps one link as a MudListItem whose Href performs the navigation and whose child content
    /// is the localized text.
    /// </summary>
    private static void RenderSecurityLink(RenderTreeBuilder builder, int sequence, string icon, string href, string text)
    {
        builder.OpenComponent<MudListItem<string>>(sequence);
        builder.AddComponentParameter(0, "Icon", icon);
        builder.AddComponentParameter(1, "Href", href);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(item => item.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Variant is set only when one is passed, so role and status chips keep MudChip's default look
    /// while permission chips pass Outlined.
    /// </summary>
    private static void RenderChip(RenderTreeBuilder builder, int sequence, Color color, string text, Variant? variant = null)
    {
        builder.OpenComponent<MudChip<string>>(sequence);
        builder.AddComponentParameter(0, "Color", color);
        builder.AddComponentParameter(1, "Size", Size.Small);
        if (variant.HasValue)
        {
            builder.AddComponentParameter(2, "Variant", variant.Value);
        }
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Optional parameters are added only when given, so fields without a class or the read-only
    /// flag keep MudTextField's defaults. ValueChanged uses this component as receiver, so each
    /// edit re-renders the page with the new value.
    /// </summary>
    private void RenderTextField(RenderTreeBuilder builder, int sequence, string label, string value, Action<string> setValue, string? cssClass = null, bool readOnly = false)
    {
        builder.OpenComponent<MudTextField<string>>(sequence);
        builder.AddComponentParameter(0, "Label", label);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "Margin", Margin.Dense);
        if (cssClass != null)
        {
            builder.AddComponentParameter(3, "Class", cssClass);
        }
        if (readOnly)
        {
            // A read-only field also gets the lock icon at its end, which marks Email and Username
            // as not editable.
            builder.AddComponentParameter(4, "ReadOnly", true);
            builder.AddComponentParameter(5, "Adornment", Adornment.End);
            builder.AddComponentParameter(6, "AdornmentIcon", LockIcon);
        }
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.CloseComponent();
    }

    /// <summary>
    /// The caller owns the message state; this helper only renders it and calls onClose when the
    /// close icon is clicked.
    /// </summary>
    private void RenderAlert(RenderTreeBuilder builder, int sequence, Severity severity, string message, Action onClose)
    {
        builder.OpenComponent<MudAlert>(sequence);
        builder.AddComponentParameter(0, "Severity", severity);
        builder.AddComponentParameter(1, "Class", "mt-3");
        builder.AddComponentParameter(2, "ShowCloseIcon", true);
        // The MudAlert argument of the callback is not needed, so the overload taking a plain
        // Action is used.
        builder.AddComponentParameter(3, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, onClose));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, message)));
        builder.CloseComponent();
    }

    // ── Lifecycle ─────────────────────────────────────────────────────────────
    protected override async Task OnInitializedAsync()
    {
        // The authentication state is read once, when the component initializes, so later sign-in
        // changes do not reload the page.
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();

        // A null Identity counts as not authenticated, because comparing the nullable result with
        // true fails for both null and false.
        if (authState.User.Identity?.IsAuthenticated != true)
        {
            // Returning here leaves _loading true, so the page keeps showing the spinner until the
            // navigation to the login page takes effect.
            Navigation.NavigateTo("/account/login", forceLoad: false, replace: false);
            return;
        }
        
        // This URI is the standard name-identifier claim type, the same value as
        // ClaimTypes.NameIdentifier, and it is expected to carry the user's Guid.
        var userIdClaim = authState.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
        // TryParse writes straight into the _userId field. A missing or non-Guid value stops
        // loading and leaves _user null, so the page shows the UnableToLoadProfile alert.
        if (string.IsNullOrEmpty(userIdClaim) || !Guid.TryParse(userIdClaim, out _userId))
        {
            _loading = false;
            return;
        }

        // LoadUserData catches its own exceptions and always clears _loading, so initialization
        // finishes even when a query fails.
        await LoadUserData();
    }

    // ── Load user data ────────────────────────────────────────────────────────
    private async Task LoadUserData()
    {
        try
        {
            var userQuery = new GetUserByIdQuery(_userId);
            // A null result skips all of the following steps, leaving the model, roles and
            // permissions empty, and the page shows the load error.
            _user = await Sender.Send(userQuery);
            
            if (_user != null)
            {
                // The DTO values are copied into a new model, so editing the form changes only
                // _model and never _user, which the summary column shows.
                _model = new ProfileModel
                {
                    FirstName = _user.FirstName,
                    LastName = _user.LastName,
                    Email = _user.Email,
                    Username = _user.Username,
                    PhoneNumber = _user.PhoneNumber
                };
                // Role names for display come straight from the DTO; role ids are used only to
                // work out which permissions the user has.
                _userRoles = _user.Roles;
                var rolesQuery = new GetRolesWithPermissionsQuery();
                var allRolesWithPerms = await Sender.Send(rolesQuery);
                // Permissions are derived in two steps. If RoleIds is {A} and role A lists {p1,
                // p2} while role B lists {p2, p3}, the distinct ids are {p1, p2}; only permissions
                // whose Id is in that set contribute their Code.
                var userRoleIds = new HashSet<Guid>(_user.RoleIds);
                var userRolePermissionIds = allRolesWithPerms
                    .Where(r => userRoleIds.Contains(r.Id))
                    .SelectMany(r => r.PermissionIds)
                    .Distinct()
                    .ToList();

                var permissionsQuery = new ListPermissionsQuery();
                var allPermissions = await Sender.Send(permissionsQuery);

                // A permission id held by a role but absent from ListPermissionsQuery's result is
                // dropped, because only listed permissions are turned into codes.
                _userPermissions = allPermissions
                    .Where(p => userRolePermissionIds.Contains(p.Id))
                    .Select(p => p.Code)
                    .ToList();
            }
        }
        catch (Exception ex)
        {
            // If a later query throws after the user has loaded, _user stays set, so roles still
            // show, permissions stay empty and this message appears in the form.
            Logger.LogError(ex, "[Account.Profile] LoadUserData: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on success, on a null user and on any exception, so the spinner never stays up
            // after a load attempt.
            _loading = false;
        }
    }

    /// <summary>
    /// Uppercases the first character of each name part; a null part contributes nothing because
    /// the null-conditional chain falls through to the empty string.
    /// </summary>
    private string GetInitials()
    {
        var firstInitial = _user?.FirstName?.FirstOrDefault().ToString() ?? "";
        var lastInitial = _user?.LastName?.FirstOrDefault().ToString() ?? "";
        return (firstInitial + lastInitial).ToUpper();
    }

    // ── Form submission ───────────────────────────────────────────────────────
    private UserDto? _user;
    /// <summary>
    /// True only for the length of HandleSubmit; it disables the submit button and adds the spinner
    /// to it.
    /// </summary>
    private bool _isSaving;
    private string? _successMessage;
    private string? _errorMessage;
    /// <summary>
    /// Set only by TryParse in OnInitializedAsync, and passed from there to GetUserByIdQuery.
    /// </summary>
    private Guid _userId;

    /// <summary>
    /// Runs only after the form passes validation. It clears both messages first, so a stale alert
    /// never sits beside the new result.
    /// </summary>
    private async Task HandleSubmit()
    {
        _isSaving = true;
        _errorMessage = null;
        _successMessage = null;

        try
        {
            // The names go to the user's record; the active and confirmed flags are sent back as
            // loaded, and roles, department and groups are left out, so they stay as they are.
            await Sender.Send(new UpdateUserCommand(_userId, _model.Username, _model.FirstName, _model.LastName,
                _user!.EmailConfirmed, _user.IsActive));
            // Reading the user back refreshes the summary column with the stored names.
            await LoadUserData();
            _successMessage = Loc["ProfileUpdated"];
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Account.Profile] HandleSubmit: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs even after an exception, so the button is enabled again and the spinner removed
            // whatever the outcome.
            _isSaving = false;
        }
    }
}
