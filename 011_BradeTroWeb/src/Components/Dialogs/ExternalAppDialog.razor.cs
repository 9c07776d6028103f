/*
 * Builds an add-or-edit dialog for an external application entirely in code through a hand-written
 * render tree. It copies the passed entity into private fields once, binds every input to those
 * fields, and never touches the entity itself. Typing a name keeps suggesting a slug until the
 * slug field is edited by hand. Saving checks the two required fields again, then calls either
 * create or update on the injected service, depending on whether an entity was passed. It closes
 * the dialog with a positive result on success and keeps it open with an error toast on failure.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;

namespace BradeTro.Web.Components.Dialogs;

public class ExternalAppDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the surrounding MudBlazor dialog when this component is shown through the dialog
    /// service; Cancel and OnSaveClick use it to end the dialog.
    /// </summary>
    [CascadingParameter] public IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// Null means create mode and non-null means edit mode; _app mirrors it and drives the slug
    /// lock, the button caption and which service call runs.
    /// </summary>
    [Parameter] public ExternalApp? App { get; set; }
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Inject] private ILogger<ExternalAppDialog> Logger { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ExternalAppService Service { get; set; } = null!;

    private ExternalApp? _app => App;
    private string _name = "";
    private string _slug = "";
    private string _description = "";
    private string _subdomain = "";
    private string _baseDomain = "";
    /// <summary>
    /// Default port for a new app; OnInitialized overwrites it in edit mode.
    /// </summary>
    private int _listenPort = 8080;
    private string _composeContent = "";
    private bool _infraPostgres;
    private bool _infraRedis;
    private bool _infraMinio;
    private bool _infraNats;
    /// <summary>
    /// True while a save is awaiting the service; it disables the primary button so a second click
    /// cannot start a parallel save.
    /// </summary>
    private bool _saving;
    private bool _nameError;
    private bool _slugError;
    /// <summary>
    /// Set by the first manual slug edit and never cleared in this component, so from then on name
    /// edits stop regenerating the slug.
    /// </summary>
    private bool _slugTouched;

    /// <summary>
    /// Sequence numbers passed to the builder are fixed literals so Blazor's diffing can match each
    /// frame to the same position on every render; gaps in the numbering are harmless, but reusing
    /// a number within one fragment would confuse the diff.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The root dialog gets two fragments, DialogContent for the form and DialogActions for the
        // buttons.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(2);
            content.AddComponentParameter(3, "Spacing", 3);
            content.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(5);
                stack.AddComponentParameter(6, "Typo", Typo.body2);
                stack.AddComponentParameter(7, "Color", Color.Secondary);
                stack.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(9, Loc["ExternalAppDialogHelp"])));
                stack.CloseComponent();

                stack.OpenComponent<MudTextField<string>>(11);
                stack.AddComponentParameter(12, "Label", Loc["ExternalAppName"]);
                stack.AddComponentParameter(13, "Value", _name);
                stack.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, OnNameChanged));
                stack.AddComponentParameter(15, "Required", true);
                stack.AddComponentParameter(16, "Error", _nameError);
                stack.AddComponentParameter(17, "ErrorText", Loc["ExternalAppNameRequired"]);
                stack.AddComponentParameter(18, "HelperText", Loc["ExternalAppName"]);
                stack.AddComponentParameter(19, "Variant", Variant.Outlined);
                // Immediate makes MudBlazor raise ValueChanged on each keystroke instead of on
                // blur, so the slug suggestion and the required-field error follow typing live.
                stack.AddComponentParameter(20, "Immediate", true);
                stack.CloseComponent();

                stack.OpenComponent<MudTextField<string>>(22);
                stack.AddComponentParameter(23, "Label", Loc["ExternalAppSlug"]);
                stack.AddComponentParameter(24, "Value", _slug);
                stack.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSlugChanged));
                stack.AddComponentParameter(26, "Required", true);
                stack.AddComponentParameter(27, "Error", _slugError);
                stack.AddComponentParameter(28, "ErrorText", Loc["ExternalAppSlugRequired"]);
                stack.AddComponentParameter(29, "HelperText", Loc["ExternalAppSlugHelp"]);
                stack.AddComponentParameter(30, "Variant", Variant.Outlined);
                stack.AddComponentParameter(31, "Immediate", true);
                // The slug is locked once the app exists, and ExternalAppUpdateModel has no slug
                // field, so the slug can only be chosen at creation.
                stack.AddComponentParameter(32, "Disabled", _app != null);
                stack.CloseComponent();

                stack.OpenComponent<MudTextField<string>>(34);
                stack.AddComponentParameter(35, "Label", Loc["ExternalAppDescription"]);
                stack.AddComponentParameter(36, "Variant", Variant.Outlined);
                stack.AddComponentParameter(37, "Value", _description);
                stack.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _description = v));
                stack.CloseComponent();

                // Subdomain and port share a row from the md breakpoint (7 plus 5 of 12 columns)
                // and stack full width on small screens.
                stack.OpenComponent<MudGrid>(40);
                stack.AddAttribute(41, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<MudItem>(42);
                    grid.AddComponentParameter(43, "xs", 12);
                    grid.AddComponentParameter(44, "md", 7);
                    grid.AddAttribute(45, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(46);
                        item.AddComponentParameter(47, "Label", Loc["ExternalAppSubdomainLabel"]);
                        item.AddComponentParameter(48, "HelperText", Loc["ExternalAppSubdomainHelp"]);
                        item.AddComponentParameter(49, "Variant", Variant.Outlined);
                        item.AddComponentParameter(50, "Value", _subdomain);
                        item.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _subdomain = v));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(53);
                    grid.AddComponentParameter(54, "xs", 12);
                    grid.AddComponentParameter(55, "md", 5);
                    grid.AddAttribute(56, "ChildContent", (RenderFragment)(item =>
                    {
                        // Bound as int with a numeric input, so the value always reaches
                        // _listenPort as an int and no range check is applied here.
                        item.OpenComponent<MudTextField<int>>(57);
                        item.AddComponentParameter(58, "Label", Loc["ExternalAppListenPortLabel"]);
                        item.AddComponentParameter(59, "HelperText", Loc["ExternalAppListenPortHelp"]);
                        item.AddComponentParameter(60, "Variant", Variant.Outlined);
                        item.AddComponentParameter(61, "InputType", InputType.Number);
                        item.AddComponentParameter(62, "Value", _listenPort);
                        item.AddComponentParameter(63, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _listenPort = v));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudTextField<string>>(65);
                stack.AddComponentParameter(66, "Label", Loc["ExternalAppBaseDomainLabel"]);
                stack.AddComponentParameter(67, "HelperText", Loc["ExternalAppBaseDomainHelp"]);
                stack.AddComponentParameter(68, "Variant", Variant.Outlined);
                stack.AddComponentParameter(69, "Value", _baseDomain);
                stack.AddComponentParameter(70, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _baseDomain = v));
                stack.CloseComponent();

                stack.OpenComponent<MudTextField<string>>(72);
                stack.AddComponentParameter(73, "Label", Loc["ExternalAppComposeContent"]);
                // Eight rows give room for a multi-line compose file; this text is later saved as
                // typed, without trimming.
                stack.AddComponentParameter(74, "Lines", 8);
                stack.AddComponentParameter(75, "Variant", Variant.Outlined);
                stack.AddComponentParameter(76, "HelperText", Loc["ExternalAppComposeHelp"]);
                stack.AddComponentParameter(77, "Value", _composeContent);
                stack.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _composeContent = v));
                stack.CloseComponent();

                stack.OpenComponent<MudText>(80);
                stack.AddComponentParameter(81, "Typo", Typo.subtitle2);
                stack.AddComponentParameter(82, "Class", "mt-2");
                stack.AddAttribute(83, "ChildContent", (RenderFragment)(text => text.AddContent(84, Loc["ExternalAppNeedInfra"])));
                stack.CloseComponent();

                stack.OpenComponent<MudStack>(86);
                stack.AddComponentParameter(87, "Row", true);
                stack.AddComponentParameter(88, "Spacing", 2);
                stack.AddAttribute(89, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudCheckBox<bool>>(90);
                    row.AddComponentParameter(91, "Label", Loc["ExternalAppInfraPostgres"]);
                    row.AddComponentParameter(92, "Color", Color.Primary);
                    row.AddComponentParameter(93, "Value", _infraPostgres);
                    row.AddComponentParameter(94, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _infraPostgres = v));
                    row.CloseComponent();

                    row.OpenComponent<MudCheckBox<bool>>(96);
                    row.AddComponentParameter(97, "Label", Loc["ExternalAppInfraRedis"]);
                    row.AddComponentParameter(98, "Color", Color.Primary);
                    row.AddComponentParameter(99, "Value", _infraRedis);
                    row.AddComponentParameter(100, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _infraRedis = v));
                    row.CloseComponent();

                    row.OpenComponent<MudCheckBox<bool>>(102);
                    row.AddComponentParameter(103, "Label", Loc["ExternalAppInfraMinio"]);
                    row.AddComponentParameter(104, "Color", Color.Primary);
                    row.AddComponentParameter(105, "Value", _infraMinio);
                    row.AddComponentParameter(106, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _infraMinio = v));
                    row.CloseComponent();

                    row.OpenComponent<MudCheckBox<bool>>(108);
                    row.AddComponentParameter(109, "Label", Loc["ExternalAppInfraNats"]);
                    row.AddComponentParameter(110, "Color", Color.Primary);
                    row.AddComponentParameter(111, "Value", _infraNats);
                    row.AddComponentParameter(112, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _infraNats = v));
                    row.CloseComponent();
                }));
                stack.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(113, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(114);
            actions.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(116, "ChildContent", (RenderFragment)(text => text.AddContent(117, Loc["Cancel"])));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(119);
            actions.AddComponentParameter(120, "Color", Color.Primary);
            actions.AddComponentParameter(121, "Variant", Variant.Filled);
            // Blazor re-renders when an async handler first yields, so this flag takes effect
            // while the service call is in flight.
            actions.AddComponentParameter(122, "Disabled", _saving);
            actions.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSaveClick));
            actions.AddAttribute(124, "ChildContent", (RenderFragment)(text =>
                text.AddContent(125, _app == null ? Loc["ExternalAppCreate"] : Loc["ExternalAppSave"])));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once, after parameters are first set, so later re-renders do not overwrite in-progress
    /// edits with the entity's values.
    /// </summary>
    protected override void OnInitialized()
    {
        if (_app != null)
        {
            _name = _app.Name;
            _slug = _app.Slug;
            _description = _app.Description;
            _subdomain = _app.Subdomain;
            _baseDomain = _app.BaseDomain;
            _listenPort = _app.ListenPort;
            _composeContent = _app.ComposeContent;
            _infraPostgres = _app.InfraPostgres;
            _infraRedis = _app.InfraRedis;
            _infraMinio = _app.InfraMinio;
            _infraNats = _app.InfraNats;
        }
    }

    /// <summary>
    /// Bound to the name field's ValueChanged; it updates the name error and, unless the slug was
    /// edited by hand, regenerates the slug and its error.
    /// </summary>
    private void OnNameChanged(string value)
    {
        _name = value;
        // Whitespace-only counts as missing, matching the check in OnSaveClick.
        _nameError = string.IsNullOrWhiteSpace(value);
        if (!_slugTouched && _app == null)
        {
            _slug = ToSlug(value);
            // A name made only of punctuation or spaces yields an empty slug, so both fields show
            // an error together.
            _slugError = string.IsNullOrWhiteSpace(_slug);
        }
    }

    private void OnSlugChanged(string value)
    {
        _slug = value;
        // Marking the slug as touched here stops OnNameChanged from overwriting a slug the user
        // typed.
        _slugTouched = true;
        _slugError = string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Builds a lowercase, dash-separated key from free text. Example: "  My App 2.0! " trims and
    /// lowercases to "my app 2.0!", then becomes "my-app-2-0-", and the final trim gives
    /// "my-app-2-0".
    /// </summary>
    private static string ToSlug(string value)
    {
        // A null input is treated as empty and yields an empty string.
        var s = (value ?? "").Trim().ToLowerInvariant();
        var sb = new System.Text.StringBuilder();
        foreach (var c in s)
        {
            // Letters and digits are kept, including non-ASCII letters, because
            // char.IsLetterOrDigit accepts any Unicode letter. Any other character becomes one
            // dash, but only after some text and never twice in a row, so leading separators
            // vanish and runs collapse.
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        // Removes the dash a trailing separator leaves behind.
        return sb.ToString().Trim('-');
    }

    /// <summary>
    /// Ends the dialog as cancelled; nothing was written to App, so there is nothing to roll back.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// Handles the primary button: it validates, then creates or updates, and either closes the
    /// dialog or reports the error while staying open.
    /// </summary>
    private async Task OnSaveClick()
    {
        // Errors are otherwise set only by change handlers, so clicking save on an untouched
        // create form would otherwise slip past with empty fields.
        _nameError = string.IsNullOrWhiteSpace(_name);
        _slugError = string.IsNullOrWhiteSpace(_slug);
        if (_nameError || _slugError)
        {
            // Returns before _saving is set, so the button stays enabled for another try.
            Snackbar.Add(Loc["ExternalAppDialogValidation"], Severity.Warning);
            return;
        }

        // Reset in finally so the button is re-enabled after both success and failure, including
        // when the service throws.
        _saving = true;
        try
        {
            if (_app == null)
            {
                // A hand-typed slug bypasses ToSlug, so only trimming and invariant lowercasing
                // apply here; " My-App " is sent as "my-app". The optional strings fall back to
                // empty so the model never gets null.
                await Service.CreateAsync(new ExternalAppCreateModel(
                    Slug: _slug.Trim().ToLowerInvariant(),
                    Name: _name.Trim(),
                    Description: _description?.Trim() ?? "",
                    ComposeContent: _composeContent ?? "",
                    Subdomain: _subdomain?.Trim() ?? "",
                    BaseDomain: _baseDomain?.Trim() ?? "",
                    ListenPort: _listenPort,
                    InfraPostgres: _infraPostgres,
                    InfraRedis: _infraRedis,
                    InfraMinio: _infraMinio,
                    InfraNats: _infraNats));
                Snackbar.Add(Loc["ExternalAppCreatedToast"], Severity.Success);
            }
            else
            {
                // Identifies the record by _app.Id and sends every editable field except the slug.
                await Service.UpdateAsync(_app.Id, new ExternalAppUpdateModel(
                    Name: _name.Trim(),
                    Description: _description?.Trim() ?? "",
                    ComposeContent: _composeContent ?? "",
                    Subdomain: _subdomain?.Trim() ?? "",
                    BaseDomain: _baseDomain?.Trim() ?? "",
                    ListenPort: _listenPort,
                    InfraPostgres: _infraPostgres,
                    InfraRedis: _infraRedis,
                    InfraMinio: _infraMinio,
                    InfraNats: _infraNats));
                Snackbar.Add(Loc["ExternalAppUpdatedToast"], Severity.Success);
            }
            // Only a successful save returns Ok(true), letting the opener tell a save apart from a
            // cancel.
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            // The exception goes to the log with a structured Message property, and its message
            // text is also shown to the user in the toast below.
            Logger.LogError(ex, "[ExternalAppDialog] Save failed: {Message}", ex.Message);
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally { _saving = false; }
    }
}
