/*
 * Makes sure the shared wizard state holds a random admin password, lets the operator replace it,
 * and copies it to the clipboard through JavaScript interop. The password lives only in the State
 * parameter, so whatever is generated here is what later steps see.
 */
using System.Security.Cryptography;
using BradeTro.Web.Components.Wizard;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.Infra.Wizard;

/// <summary>
/// The Configure step. Auto-generates a random admin password on first
/// entry; the operator can regenerate it or copy it to the clipboard.
/// </summary>
public partial class CredentialsStep : ComponentBase, IWizardStep
{
    /// <summary>
    /// The alphabet has 62 symbols, so a 24-character password drawn from it carries about 24 ×
    /// log2(62) ≈ 143 bits of entropy.
    /// </summary>
    private const string PasswordAlphabet =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    [Parameter, EditorRequired] public ProvisionWizardState State { get; set; } = null!;
    [Parameter] public ILocalizationService Loc { get; set; } = null!;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ILogger<CredentialsStep> Logger { get; set; } = null!;

    public string Title => Loc["InfraProvisionStepCredentials"];
    public string Description => Loc["InfraProvisionPasswordHelp"];
    /// <summary>
    /// A whitespace-only password counts as missing. ValidateAsync reports this same value.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(State.AdminPassword);

    /// <summary>
    /// Always lets the wizard proceed. A password already in State is kept, so returning to the
    /// step does not change it.
    /// </summary>
    public Task<bool> OnEnterAsync()
    {
        // First entry: generate so the user always starts with a strong
        // randomized password rather than blank.
        if (string.IsNullOrWhiteSpace(State.AdminPassword))
        {
            State.AdminPassword = GeneratePassword();
        }
        return Task.FromResult(true);
    }

    public Task<bool> OnLeaveAsync() => Task.FromResult(true);

    public Task<bool> ValidateAsync() => Task.FromResult(IsValid);

    /// <summary>
    /// Replaces the password unconditionally, unlike the blank-only checks on entry and first
    /// render.
    /// </summary>
    private void Regenerate() => State.AdminPassword = GeneratePassword();

    /// <summary>
    /// GetString draws each character uniformly from the alphabet using the cryptographic random
    /// generator.
    /// </summary>
    private static string GeneratePassword()
    {
        // 24 chars, safe to paste into a deploy record / env file:
        // [A-Z a-z 0-9] only, no punctuation that could mangle in a shell.
        return RandomNumberGenerator.GetString(PasswordAlphabet, 24);
    }

    /// <summary>
    /// Runs after every render but acts only on the first one and only while the password is blank,
    /// so it never replaces a password set by OnEnterAsync or Regenerate.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        // Make sure a password is present even if the step rendered
        // before it was entered.
        if (firstRender && string.IsNullOrWhiteSpace(State.AdminPassword))
        {
            State.AdminPassword = GeneratePassword();
        }
    }

    private async Task CopyPasswordAsync()
    {
        // With nothing to copy, there is no interop call and no snackbar.
        if (string.IsNullOrEmpty(State.AdminPassword)) return;
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", State.AdminPassword);
            Snackbar.Add(Loc["CopiedToClipboard"], global::MudBlazor.Severity.Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Copy password failed");
            // Fallback when the browser call throws, for example when clipboard access is refused.
            // The password itself appears in the snackbar so the operator can still copy it by
            // hand.
            Snackbar.Add(State.AdminPassword, global::MudBlazor.Severity.Info);
        }
    }
}
