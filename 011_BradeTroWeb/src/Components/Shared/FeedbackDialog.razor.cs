/*
 * Code-behind for the feedback dialog. It takes the category, summary and details bound from the
 * markup. On submit it looks up the signed-in user, sends everything with the current page to the
 * feedback service, and reports the result in a snackbar. The _submitting flag blocks a second
 * submit and drives the button's disabled and "sending" state.
 */
using BradeTro.Web.Services.Feedback;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Components.Shared;

/// <summary>
/// Feedback dialog. Captures the current page automatically from the router so the
/// submitter never has to retype where they were; only a category (default improvement),
/// a short summary, and optional details are user-entered.
/// </summary>
public partial class FeedbackDialog
{
    [CascadingParameter] MudBlazor.IMudDialogInstance Dialog { get; set; } = null!;
    [Inject] ILogger<FeedbackDialog> Logger { get; set; } = null!;
    [Inject] NavigationManager Navigation { get; set; } = null!;
    [Inject] AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] ISnackbar Snackbar { get; set; } = null!;
    [Inject] ILocalizationService Loc { get; set; } = null!;
    [Inject] IFeedbackService Feedback { get; set; } = null!;

    string CurrentPage
    {
        get
        {
            // Page the user is on. Falls back to "/" when it can't be resolved.
            var path = Navigation.ToBaseRelativePath(Navigation.Uri);
            // If the URI is the base plus apps/5, path is "apps/5" and this returns "/apps/5". At
            // the base URI itself path is empty, so it returns "/".
            return !string.IsNullOrWhiteSpace(path) ? "/" + path : "/";
        }
    }

    string _category = "Improvement";
    string _summary = "";
    string _details = "";
    DialogOptions _dialogOptions = null!;
    bool _submitting;

    /// <summary>
    /// This runs before the first render, so the markup's ??= fallback finds this instance and
    /// BackdropClick = false takes effect.
    /// </summary>
    protected override void OnInitialized() =>
        _dialogOptions = new DialogOptions
        {
            CloseButton = true,
            MaxWidth = MaxWidth.Large,
            FullWidth = true,
            BackdropClick = false,
        };

    async Task SubmitAsync()
    {
        // This repeats the button's disabled condition, so a whitespace-only summary or a second
        // click while sending does nothing.
        if (string.IsNullOrWhiteSpace(_summary) || _submitting) return;
        _submitting = true;
        try
        {
            string? user = null;
            try
            {
                var auth = await AuthStateProvider.GetAuthenticationStateAsync();
                // The user is taken from the identity name, then the preferred_username claim,
                // then NameIdentifier. If none of these exists it stays null.
                user = auth.User.Identity?.Name
                       ?? auth.User.FindFirst("preferred_username")?.Value
                       ?? auth.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
            }
            catch (Exception authEx)
            {
                // Best-effort: an unresolvable identity just files the report unattributed
                // rather than blocking the submission — but leave a trace.
                Logger.LogWarning(authEx, "[feedback] could not resolve the submitting user");
            }

            // Text is trimmed before sending, null details become an empty string, and user may be
            // null.
            await Feedback.SubmitAsync(_category, _summary.Trim(), _details?.Trim() ?? "", CurrentPage, user);
            Snackbar.Add(Loc["Feedback.Submitted"], Severity.Success);
            Dialog.Close();
        }
        catch (Exception ex)
        {
            // Failure degrades to a snack rather than a blocking error. Logged
            // here so a backend exception is never swallowed silently.
            Logger.LogError(ex, "[feedback] submit failed");
            Snackbar.Add(Loc["Feedback.SubmitFailed"], Severity.Error);
        }
        finally
        {
            // The flag is reset in finally so the button turns back on after a failure and the
            // user can retry.
            _submitting = false;
        }
    }

    void Cancel() => Dialog.Cancel();
}
