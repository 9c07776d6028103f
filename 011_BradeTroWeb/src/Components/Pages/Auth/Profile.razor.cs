/*
 * Shows the signed-in user's profile, with the render tree built by hand rather than from markup.
 * OnInitializedAsync reads the authentication state once and fills three fields: the claim list,
 * the role values, and a pass/fail flag for each of four access rules. RenderRoles, RenderClaims
 * and RenderPolicies read only those fields. RenderAccountInfo instead reads the
 * AuthenticationState that AuthorizeView passes in. All of this output sits inside AuthorizeView's
 * Authorized fragment, so nothing below the heading appears for a user who is not authenticated.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BradeTro.Web.Services.Portal;
using MudBlazor;
using System.Security.Claims;

namespace BradeTro.Web.Components.Pages.Auth;

/// <summary>
/// The attribute makes the router demand an authorized user for this route before the component
/// runs, and AuthorizeView below checks the same state again at render time.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize]
[Route("/profile")]
public class Profile : ComponentBase
{
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    
    /// <summary>
    /// Empty until OnInitializedAsync finishes, so a render that happens before the await completes
    /// shows an empty claims table.
    /// </summary>
    private List<Claim> _claims = new();
    /// <summary>
    /// Holds the values of role claims under both the standard role type and the short "role" type.
    /// A value carried under both types appears twice.
    /// </summary>
    private List<string> _roles = new();
    /// <summary>
    /// The four keys are seeded up front so RenderPolicyChip's indexer finds them even if rendering
    /// happens before OnInitializedAsync has run. Each flag starts false, so a chip reads FAIL
    /// until it is evaluated.
    /// </summary>
    private Dictionary<string, bool> _policyResults = new()
    {
        ["AdminOnly"] = false,
        ["UsersManage"] = false,
        ["RolesManage"] = false,
        ["ClientsManage"] = false
    };

    /// <summary>
    /// Each sequence number is a fixed literal tied to one source position, which the diffing needs
    /// in order to match frames across renders. Each number is used in only one place, including
    /// inside the helper methods: RenderAccountInfo uses 18–41, RenderRoles 47–66, RenderClaims
    /// 71–106 and RenderPolicies 111–149. That is why this method jumps from 17 to 42 and from 46
    /// to 67.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The browser title comes from the localization service, but the visible heading below is
        // a fixed English string.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["ProfileTitle"])));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.h4);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(heading => heading.AddContent(7, "User Profile")));
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\n\n");

        builder.OpenComponent<AuthorizeView>(9);
        // The context is the AuthenticationState that AuthorizeView supplies. Only the account
        // card uses it; the other cards read fields filled from AuthStateProvider.
        builder.AddAttribute(10, "Authorized", (RenderFragment<AuthenticationState>)(context => authorized =>
        {
            authorized.OpenComponent<MudGrid>(11);
            authorized.AddComponentParameter(12, "Class", "mt-4");
            authorized.AddAttribute(13, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(14);
                grid.AddComponentParameter(15, "xs", 12);
                grid.AddComponentParameter(16, "md", 6);
                // The lambda captures context so the static helper can read identity details
                // without touching component state.
                grid.AddAttribute(17, "ChildContent", (RenderFragment)(item => RenderAccountInfo(item, context)));
                grid.CloseComponent();
                // The number 42 follows 41, the last number RenderAccountInfo uses, so the two
                // ranges never overlap.
                grid.AddMarkupContent(42, "\n            ");

                grid.OpenComponent<MudItem>(43);
                grid.AddComponentParameter(44, "xs", 12);
                grid.AddComponentParameter(45, "md", 6);
                grid.AddAttribute(46, "ChildContent", (RenderFragment)RenderRoles);
                grid.CloseComponent();
                grid.AddMarkupContent(67, "\n            ");

                // No md value is set, so the claims and policy cards take the full row width at
                // every breakpoint.
                grid.OpenComponent<MudItem>(68);
                grid.AddComponentParameter(69, "xs", 12);
                grid.AddAttribute(70, "ChildContent", (RenderFragment)RenderClaims);
                grid.CloseComponent();
                grid.AddMarkupContent(107, "\n            ");

                grid.OpenComponent<MudItem>(108);
                grid.AddComponentParameter(109, "xs", 12);
                grid.AddAttribute(110, "ChildContent", (RenderFragment)RenderPolicies);
                grid.CloseComponent();
            }));
            authorized.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because it depends only on the given state. When Identity is null, each value passes
    /// null to AddContent, which renders nothing after the label.
    /// </summary>
    private static void RenderAccountInfo(RenderTreeBuilder builder, AuthenticationState context)
    {
        builder.OpenComponent<MudPaper>(18);
        builder.AddComponentParameter(19, "Class", "pa-4");
        builder.AddComponentParameter(20, "Elevation", 2);
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(22);
            paper.AddComponentParameter(23, "Typo", Typo.h6);
            paper.AddComponentParameter(24, "Class", "mb-3");
            paper.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddContent(26, "Account Info")));
            paper.CloseComponent();
            paper.AddMarkupContent(27, "\n                    ");

            paper.OpenComponent<MudText>(28);
            paper.AddAttribute(29, "ChildContent", (RenderFragment)(text =>
            {
                // Only the fixed label goes in as raw markup; the user's name is added through
                // AddContent as text.
                text.AddMarkupContent(30, "<strong>Name:</strong> ");
                text.AddContent(31, context.User.Identity?.Name);
            }));
            paper.CloseComponent();
            paper.AddMarkupContent(32, "\n                    ");

            paper.OpenComponent<MudText>(33);
            paper.AddAttribute(34, "ChildContent", (RenderFragment)(text =>
            {
                text.AddMarkupContent(35, "<strong>Authenticated:</strong> ");
                // IsAuthenticated is a nullable bool here and is rendered in its string form, for
                // example True.
                text.AddContent(36, context.User.Identity?.IsAuthenticated);
            }));
            paper.CloseComponent();
            paper.AddMarkupContent(37, "\n                    ");

            paper.OpenComponent<MudText>(38);
            paper.AddAttribute(39, "ChildContent", (RenderFragment)(text =>
            {
                text.AddMarkupContent(40, "<strong>Authentication Type:</strong> ");
                text.AddContent(41, context.User.Identity?.AuthenticationType);
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// An empty _roles list gives a single warning alert in place of chips.
    /// </summary>
    private void RenderRoles(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(47);
        builder.AddComponentParameter(48, "Class", "pa-4");
        builder.AddComponentParameter(49, "Elevation", 2);
        builder.AddAttribute(50, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(51);
            paper.AddComponentParameter(52, "Typo", Typo.h6);
            paper.AddComponentParameter(53, "Class", "mb-3");
            paper.AddAttribute(54, "ChildContent", (RenderFragment)(text => text.AddContent(55, "Roles")));
            paper.CloseComponent();

            if (!_roles.Any())
            {
                paper.OpenComponent<MudAlert>(56);
                paper.AddComponentParameter(57, "Severity", Severity.Warning);
                paper.AddComponentParameter(58, "Dense", true);
                paper.AddAttribute(59, "ChildContent", (RenderFragment)(alert => alert.AddContent(60, "No roles found in claims")));
                paper.CloseComponent();
            }
            else
            {
                // Every chip in the loop reuses sequence 61 and has no key, so chips are diffed by
                // position. Removing a role in the middle re-renders the chips that follow it.
                foreach (var role in _roles)
                {
                    paper.OpenComponent<MudChip<string>>(61);
                    paper.AddComponentParameter(62, "Color", Color.Primary);
                    paper.AddComponentParameter(63, "Size", Size.Small);
                    paper.AddComponentParameter(64, "Class", "ma-1");
                    // Each foreach iteration gets a fresh role variable, so each chip's fragment
                    // keeps its own value.
                    paper.AddAttribute(65, "ChildContent", (RenderFragment)(chip => chip.AddContent(66, role)));
                    paper.CloseComponent();
                }
            }
        }));
        builder.CloseComponent();
    }

    private void RenderClaims(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(71);
        builder.AddComponentParameter(72, "Class", "pa-4");
        builder.AddComponentParameter(73, "Elevation", 2);
        builder.AddAttribute(74, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(75);
            paper.AddComponentParameter(76, "Typo", Typo.h6);
            paper.AddComponentParameter(77, "Class", "mb-3");
            paper.AddAttribute(78, "ChildContent", (RenderFragment)(text => text.AddContent(79, "All Claims")));
            paper.CloseComponent();
            paper.AddMarkupContent(80, "\n                    ");

            // The table gets the same list instance that OnInitializedAsync assigned, so the rows
            // follow _claims in order, one per claim.
            paper.OpenComponent<MudTable<Claim>>(81);
            paper.AddComponentParameter(82, "Items", _claims);
            paper.AddComponentParameter(83, "Dense", true);
            paper.AddComponentParameter(84, "Elevation", 0);
            paper.AddAttribute(85, "HeaderContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudTh>(86);
                header.AddAttribute(87, "ChildContent", (RenderFragment)(th => th.AddContent(88, "Type")));
                header.CloseComponent();
                header.AddMarkupContent(89, "\n                            ");
                header.OpenComponent<MudTh>(90);
                header.AddAttribute(91, "ChildContent", (RenderFragment)(th => th.AddContent(92, "Value")));
                header.CloseComponent();
            }));
            paper.AddAttribute(93, "RowTemplate", (RenderFragment<Claim>)(claim => row =>
            {
                row.OpenComponent<MudTd>(94);
                // Standard claim types are long URI strings; break-all with a 300px cap makes them
                // wrap instead of stretching the table.
                row.AddComponentParameter(95, "Style", "word-break:break-all; max-width:300px;");
                row.AddAttribute(96, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudText>(97);
                    cell.AddComponentParameter(98, "Typo", Typo.body2);
                    cell.AddComponentParameter(99, "Color", Color.Info);
                    cell.AddAttribute(100, "ChildContent", (RenderFragment)(text => text.AddContent(101, claim.Type)));
                    cell.CloseComponent();
                }));
                row.CloseComponent();
                row.AddMarkupContent(102, "\n                            ");
                row.OpenComponent<MudTd>(103);
                row.AddComponentParameter(104, "Style", "word-break:break-all;");
                row.AddAttribute(105, "ChildContent", (RenderFragment)(cell => cell.AddContent(106, claim.Value)));
                row.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The four chips start at 126, 132, 138 and 144, six apart. RenderPolicyChip uses five numbers
    /// from its base (for example 126–130), and the separator after it takes one more (131).
    /// </summary>
    private void RenderPolicies(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(111);
        builder.AddComponentParameter(112, "Class", "pa-4");
        builder.AddComponentParameter(113, "Elevation", 2);
        builder.AddAttribute(114, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(115);
            paper.AddComponentParameter(116, "Typo", Typo.h6);
            paper.AddComponentParameter(117, "Class", "mb-3");
            paper.AddAttribute(118, "ChildContent", (RenderFragment)(text => text.AddContent(119, "Policy Check")));
            paper.CloseComponent();
            paper.AddMarkupContent(120, "\n                    ");

            paper.OpenComponent<MudStack>(121);
            paper.AddComponentParameter(122, "Row", true);
            paper.AddComponentParameter(123, "Spacing", 2);
            paper.AddComponentParameter(124, "Wrap", Wrap.Wrap);
            paper.AddAttribute(125, "ChildContent", (RenderFragment)(stack =>
            {
                RenderPolicyChip(stack, 126, "AdminOnly");
                stack.AddMarkupContent(131, "\n                        ");
                RenderPolicyChip(stack, 132, "UsersManage");
                stack.AddMarkupContent(137, "\n                        ");
                RenderPolicyChip(stack, 138, "RolesManage");
                stack.AddMarkupContent(143, "\n                        ");
                RenderPolicyChip(stack, 144, "ClientsManage");
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The policy name must be a key in _policyResults, or the indexer throws KeyNotFoundException.
    /// The flag is read on every render, so it reflects the latest evaluation.
    /// </summary>
    private void RenderPolicyChip(RenderTreeBuilder builder, int sequence, string policy)
    {
        var passed = _policyResults[policy];
        builder.OpenComponent<MudChip<string>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Color", passed ? Color.Success : Color.Error);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(chip =>
        {
            // The label is the dictionary key itself, such as "UsersManage: " followed by PASS or
            // FAIL.
            chip.AddContent(sequence + 3, policy + ": ");
            chip.AddContent(sequence + 4, passed ? "PASS" : "FAIL");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once per component instance. When the await completes, Blazor renders again with the
    /// filled fields.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // The roles query filters by type on this same principal. Both the standard role type and
        // "role" are included, so roles appear whichever naming the sign-in produced.
        var user = authState.User;
        
        // Gather all claims
        _claims = user.Claims.ToList();
        
        // Get roles
        _roles = user.Claims
            .Where(c => c.Type == System.Security.Claims.ClaimTypes.Role || c.Type == "role")
            .Select(c => c.Value)
            .ToList();
            
        // Evaluate policies
        _policyResults["AdminOnly"] = user.IsInRole("Admin") || user.IsInRole("admin");
        // Each manage rule passes for the Admin role in either casing, or for one exact permission
        // claim. For example, a user holding only permission users.manage gets UsersManage PASS
        // and AdminOnly, RolesManage and ClientsManage FAIL. IsInRole matches against the
        // identity's own role claim type, so a value shown among the role chips under the other
        // type may not count here.
        _policyResults["UsersManage"] = user.IsInRole("Admin") || user.IsInRole("admin") || user.HasClaim("permission", "users.manage");
        // Same shape as UsersManage; only the roles.manage permission value differs.
        _policyResults["RolesManage"] = user.IsInRole("Admin") || user.IsInRole("admin") || user.HasClaim("permission", "roles.manage");
        // Same shape again, keyed on clients.manage. An admin passes all four rules without
        // holding any permission claim.
        _policyResults["ClientsManage"] = user.IsInRole("Admin") || user.IsInRole("admin") || user.HasClaim("permission", "clients.manage");
    }
}
