/*
 * Renders one wizard step that prefills a hostname, lets the operator edit it and applies it on
 * the server with hostnamectl. The entered text lives in the shared SetupWizardState, and every
 * check trims and lowercases it before matching IsValidHostname, so the stored value may keep its
 * original casing. OnEnterAsync fills an empty field and always returns true, while ValidateAsync
 * sets or clears State.LastError, which the render shows as an alert. The button runs SaveAsync,
 * which validates again, marks State busy, runs the command and clears the busy flag in every
 * outcome. A failed command is logged and reported, and OnSet still fires.
 */
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Components.Wizard;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
namespace BradeTro.Web.Components.Pages.Auth.Wizard;
public class HostnameStep : ComponentBase, IWizardStep
{
    private const string HostnameIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 13H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1v-6c0-.55-.45-1-1-1zM7 19c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM20 3H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1zM7 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>";

    /// <summary>
    /// Holds the hostname text, the busy flag and the last error that this step reads and writes.
    /// Render and save both depend on it being set.
    /// </summary>
    [Parameter][EditorRequired] public SetupWizardState State { get; set; } = default!;
    [Parameter] public BradeTro.Web.Services.Portal.ILocalizationService Loc { get; set; } = default!;
    /// <summary>
    /// Fired after every save attempt that passes validation, whether the command succeeded or
    /// threw.
    /// </summary>
    [Parameter] public EventCallback OnSet { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ILogger<HostnameStep> Logger { get; set; } = default!;
    public string Title => "Hostname";
    public string Description => "Set the machine name";
    /// <summary>
    /// Drives the button's Disabled state. "  MyHost " counts as valid, because it is checked as
    /// "myhost".
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(State.Hostname)
        && IsValidHostname(State.Hostname.Trim().ToLowerInvariant());

    /// <summary>
    /// Sequence numbers are fixed literals for each source position, as Blazor's diffing needs. The
    /// numbers inside a conditional block keep their values whether or not that block renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 4);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(3);
            content.AddComponentParameter(4, "Spacing", 1);
            content.AddComponentParameter(5, "AlignItems", (AlignItems?)AlignItems.Center);
            content.AddAttribute(6, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudIcon>(7);
                header.AddComponentParameter(8, "Icon", HostnameIcon);
                header.AddComponentParameter(9, "Size", Size.Large);
                header.AddComponentParameter(10, "Color", Color.Primary);
                header.CloseComponent();

                header.OpenComponent<MudText>(11);
                header.AddComponentParameter(12, "Typo", Typo.h5);
                header.AddComponentParameter(13, "Style", "font-weight:600;");
                header.AddAttribute(14, "ChildContent", (RenderFragment)(text => text.AddContent(15, Loc["SetHostname"])));
                header.CloseComponent();

                header.OpenComponent<MudText>(16);
                header.AddComponentParameter(17, "Typo", Typo.body2);
                header.AddComponentParameter(18, "Color", Color.Default);
                header.AddComponentParameter(19, "Align", Align.Center);
                header.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, Loc["SetHostnameDescription"])));
                header.CloseComponent();
            }));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(22);
            content.AddComponentParameter(23, "Label", Loc["Hostname"]);
            content.AddComponentParameter(24, "Variant", Variant.Outlined);
            content.AddComponentParameter(25, "FullWidth", true);
            content.AddComponentParameter(26, "HelperText", Loc["HostnameHelper"]);
            // Immediate pushes every keystroke into State.Hostname. IsValid, and with it the
            // button's Disabled state, is then recomputed on the next render rather than on blur.
            content.AddComponentParameter(27, "Immediate", true);
            content.AddComponentParameter(28, "Value", State.Hostname);
            content.AddComponentParameter(29, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => State.Hostname = value));
            content.CloseComponent();

            content.OpenComponent<MudText>(30);
            content.AddComponentParameter(31, "Typo", Typo.caption);
            content.AddComponentParameter(32, "Color", Color.Default);
            content.AddAttribute(33, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(34, Loc["CurrentMachineName"]);
                text.AddContent(35, ": ");
                text.OpenElement(36, "code");
                text.AddContent(37, Environment.MachineName);
                text.CloseElement();
            }));
            content.CloseComponent();

            content.OpenComponent<MudButton>(38);
            content.AddComponentParameter(39, "Variant", Variant.Filled);
            content.AddComponentParameter(40, "Color", Color.Primary);
            content.AddComponentParameter(41, "FullWidth", true);
            content.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            // The button stays disabled while a save is running, so a second click cannot start
            // another command before the first finishes.
            content.AddComponentParameter(43, "Disabled", !IsValid || State.SettingHostname);
            content.AddAttribute(44, "ChildContent", (RenderFragment)(button =>
            {
                if (State.SettingHostname)
                {
                    button.OpenComponent<MudProgressCircular>(45);
                    button.AddComponentParameter(46, "Size", Size.Small);
                    button.AddComponentParameter(47, "Indeterminate", true);
                    button.AddComponentParameter(48, "Class", "mr-2");
                    button.CloseComponent();
                }
                button.AddContent(49, Loc["SetHostnameButton"]);
            }));
            content.CloseComponent();

            // The alert only appears while LastError is non-empty. Its close icon clears the error
            // through State, which removes the alert on the next render.
            if (!string.IsNullOrEmpty(State.LastError))
            {
                content.OpenComponent<MudAlert>(50);
                content.AddComponentParameter(51, "Severity", Severity.Error);
                content.AddComponentParameter(52, "Dense", true);
                content.AddComponentParameter(53, "ShowCloseIcon", true);
                content.AddComponentParameter(54, "CloseIconClicked",
                    EventCallback.Factory.Create<MudAlert>(this, () => State.ClearError()));
                content.AddAttribute(55, "ChildContent", (RenderFragment)(alert => alert.AddContent(56, State.LastError)));
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    public async Task<bool> OnEnterAsync()
    {
        // Only null or empty is replaced. A whitespace-only value is kept, and the validation
        // after it then rejects it.
        if (string.IsNullOrEmpty(State.Hostname))
            State.Hostname = Environment.MachineName.ToLowerInvariant();
        return await Task.FromResult(true);
    }

    public Task<bool> ValidateAsync()
    {
        // The trimmed, lowercased copy is used only for checking. State.Hostname itself is left
        // unchanged.
        var value = State.Hostname?.Trim().ToLowerInvariant() ?? "";
        if (string.IsNullOrEmpty(value))
        {
            State.LastError = "Hostname is required.";
            return Task.FromResult(false);
        }
        if (!IsValidHostname(value))
        {
            State.LastError = "Invalid hostname format. Use lowercase letters, numbers, and hyphens.";
            return Task.FromResult(false);
        }
        // The error is cleared on success, so an alert from an earlier failed check does not
        // linger.
        State.ClearError();
        return Task.FromResult(true);
    }
    private async Task SaveAsync()
    {
        var isValid = await ValidateAsync();
        if (!isValid) return;
        // These repeat the checks ValidateAsync just made, and they also give the non-null,
        // normalized hostname used below.
        if (string.IsNullOrWhiteSpace(State.Hostname)) return;

        var hostname = State.Hostname.Trim().ToLowerInvariant();
        if (!IsValidHostname(hostname)) return;

        // The flag is set and a render is forced before the await, so the spinner and disabled
        // button show while the command runs.
        State.SettingHostname = true;
        State.ClearError();
        StateHasChanged();
        try
        {
            // At this point the hostname has matched the pattern, so it holds only lowercase
            // letters, digits and hyphens. The 2>&1 redirect merges the shell's stderr into
            // stdout.
            await BashExecutor.RunAsync($"hostnamectl set-hostname {hostname} 2>&1");
            Snackbar.Add($"Hostname set to {hostname}", Severity.Success);
        }
        catch (Exception ex)
        {
            // Non-fatal: log, report and continue.
            Logger.LogWarning(ex,
                "[HostnameStep] hostnamectl failed (non-fatal): {ExType}: {ExMessage}",
                ex.GetType().Name, ex.Message);
            // Reports the failure with a message and the method's location. The catch does not
            // return, so the step carries on.
            ErrorHandler.Report(
                "Could not set hostname (you can set it later from Settings)",
                $"{nameof(HostnameStep)}.{nameof(SaveAsync)}",
                null,
                ex);
        }
        finally
        {
            // Runs after success and after failure, so the button is never left in its busy state.
            State.SettingHostname = false;
        }

        if (OnSet.HasDelegate) await OnSet.InvokeAsync();
    }

    /// <summary>
    /// Accepts at most 63 characters. The value must start and end with a letter or digit and may
    /// have hyphens only inside. "web-01" passes, while "-web" and "web-" fail. A single character
    /// such as "a" does not match, since the pattern needs separate first and last characters.
    /// </summary>
    private static bool IsValidHostname(string s)
        => s.Length <= 63
           && System.Text.RegularExpressions.Regex.IsMatch(s, @"^[a-z0-9][a-z0-9\-]*[a-z0-9]$");
}
