/*
 * Shows a form dialog for a new proxy target and sends the entered values to
 * ProxyTargetService.CreateAsync when the user confirms. The render tree binds each text field to
 * a private field, and each field's change callback writes the new value back. Typing a name fills
 * in the slug automatically until the user edits the slug field directly. Clicking Create checks
 * the required fields again, trims and lowercases the values, and fills in fallbacks. On success
 * the dialog closes with the slug as its result. On failure the error is logged, shown in a
 * snackbar, and the dialog stays open.
 */
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Proxy;

public class ProxyTargetDialog : ComponentBase
{
    /// <summary>
    /// The hosting dialog instance, provided by the dialog service that opened this component;
    /// Cancel and a successful create close the dialog through it.
    /// </summary>
    [CascadingParameter] public IMudDialogInstance MudDialog { get; set; } = default!;

    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ILogger<ProxyTargetDialog> Logger { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ProxyTargetService Service { get; set; } = default!;

    private string _name = "";
    private string _slug = "";
    private string _description = "";
    private string _subdomain = "";
    /// <summary>
    /// This default is the same value that OnCreateClick falls back to when the host field is left
    /// blank.
    /// </summary>
    private string _targetHost = "127.0.0.1";
    private int _targetPort = 8080;
    /// <summary>
    /// Set true while CreateAsync is awaited; it disables the Create button so a second click
    /// cannot start a second create.
    /// </summary>
    private bool _creating;
    private bool _nameError;
    private bool _slugError;
    /// <summary>
    /// Becomes true on the first direct edit of the slug and is never reset, so from then on name
    /// changes no longer overwrite the slug.
    /// </summary>
    private bool _slugTouched;

    /// <summary>
    /// The sequence numbers passed to each builder call are fixed constants tied to their position
    /// in the code; Blazor compares them between renders to match elements, so they must stay
    /// unique and must not be computed at runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(2);
            content.AddComponentParameter(3, "Spacing", 3);
            content.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(5);
                stack.AddComponentParameter(6, "Typo", Typo.body2);
                stack.AddComponentParameter(7, "Color", Color.Secondary);
                stack.AddAttribute(8, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(9, Loc["ProxyTargetDialogHelp"]);
                }));
                stack.CloseComponent();
                stack.AddMarkupContent(10, "\n\n            ");

                stack.OpenComponent<MudTextField<string>>(11);
                stack.AddComponentParameter(12, "Label", Loc["ProxyTargetName"]);
                stack.AddComponentParameter(13, "Value", _name);
                stack.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, OnNameChanged));
                stack.AddComponentParameter(15, "Required", true);
                stack.AddComponentParameter(16, "Error", _nameError);
                stack.AddComponentParameter(17, "ErrorText", Loc["ProxyTargetNameRequired"]);
                stack.AddComponentParameter(18, "HelperText", Loc["ProxyTargetNameHelp"]);
                stack.AddComponentParameter(19, "Variant", Variant.Outlined);
                stack.AddComponentParameter(20, "Immediate", true);
                stack.CloseComponent();
                stack.AddMarkupContent(21, "\n\n            ");

                stack.OpenComponent<MudTextField<string>>(22);
                stack.AddComponentParameter(23, "Label", Loc["ProxyTargetSlug"]);
                stack.AddComponentParameter(24, "Value", _slug);
                stack.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSlugChanged));
                stack.AddComponentParameter(26, "Required", true);
                stack.AddComponentParameter(27, "Error", _slugError);
                stack.AddComponentParameter(28, "ErrorText", Loc["ProxyTargetSlugRequired"]);
                stack.AddComponentParameter(29, "HelperText", Loc["ProxyTargetSlugHelp"]);
                stack.AddComponentParameter(30, "Variant", Variant.Outlined);
                stack.AddComponentParameter(31, "Immediate", true);
                stack.CloseComponent();
                stack.AddMarkupContent(32, "\n\n            ");

                stack.OpenComponent<MudTextField<string>>(33);
                stack.AddComponentParameter(34, "Label", Loc["ProxyTargetSubdomainLabel"]);
                stack.AddComponentParameter(35, "HelperText", Loc["ProxyTargetSubdomainHelp"]);
                stack.AddComponentParameter(36, "Variant", Variant.Outlined);
                stack.AddComponentParameter(37, "Value", _subdomain);
                // Left blank, the subdomain is replaced with the normalized slug at create time.
                stack.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _subdomain = value));
                stack.CloseComponent();
                stack.AddMarkupContent(39, "\n\n            ");

                stack.OpenComponent<MudTextField<string>>(40);
                stack.AddComponentParameter(41, "Label", Loc["ProxyTargetDescription"]);
                stack.AddComponentParameter(42, "Variant", Variant.Outlined);
                stack.AddComponentParameter(43, "Value", _description);
                stack.AddComponentParameter(44, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _description = value));
                stack.CloseComponent();
                stack.AddMarkupContent(45, "\n\n            ");

                stack.OpenComponent<MudGrid>(46);
                stack.AddAttribute(47, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<MudItem>(48);
                    grid.AddComponentParameter(49, "xs", 12);
                    grid.AddComponentParameter(50, "md", 8);
                    grid.AddAttribute(51, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(52);
                        item.AddComponentParameter(53, "Label", Loc["ProxyTargetHost"]);
                        item.AddComponentParameter(54, "HelperText", Loc["ProxyTargetHostHelp"]);
                        item.AddComponentParameter(55, "Variant", Variant.Outlined);
                        item.AddComponentParameter(56, "Value", _targetHost);
                        item.AddComponentParameter(57, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _targetHost = value));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                    grid.AddMarkupContent(58, "\n                ");

                    grid.OpenComponent<MudItem>(59);
                    grid.AddComponentParameter(60, "xs", 12);
                    grid.AddComponentParameter(61, "md", 4);
                    grid.AddAttribute(62, "ChildContent", (RenderFragment)(item =>
                    {
                        // Bound as an int with a numeric input; there is no range check here, so
                        // any int the field accepts is passed straight to CreateAsync.
                        item.OpenComponent<MudTextField<int>>(63);
                        item.AddComponentParameter(64, "Label", Loc["ProxyTargetPort"]);
                        item.AddComponentParameter(65, "HelperText", Loc["ProxyTargetPortHelp"]);
                        item.AddComponentParameter(66, "Variant", Variant.Outlined);
                        item.AddComponentParameter(67, "InputType", InputType.Number);
                        item.AddComponentParameter(68, "Value", _targetPort);
                        item.AddComponentParameter(69, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _targetPort = value));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                stack.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(70, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(71);
            actions.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(73, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(74, Loc["Cancel"]);
            }));
            actions.CloseComponent();
            actions.AddMarkupContent(75, "\n        ");

            actions.OpenComponent<MudButton>(76);
            actions.AddComponentParameter(77, "Color", Color.Primary);
            actions.AddComponentParameter(78, "Variant", Variant.Filled);
            // Bound to _creating, so the button is disabled only while a create call is in
            // progress.
            actions.AddComponentParameter(79, "Disabled", _creating);
            actions.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCreateClick));
            actions.AddAttribute(81, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(82, Loc["ProxyTargetCreate"]);
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Updates the name and its error flag, then regenerates the slug and its error flag unless the
    /// user has taken over the slug. A name such as "!!!" produces an empty slug, so the slug error
    /// shows as well.
    /// </summary>
    private void OnNameChanged(string value)
    {
        _name = value;
        _nameError = string.IsNullOrWhiteSpace(value);
        if (!_slugTouched)
        {
            _slug = ToSlug(value);
            _slugError = string.IsNullOrWhiteSpace(_slug);
        }
    }

    /// <summary>
    /// Any direct edit counts as taking over the slug, including clearing the field. After that,
    /// the slug stays empty until the user types one.
    /// </summary>
    private void OnSlugChanged(string value)
    {
        _slug = value;
        _slugTouched = true;
        _slugError = string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Lowercases the input and keeps only letters and digits, putting one dash in place of each
    /// run of other characters. For example, "  My API v2! " is trimmed and lowercased to "my api
    /// v2!", builds "my-api-v2-", and returns "my-api-v2". char.IsLetterOrDigit also accepts
    /// non-ASCII letters, so those are kept. A null or empty input returns an empty string.
    /// </summary>
    private static string ToSlug(string value)
    {
        var slug = (value ?? "").Trim().ToLowerInvariant();
        var sb = new System.Text.StringBuilder();
        foreach (var c in slug)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
            else if (sb.Length > 0 && sb[^1] != '-')
            {
                sb.Append('-');
            }
        }
        // A trailing separator still leaves one dash at the end, which this trim removes.
        return sb.ToString().Trim('-');
    }

    private void Cancel() => MudDialog.Cancel();

    private async Task OnCreateClick()
    {
        // The error flags are otherwise set only by the change handlers, so they must be computed
        // again here; without this, a user who never typed in a field could submit it empty.
        _nameError = string.IsNullOrWhiteSpace(_name);
        _slugError = string.IsNullOrWhiteSpace(_slug);
        if (_nameError || _slugError)
        {
            Snackbar.Add(Loc["ProxyTargetDialogValidation"], Severity.Warning);
            return;
        }

        _creating = true;
        try
        {
            await Service.CreateAsync(
                _slug.Trim().ToLowerInvariant(),
                _name.Trim(),
                _description?.Trim() ?? "",
                string.IsNullOrWhiteSpace(_subdomain) ? _slug.Trim().ToLowerInvariant() : _subdomain.Trim().ToLowerInvariant(),
                string.IsNullOrWhiteSpace(_targetHost) ? "127.0.0.1" : _targetHost.Trim(),
                _targetPort);
            // The dialog result carries the slug field's value, so the caller can identify the new
            // target.
            MudDialog.Close(DialogResult.Ok(_slug));
        }
        catch (Exception ex)
        {
            // Any exception from CreateAsync is caught. It is logged with its message and shown to
            // the user, and the dialog stays open with the entered values so the user can correct
            // them and try again.
            Logger.LogError(ex, "[ProxyTargetDialog] Create failed: {Message}", ex.Message);
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            // Runs on both success and failure, so the Create button is enabled again after an
            // error.
            _creating = false;
        }
    }
}
