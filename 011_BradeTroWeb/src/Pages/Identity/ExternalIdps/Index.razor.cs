/*
 * Lists the configured external sign-in providers and lets the user create, edit, activate or
 * deactivate, and delete them, all through MediatR requests sent with Sender. The page loads the
 * list once on initialization and reloads it with LoadIdps after every successful change, so the
 * cards always reflect what the query last returned. The markup is built by hand in
 * BuildRenderTree from small fragment methods and static helpers. Those helpers take a base
 * sequence number and add fixed offsets. Two MudDialogs share the page's fields: the edit dialog
 * reads _formData, _isEditing and _saving, and the delete dialog reads _deleteTarget and _saving.
 */
namespace BradeTro.Web.Pages.Identity.ExternalIdps;

using MelneVex.Identity.Application.IdentityProviders.Commands;
using MelneVex.Identity.Application.IdentityProviders.DTOs;
using MelneVex.Identity.Application.IdentityProviders.Queries;
using MelneVex.Identity.Domain.Licensing;
using MediatR;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Components.Identity;
using BradeTro.Web.Services.Identity;
using BradeTro.Web.Services.Portal;
using MudBlazor;

/// <summary>
/// Requires an authenticated user and serves the page at /admin/identity-providers; the component
/// writes its render tree directly instead of using Razor markup.
/// </summary>
[Authorize]
[Route("/admin/identity-providers")]
public class Index : ComponentBase
{
    [Inject] private MelneVex.Platform.Services.Services.UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ILogger<Index> Logger { get; set; } = default!;
    /// <summary>
    /// Shows the success and error messages for save, toggle and delete; load failures are only
    /// logged.
    /// </summary>
    [Inject] private ToastService ToastService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private MelneVex.Identity.Application.Common.Interfaces.ILicenseService LicenseService { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Localizer { get; set; } = default!;
    /// <summary>
    /// Every read and write of provider data goes through this sender as a query or command object.
    /// </summary>
    [Inject] private ISender Sender { get; set; } = default!;

    /// <summary>
    /// Replaced wholesale by LoadIdps and never edited in place; it is set to an empty list when
    /// loading fails, so the empty state appears instead of stale cards.
    /// </summary>
    private List<ExternalIdpDto> _idps = new();
    /// <summary>
    /// Starts true so the first render, which happens before the initial load finishes, shows the
    /// spinner instead of the empty state.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Used by the edit dialog: large, full width, with a close button. Clicks on the backdrop do
    /// not close it, so a half-filled form is not lost by a stray click.
    /// </summary>
    private DialogOptions _dialogOptions = new()
    {
        MaxWidth = MaxWidth.Large,
        FullWidth = true,
        CloseButton = true,
        BackdropClick = false
    };

    // Modal state
    private bool _showModal;
    /// <summary>
    /// Chooses update or create in SaveIdp. It also switches the dialog's icon and title and
    /// disables the Name and Protocol inputs, which the update command does not carry.
    /// </summary>
    private bool _isEditing;
    /// <summary>
    /// Shared by both dialogs. While a save or delete is running, the confirm button of each dialog
    /// is disabled and shows a spinner.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Replaced with a new instance each time the dialog opens, so values typed in a cancelled
    /// dialog never leak into the next one.
    /// </summary>
    private IdpFormData _formData = new();
    /// <summary>
    /// Holds the provider being edited; SaveIdp takes the Id from it, and it is null in create
    /// mode.
    /// </summary>
    private ExternalIdpDto? _editTarget;

    // Delete confirmation
    private bool _showDeleteModal;
    /// <summary>
    /// Holds the provider named in the delete dialog and used by DeleteIdp; it is not cleared after
    /// a delete or cancel.
    /// </summary>
    private ExternalIdpDto? _deleteTarget;

    /// <summary>
    /// Each lambda cast to RenderFragment gets its own builder frame, so sequence numbers restart
    /// at 0 inside it. They only have to be constant and increasing within one fragment for the
    /// renderer to diff correctly.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title from the localized page name plus a fixed suffix.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(0, Loc["IdentityProviders"]);
            title.AddContent(1, " - MelneVex");
        }));
        builder.CloseComponent();

        // The whole page body, including both dialogs, is passed to LicenseGate as child content,
        // with Enterprise as the required edition.
        builder.OpenComponent<LicenseGate>(2);
        builder.AddComponentParameter(3, "RequiredEdition", ProductEdition.Enterprise);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(gated =>
        {
            gated.OpenElement(0, "div");
            gated.AddAttribute(1, "class", "window-page");
            gated.AddContent(2, (RenderFragment)RenderHeader);
            gated.AddContent(3, (RenderFragment)RenderProviderList);
            gated.CloseElement();
            // The dialogs sit outside the page div but inside the gate. They are always in the
            // tree and only their Visible parameter changes.
            gated.AddContent(4, (RenderFragment)RenderEditDialog);
            gated.AddContent(5, (RenderFragment)RenderDeleteDialog);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the breadcrumb, title and description stacked on the left and the add button on the
    /// right of one row.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(4, "Class", "mb-4");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudStack>(0);
            header.AddComponentParameter(1, "Spacing", 0);
            header.AddAttribute(2, "ChildContent", (RenderFragment)(titles =>
            {
                // Bases 0, 10 and 20 leave room for AddText's offsets of up to +4 without
                // overlapping.
                AddText(titles, 0, Typo.overline, $"{Loc["Home"]} / {Loc["Admin"]}", Color.Default);
                AddText(titles, 10, Typo.h4, Loc["IdentityProviders"]);
                AddText(titles, 20, Typo.body2, Loc["ExternalIdpDescription"], Color.Default);
            }));
            header.CloseComponent();
            // The button takes sequences 10 to 15, after the inner stack's 0 to 2.
            AddCreateButton(header, 10);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows one of three states in order: a spinner while loading, an empty-state panel with its
    /// own add button when there are no providers, or the grid of cards followed by an info note.
    /// </summary>
    private void RenderProviderList(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Class", "pa-4");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
        {
            // Returning early keeps the empty state from flashing while the first query is still
            // running.
            if (_loading)
            {
                paper.OpenElement(0, "div");
                paper.AddAttribute(1, "style", "display: flex; justify-content: center; padding: 40px;");
                paper.OpenComponent<MudProgressCircular>(2);
                paper.AddComponentParameter(3, "Indeterminate", true);
                paper.CloseComponent();
                paper.CloseElement();
                return;
            }

            // Reached both when no providers exist and when loading failed, because LoadIdps
            // substitutes an empty list on error.
            if (!_idps.Any())
            {
                paper.OpenElement(10, "div");
                paper.AddAttribute(11, "style", "text-align: center; padding: 40px 0;");
                paper.OpenComponent<MudIcon>(12);
                paper.AddComponentParameter(13, "Icon", Icons.Material.Filled.Cloud);
                paper.AddComponentParameter(14, "Size", Size.Large);
                paper.AddComponentParameter(15, "Color", Color.Default);
                paper.CloseComponent();
                AddText(paper, 20, Typo.body1, Loc["NoIdpsConfigured"], Color.Default, "mt-3 mb-1");
                AddText(paper, 30, Typo.caption, Loc["AddFirstIdp"], Color.Default, "mb-4");
                AddCreateButton(paper, 40);
                paper.CloseElement();
                return;
            }

            // Cards take the full width on small screens, half on medium and a third on
            // extra-large.
            paper.OpenComponent<MudGrid>(50);
            paper.AddComponentParameter(51, "Spacing", 3);
            paper.AddAttribute(52, "ChildContent", (RenderFragment)(grid =>
            {
                // Every item reuses sequence 0 without a key, so the renderer matches cards to
                // providers by their position in the list.
                foreach (var idp in _idps)
                {
                    grid.OpenComponent<MudItem>(0);
                    grid.AddComponentParameter(1, "xs", 12);
                    grid.AddComponentParameter(2, "md", 6);
                    grid.AddComponentParameter(3, "xl", 4);
                    // The foreach variable is fresh on each pass, so each card's fragment and
                    // button callbacks capture their own provider.
                    grid.AddAttribute(4, "ChildContent", (RenderFragment)(item => RenderIdpCard(item, idp)));
                    grid.CloseComponent();
                }
            }));
            paper.CloseComponent();

            // Placed after the grid and only shown when at least one provider exists.
            paper.OpenComponent<MudAlert>(60);
            paper.AddComponentParameter(61, "Severity", Severity.Info);
            paper.AddComponentParameter(62, "Variant", Variant.Outlined);
            paper.AddComponentParameter(63, "Class", "mt-4");
            paper.AddComponentParameter(64, "Icon", Icons.Material.Filled.Info);
            paper.AddAttribute(65, "ChildContent", (RenderFragment)(content => content.AddContent(0, Loc["IdpRestartNote"])));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out one provider card in three stacked parts: names and status chips on top, details in
    /// the middle, and actions pinned to the bottom. The flex-column layout and the middle part's
    /// flex-grow push the actions down, which keeps buttons aligned across cards of different
    /// heights.
    /// </summary>
    private void RenderIdpCard(RenderTreeBuilder builder, ExternalIdpDto idp)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Outlined", true);
        builder.AddComponentParameter(3, "Class", "pa-4 h-100 d-flex flex-column");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudStack>(0);
            card.AddComponentParameter(1, "Row", true);
            card.AddComponentParameter(2, "AlignItems", AlignItems.Start);
            card.AddComponentParameter(3, "Justify", Justify.SpaceBetween);
            card.AddComponentParameter(4, "Class", "mb-3");
            card.AddAttribute(5, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudStack>(0);
                row.AddComponentParameter(1, "Spacing", 0);
                row.AddAttribute(2, "ChildContent", (RenderFragment)(names =>
                {
                    AddText(names, 0, Typo.h6, idp.DisplayName);
                    // Shows the provider's internal name with an "@" prefix under its display
                    // name.
                    AddText(names, 10, Typo.caption, "@" + idp.Name, Color.Default);
                }));
                row.CloseComponent();

                row.OpenComponent<MudStack>(10);
                row.AddComponentParameter(11, "Spacing", 1);
                row.AddAttribute(12, "ChildContent", (RenderFragment)(chips =>
                {
                    // The two branches use different sequences (0 and 10), so the renderer treats
                    // a status change as a different chip rather than patching one chip in place.
                    if (idp.IsActive)
                    {
                        AddChip(chips, 0, Color.Success, Loc["IdpActive"], Icons.Material.Filled.CheckCircle);
                    }
                    else
                    {
                        AddChip(chips, 10, Color.Default, Loc["IdpInactive"], Icons.Material.Filled.Block);
                    }
                    // Shows the protocol in upper case, for example "oidc" becomes "OIDC".
                    AddChip(chips, 20, Color.Info, idp.Protocol.ToUpperInvariant());
                }));
                row.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<MudStack>(10);
            card.AddComponentParameter(11, "Spacing", 2);
            card.AddComponentParameter(12, "Class", "mb-3 flex-grow-1");
            card.AddAttribute(13, "ChildContent", (RenderFragment)(details =>
            {
                // AddDetail uses offsets up to +9, so bases 0 and 10 occupy 0 to 9 and 10 to 19,
                // and the domains block starts at 20.
                AddDetail(details, 0, Loc["Authority"], idp.Authority);
                AddDetail(details, 10, Loc["ClientId"], idp.ClientId);

                // The domains block is left out entirely when the value is null or empty.
                if (!string.IsNullOrEmpty(idp.AllowedDomains))
                {
                    details.OpenElement(20, "div");
                    AddText(details, 21, Typo.caption, Loc["AllowedDomains"], Color.Default);
                    details.OpenComponent<MudStack>(30);
                    details.AddComponentParameter(31, "Row", true);
                    details.AddComponentParameter(32, "Spacing", 1);
                    details.AddComponentParameter(33, "Style", "flex-wrap: wrap;");
                    details.AddComponentParameter(34, "Class", "mt-1");
                    details.AddAttribute(35, "ChildContent", (RenderFragment)(domains =>
                    {
                        // Empty entries are dropped, so "a.com;;b.com;" yields two chips, "a.com"
                        // and "b.com".
                        foreach (var domain in idp.AllowedDomains.Split(';', StringSplitOptions.RemoveEmptyEntries))
                        {
                            AddChip(domains, 0, Color.Default, domain, variant: Variant.Outlined);
                        }
                    }));
                    details.CloseComponent();
                    details.CloseElement();
                }

                // Only an enabled auto-provisioning flag shows a chip; disabled shows nothing.
                if (idp.AutoProvisionUsers)
                {
                    AddChip(details, 40, Color.Primary, Loc["AutoProvisionUsers"], Icons.Material.Filled.PersonAdd, Variant.Text);
                }
            }));
            card.CloseComponent();

            // mt-auto combines with the card's flex column to push the buttons to the card's
            // bottom edge.
            card.OpenComponent<MudStack>(20);
            card.AddComponentParameter(21, "Row", true);
            card.AddComponentParameter(22, "Spacing", 1);
            card.AddComponentParameter(23, "Class", "mt-auto");
            card.AddAttribute(24, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(0);
                actions.AddComponentParameter(1, "Variant", Variant.Outlined);
                actions.AddComponentParameter(2, "Color", Color.Primary);
                actions.AddComponentParameter(3, "Size", Size.Small);
                actions.AddComponentParameter(4, "StartIcon", Icons.Material.Filled.Edit);
                // Opens the shared dialog filled from this card's provider.
                actions.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowEditModal(idp)));
                actions.AddAttribute(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, Loc["Edit"])));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(10);
                actions.AddComponentParameter(11, "Variant", Variant.Outlined);
                actions.AddComponentParameter(12, "Color", Color.Default);
                actions.AddComponentParameter(13, "Size", Size.Small);
                // Icon and label come from the state at render time. An active provider offers
                // Pause/Deactivate and an inactive one offers PlayArrow/Activate.
                actions.AddComponentParameter(14, "StartIcon", idp.IsActive ? Icons.Material.Filled.Pause : Icons.Material.Filled.PlayArrow);
                actions.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleIdp(idp)));
                actions.AddAttribute(16, "ChildContent", (RenderFragment)(content => content.AddContent(0, idp.IsActive ? Loc["Deactivate"] : Loc["Activate"])));
                actions.CloseComponent();

                actions.OpenComponent<MudIconButton>(20);
                actions.AddComponentParameter(21, "Icon", Icons.Material.Filled.Delete);
                actions.AddComponentParameter(22, "Size", Size.Small);
                actions.AddComponentParameter(23, "Color", Color.Error);
                // Only opens the confirmation dialog; nothing is deleted until DeleteIdp runs from
                // that dialog.
                actions.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDelete(idp)));
                actions.AddComponentParameter(25, "aria-label", Loc["Delete"]);
                actions.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// One dialog serves both create and edit, with _isEditing choosing the title, icon and which
    /// fields are locked. All inputs write straight into _formData through their ValueChanged
    /// callbacks, so SaveIdp reads the current values without a separate binding step.
    /// </summary>
    private void RenderEditDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Options", _dialogOptions);
        builder.AddComponentParameter(2, "Visible", _showModal);
        // Writes the dialog's own close action, such as its close button, back into _showModal, so
        // the next render does not reopen it.
        builder.AddComponentParameter(3, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _showModal = value));
        builder.AddAttribute(4, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudStack>(0);
            title.AddComponentParameter(1, "Row", true);
            title.AddComponentParameter(2, "AlignItems", AlignItems.Center);
            title.AddComponentParameter(3, "Spacing", 2);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudIcon>(0);
                // Edit mode shows the Edit icon and EditIdp title; create mode shows Add and
                // AddIdp.
                row.AddComponentParameter(1, "Icon", _isEditing ? Icons.Material.Filled.Edit : Icons.Material.Filled.Add);
                row.CloseComponent();
                AddText(row, 10, Typo.h6, _isEditing ? Loc["EditIdp"] : Loc["AddIdp"]);
            }));
            title.CloseComponent();
        }));
        builder.AddAttribute(5, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudGrid>(0);
            content.AddComponentParameter(1, "Spacing", 3);
            content.AddComponentParameter(2, "Class", "mt-2");
            content.AddAttribute(3, "ChildContent", (RenderFragment)(fields =>
            {
                // The name cannot be changed after creation; in edit mode the field is disabled
                // and SaveIdp's update command omits it.
                AddFormItem(fields, 0, true, field => AddTextField(field, Loc["Name"], _formData.Name, value => _formData.Name = value,
                    required: true, disabled: _isEditing, placeholder: "e.g., azure-ad", helperText: "Lowercase letters, numbers, underscores, hyphens"));

                AddFormItem(fields, 10, true, field => AddTextField(field, Loc["DisplayName"], _formData.DisplayName, value => _formData.DisplayName = value,
                    required: true, placeholder: "e.g., Azure AD"));

                // Offers only "oidc" and "saml"; the value is locked in edit mode, matching the
                // update command, which has no protocol argument.
                AddFormItem(fields, 20, true, field =>
                {
                    field.OpenComponent<MudSelect<string>>(0);
                    field.AddComponentParameter(1, "Label", Loc["Protocol"]);
                    field.AddComponentParameter(2, "Variant", Variant.Outlined);
                    field.AddComponentParameter(3, "Margin", Margin.Dense);
                    field.AddComponentParameter(4, "Required", true);
                    field.AddComponentParameter(5, "Disabled", _isEditing);
                    field.AddComponentParameter(6, "Value", _formData.Protocol);
                    field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _formData.Protocol = value));
                    field.AddAttribute(8, "ChildContent", (RenderFragment)(options =>
                    {
                        AddSelectItem(options, 0, "oidc", "OIDC (OpenID Connect)");
                        AddSelectItem(options, 10, "saml", "SAML 2.0");
                    }));
                    field.CloseComponent();
                });

                AddFormItem(fields, 30, true, field => AddTextField(field, Loc["Authority"], _formData.Authority, value => _formData.Authority = value,
                    required: true, placeholder: "e.g., https://login.microsoftonline.com/tenant-id/v2.0"));

                AddFormItem(fields, 40, true, field => AddTextField(field, Loc["ClientId"], _formData.ClientId, value => _formData.ClientId = value,
                    required: true));

                // Entered as a password input. In edit mode the field starts empty and the
                // placeholder presents empty as keeping the current secret; this page passes
                // whatever is typed, including an empty string, to the command.
                AddFormItem(fields, 50, true, field => AddTextField(field, Loc["ClientSecret"], _formData.ClientSecret, value => _formData.ClientSecret = value,
                    required: _saving, placeholder: _isEditing ? "Leave empty to keep current" : "", inputType: InputType.Password));

                // The placeholder and helper text describe a generated default when left empty; an
                // empty string is what this page sends in that case.
                AddFormItem(fields, 60, true, field => AddTextField(field, "Callback Path", _formData.CallbackPath, value => _formData.CallbackPath = value,
                    placeholder: "/signin-oidc-{name}", helperText: "Auto-generated if left empty"));

                AddFormItem(fields, 70, true, field => AddTextField(field, Loc["Scopes"], _formData.Scopes, value => _formData.Scopes = value,
                    placeholder: "openid;profile;email", helperText: "Semicolon-separated. Default: openid;profile;email"));

                // Passing false for halfWidth makes the domains field and the switch below span
                // the full row at all sizes.
                AddFormItem(fields, 80, false, field => AddTextField(field, Loc["AllowedDomains"], _formData.AllowedDomains, value => _formData.AllowedDomains = value,
                    placeholder: "e.g., company.com;subsidiary.com", helperText: "Semicolon-separated. Leave empty to allow all domains."));

                // Bound to AutoProvisionUsers, which defaults to true for new providers.
                AddFormItem(fields, 90, false, field =>
                {
                    field.OpenComponent<MudStack>(0);
                    field.AddComponentParameter(1, "Row", true);
                    field.AddComponentParameter(2, "AlignItems", AlignItems.Center);
                    field.AddComponentParameter(3, "Spacing", 2);
                    field.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenComponent<MudSwitch<bool>>(0);
                        row.AddComponentParameter(1, "Color", Color.Primary);
                        row.AddComponentParameter(2, "id", "autoProvision");
                        row.AddComponentParameter(3, "Value", _formData.AutoProvisionUsers);
                        row.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _formData.AutoProvisionUsers = value));
                        row.CloseComponent();

                        row.OpenComponent<MudStack>(10);
                        row.AddComponentParameter(11, "Spacing", 0);
                        row.AddAttribute(12, "ChildContent", (RenderFragment)(texts =>
                        {
                            AddText(texts, 0, Typo.body2, Loc["AutoProvisionUsers"]);
                            AddText(texts, 10, Typo.caption, Loc["AutoProvisionUsersHint"], Color.Default);
                        }));
                        row.CloseComponent();
                    }));
                    field.CloseComponent();
                });
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(6, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            // Only hides the dialog; _formData keeps its values until the next open replaces them.
            actions.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            actions.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, Loc["Cancel"])));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(10);
            actions.AddComponentParameter(11, "Color", Color.Primary);
            actions.AddComponentParameter(12, "Variant", Variant.Filled);
            // Because the callback is created with this component as receiver, the page re-renders
            // while SaveIdp awaits and again when it finishes. That is how the spinner appears and
            // goes away.
            actions.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveIdp));
            // Prevents a second save from starting while one is in flight.
            actions.AddComponentParameter(14, "Disabled", _saving);
            actions.AddAttribute(15, "ChildContent", (RenderFragment)(content =>
            {
                // Shows a spinner in place of the check icon while saving; the Save label stays in
                // both cases.
                if (_saving)
                {
                    AddButtonSpinner(content, 0);
                }
                else
                {
                    content.OpenComponent<MudIcon>(10);
                    content.AddComponentParameter(11, "Icon", Icons.Material.Filled.Check);
                    content.AddComponentParameter(12, "Class", "mr-1");
                    content.CloseComponent();
                }
                content.AddContent(20, Loc["Save"]);
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Confirms deletion of _deleteTarget, showing its display name in bold inside the sentence.
    /// </summary>
    private void RenderDeleteDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        // A new small-width options object is built on each render, unlike the edit dialog's
        // reused field.
        builder.AddComponentParameter(1, "Options", new DialogOptions { MaxWidth = MaxWidth.Small });
        builder.AddComponentParameter(2, "Visible", _showDeleteModal);
        builder.AddComponentParameter(3, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _showDeleteModal = value));
        builder.AddAttribute(4, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudStack>(0);
            title.AddComponentParameter(1, "Row", true);
            title.AddComponentParameter(2, "AlignItems", AlignItems.Center);
            title.AddComponentParameter(3, "Spacing", 2);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudIcon>(0);
                row.AddComponentParameter(1, "Icon", Icons.Material.Filled.Warning);
                row.AddComponentParameter(2, "Color", Color.Error);
                row.CloseComponent();
                AddText(row, 10, Typo.h6, Loc["ConfirmDelete"], Color.Error);
            }));
            title.CloseComponent();
        }));
        builder.AddAttribute(5, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(0);
            content.AddAttribute(1, "ChildContent", (RenderFragment)(message =>
            {
                // Uses the string localizer rather than Loc for this message, then appends a
                // space, the bold name and a question mark.
                message.AddContent(0, Localizer["DeleteIdpConfirmMessage"].Value);
                message.AddContent(1, " ");
                message.OpenElement(2, "strong");
                // If _deleteTarget is null the bold element is rendered empty.
                message.AddContent(3, _deleteTarget?.DisplayName);
                message.CloseElement();
                message.AddContent(4, "?");
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(6, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            // Hides the dialog without clearing _deleteTarget.
            actions.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showDeleteModal = false; }));
            actions.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, Loc["Cancel"])));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(10);
            actions.AddComponentParameter(11, "Color", Color.Error);
            actions.AddComponentParameter(12, "Variant", Variant.Filled);
            actions.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteIdp));
            // Shares _saving with the edit dialog, so the delete button is disabled during any
            // pending save or delete.
            actions.AddComponentParameter(14, "Disabled", _saving);
            actions.AddAttribute(15, "ChildContent", (RenderFragment)(content =>
            {
                if (_saving)
                {
                    AddButtonSpinner(content, 0);
                }
                content.AddContent(10, Loc["Delete"]);
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs the first load; the spinner is visible until it completes because _loading starts true.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadIdps();
    }

    /// <summary>
    /// Sets _loading, queries all providers and clears _loading. On any exception it logs and falls
    /// back to an empty list, so callers never see a failure.
    /// </summary>
    private async Task LoadIdps()
    {
        _loading = true;
        try
        {
            // The query result replaces the list in one assignment; cards are rebuilt from it on
            // the next render.
            _idps = await Sender.Send(new GetExternalIdpsQuery());
        }
        catch (Exception ex)
        {
            // The error is only logged; the user sees the empty state with no error toast.
            Logger?.LogError(ex, "[ExternalIdps] Failed to load identity providers");
            _idps = new List<ExternalIdpDto>();
        }
        _loading = false;
    }

    /// <summary>
    /// Resets to create mode with defaults: OIDC, the openid;profile;email scopes and
    /// auto-provisioning on. It clears _editTarget so SaveIdp takes the create branch.
    /// </summary>
    private void ShowCreateModal()
    {
        _isEditing = false;
        _editTarget = null;
        _formData = new IdpFormData
        {
            Protocol = "oidc",
            Scopes = "openid;profile;email",
            AutoProvisionUsers = true
        };
        _showModal = true;
    }

    /// <summary>
    /// Copies the provider's values into a fresh form so edits do not touch the displayed DTO until
    /// the save succeeds and the list reloads. The secret starts empty because the DTO does not
    /// supply it.
    /// </summary>
    private void ShowEditModal(ExternalIdpDto idp)
    {
        _isEditing = true;
        _editTarget = idp;
        _formData = new IdpFormData
        {
            Name = idp.Name,
            DisplayName = idp.DisplayName,
            Protocol = idp.Protocol,
            Authority = idp.Authority,
            ClientId = idp.ClientId,
            ClientSecret = string.Empty, // masked
            CallbackPath = idp.CallbackPath,
            Scopes = idp.Scopes,
            AutoProvisionUsers = idp.AutoProvisionUsers,
            AllowedDomains = idp.AllowedDomains
        };
        _showModal = true;
    }

    /// <summary>
    /// Used by the Cancel button; the dialog's own close path goes through VisibleChanged instead.
    /// </summary>
    private void CloseModal()
    {
        _showModal = false;
    }

    /// <summary>
    /// Sends an update when editing an existing target, otherwise a create, then closes the dialog
    /// and reloads the list. On any exception it logs, shows the message in an error toast, and
    /// leaves the dialog open with the form intact so the user can correct and retry. _saving is
    /// cleared after both outcomes because the catch handles every exception.
    /// </summary>
    private async Task SaveIdp()
    {
        _saving = true;
        try
        {
            // Both conditions are needed; an edit flag without a target falls through to create.
            if (_isEditing && _editTarget != null)
            {
                // Identifies the provider by the target's Id and sends every editable field except
                // Name and Protocol, which stay as they were created.
                var command = new UpdateExternalIdpCommand(
                    _editTarget.Id,
                    _formData.DisplayName,
                    _formData.Authority,
                    _formData.ClientId,
                    _formData.ClientSecret,
                    _formData.CallbackPath,
                    _formData.Scopes,
                    _formData.AutoProvisionUsers,
                    _formData.AllowedDomains);

                await Sender.Send(command);
                await ToastService.ShowSuccessAsync(Loc["Success"], Loc["IdpSavedMessage"]);
            }
            else
            {
                // Create sends the full form, including the chosen name and protocol.
                var command = new CreateExternalIdpCommand(
                    _formData.Name,
                    _formData.DisplayName,
                    _formData.Protocol,
                    _formData.Authority,
                    _formData.ClientId,
                    _formData.ClientSecret,
                    _formData.CallbackPath,
                    _formData.Scopes,
                    _formData.AutoProvisionUsers,
                    _formData.AllowedDomains);

                await Sender.Send(command);
                await ToastService.ShowSuccessAsync(Loc["Success"], Loc["IdpSavedMessage"]);
            }

            // The dialog closes only after the command and success toast complete, so a failure
            // keeps it open.
            _showModal = false;
            await LoadIdps();
        }
        catch (Exception ex)
        {
            // Logs the exception type and message as structured values alongside the exception
            // itself.
            Logger.LogError(ex, "[Identity.ExternalIdps] SaveIdp: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            await ToastService.ShowErrorAsync(Loc["Error"], ex.Message);
        }
        // Re-enables the dialog buttons after success or failure.
        _saving = false;
    }

    /// <summary>
    /// Flips the provider's active state and reloads; a failure shows an error toast and leaves the
    /// card as it was.
    /// </summary>
    private async Task ToggleIdp(ExternalIdpDto idp)
    {
        try
        {
            // The new state is the opposite of IsActive on the DTO from the last load, for example
            // an active card sends false.
            var command = new ToggleExternalIdpCommand(idp.Id, !idp.IsActive);
            await Sender.Send(command);
            await LoadIdps();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Identity.ExternalIdps] ToggleIdp: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            await ToastService.ShowErrorAsync(Loc["Error"], ex.Message);
        }
    }

    /// <summary>
    /// Records which provider to delete and opens the confirmation dialog; DeleteIdp does the
    /// actual removal.
    /// </summary>
    private void ConfirmDelete(ExternalIdpDto idp)
    {
        _deleteTarget = idp;
        _showDeleteModal = true;
    }

    /// <summary>
    /// Sends the delete for _deleteTarget, then closes the dialog, shows a success toast and
    /// reloads the list. On failure the dialog stays open and an error toast shows the exception
    /// message.
    /// </summary>
    private async Task DeleteIdp()
    {
        // Returns before touching _saving when no target was chosen, so the buttons are never left
        // disabled.
        if (_deleteTarget == null) return;
        _saving = true;
        try
        {
            var command = new DeleteExternalIdpCommand(_deleteTarget.Id);
            await Sender.Send(command);
            // The dialog closes only after the command returns without an exception.
            _showDeleteModal = false;
            await ToastService.ShowSuccessAsync(Loc["Success"], Loc["IdpDeletedMessage"]);
            await LoadIdps();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Identity.ExternalIdps] DeleteIdp: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            await ToastService.ShowErrorAsync(Loc["Error"], ex.Message);
        }
        _saving = false;
    }

    /// <summary>
    /// Builds the add button used both in the header and in the empty state, taking sequences from
    /// the base through base+5.
    /// </summary>
    private void AddCreateButton(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenComponent<MudButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Variant", Variant.Filled);
        builder.AddComponentParameter(sequence + 2, "Color", Color.Primary);
        builder.AddComponentParameter(sequence + 3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCreateModal));
        builder.AddComponentParameter(sequence + 4, "StartIcon", Icons.Material.Filled.Add);
        builder.AddAttribute(sequence + 5, "ChildContent", (RenderFragment)(content => content.AddContent(0, Loc["AddIdp"])));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one outlined, dense text field from the given label, value and options. Its sequences
    /// are fixed at 0 to 10 because each call runs inside its own form-item fragment. setValue is
    /// wrapped as the ValueChanged callback, so typing writes into _formData and triggers a
    /// re-render.
    /// </summary>
    private void AddTextField(RenderTreeBuilder builder, string label, string value, Action<string> setValue,
        bool required = false, bool disabled = false, string? placeholder = null, string? helperText = null,
        InputType inputType = InputType.Text)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "InputType", inputType);
        builder.AddComponentParameter(3, "Variant", Variant.Outlined);
        builder.AddComponentParameter(4, "Margin", Margin.Dense);
        builder.AddComponentParameter(5, "Required", required);
        builder.AddComponentParameter(6, "Disabled", disabled);
        builder.AddComponentParameter(7, "Placeholder", placeholder);
        builder.AddComponentParameter(8, "HelperText", helperText);
        builder.AddComponentParameter(9, "Value", value);
        // Creating the callback with this component as receiver makes each keystroke re-render the
        // page.
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps content in a grid item that is full width on small screens and half width from medium
    /// up when halfWidth is true. Skipping base+2 when halfWidth is false is fine, because
    /// sequences only need to stay constant and increasing.
    /// </summary>
    private static void AddFormItem(RenderTreeBuilder builder, int sequence, bool halfWidth, RenderFragment content)
    {
        builder.OpenComponent<MudItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "xs", 12);
        if (halfWidth)
        {
            builder.AddComponentParameter(sequence + 2, "md", 6);
        }
        builder.AddAttribute(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds one select option whose stored value is the short code and whose shown text is the
    /// label.
    /// </summary>
    private static void AddSelectItem(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenComponent<MudSelectItem<string>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds a MudText with the given typography and colour, using offsets +1 to +4. The Class
    /// parameter is only set when cssClass is not null, so MudText keeps its default otherwise.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, string? text,
        Color color = Color.Default, string? cssClass = null)
    {
        builder.OpenComponent<MudText>(sequence);
        builder.AddComponentParameter(sequence + 1, "Typo", typo);
        builder.AddComponentParameter(sequence + 2, "Color", color);
        if (cssClass != null)
        {
            builder.AddComponentParameter(sequence + 3, "Class", cssClass);
        }
        builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a caption label over the value shown in a code element, with word breaking so long
    /// authorities or client ids wrap inside the card. The label uses offsets +1 to +5 through
    /// AddText, so the value text starts at +6.
    /// </summary>
    private static void AddDetail(RenderTreeBuilder builder, int sequence, string? label, string? value)
    {
        builder.OpenElement(sequence, "div");
        AddText(builder, sequence + 1, Typo.caption, label, Color.Default);
        builder.OpenComponent<MudText>(sequence + 6);
        builder.AddComponentParameter(sequence + 7, "Typo", Typo.body2);
        builder.AddComponentParameter(sequence + 8, "Style", "word-break: break-all;");
        builder.AddAttribute(sequence + 9, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "code");
            content.AddContent(1, value);
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Adds a small chip using offsets +1 to +5. Variant and icon are only passed when provided, so
    /// omitted ones fall back to the chip's own defaults.
    /// </summary>
    private static void AddChip(RenderTreeBuilder builder, int sequence, Color color, string? text,
        string? icon = null, Variant? variant = null)
    {
        builder.OpenComponent<MudChip<string>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Color", color);
        builder.AddComponentParameter(sequence + 2, "Size", Size.Small);
        if (variant.HasValue)
        {
            builder.AddComponentParameter(sequence + 3, "Variant", variant.Value);
        }
        if (icon != null)
        {
            builder.AddComponentParameter(sequence + 4, "Icon", icon);
        }
        builder.AddAttribute(sequence + 5, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Small indeterminate spinner with right margin, used inside the Save and Delete buttons while
    /// _saving is true.
    /// </summary>
    private static void AddButtonSpinner(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenComponent<MudProgressCircular>(sequence);
        builder.AddComponentParameter(sequence + 1, "Size", Size.Small);
        builder.AddComponentParameter(sequence + 2, "Indeterminate", true);
        builder.AddComponentParameter(sequence + 3, "Class", "mr-1");
        builder.CloseComponent();
    }

    /// <summary>
    /// Mutable form model bound to the edit dialog. Its defaults match the values ShowCreateModal
    /// sets, and string properties start empty rather than null so the text fields always receive a
    /// value.
    /// </summary>
    private class IdpFormData
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Protocol { get; set; } = "oidc";
        public string Authority { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        public string CallbackPath { get; set; } = string.Empty;
        public string Scopes { get; set; } = "openid;profile;email";
        public bool AutoProvisionUsers { get; set; } = true;
        public string AllowedDomains { get; set; } = string.Empty;
    }
}
