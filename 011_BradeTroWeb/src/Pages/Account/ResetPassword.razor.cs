/*
 * Handles the reset-password form that the mailed link opens. The token comes from the link's
 * query; the new password and its confirmation are bound from the markup, checked, then sent as a
 * ResetPasswordCommand through MediatR. _success swaps the form for a confirmation with the way to
 * sign in, _isProcessing disables the button and shows a spinner, and _errorMessage shows an alert
 * (the command's result.Error when it refuses the token).
 */
using MelneVex.Identity.Application.Users.Commands.Account;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Pages.Account;

[Route("/account/reset-password")]
[AllowAnonymous]
[Layout(typeof(BradeTro.Web.Components.Layout.MinimalLayout))]
public partial class ResetPassword
{
    [Inject]
    private ILogger<ResetPassword> Logger { get; set; } = default!;
    [Inject]
    private ILocalizationService Loc { get; set; } = default!;
    [Inject]
    private MediatR.ISender Sender { get; set; } = default!;

    /// <summary>The token of the mailed link (?token=...).</summary>
    [SupplyParameterFromQuery]
    public string? Token { get; set; }

    private string _newPassword = "";
    private string _confirmPassword = "";
    private bool _isProcessing;
    private bool _success;
    private string? _errorMessage;

    private async Task Submit()
    {
        // Both checks return before any send, as on the change-password page.
        if (string.IsNullOrEmpty(_newPassword))
        {
            _errorMessage = "New password is required.";
            return;
        }
        if (_newPassword != _confirmPassword)
        {
            _errorMessage = "New passwords do not match.";
            return;
        }

        _isProcessing = true;
        _errorMessage = null;

        try
        {
            var result = await Sender.Send(new ResetPasswordCommand(Token ?? "", _newPassword));

            // A refused token keeps the form visible with result.Error shown.
            _success = result.Success;
            if (!result.Success)
                _errorMessage = result.Error;
        }
        catch (Exception ex)
        {
            // A password the policy refuses arrives here as a DomainException with its own message.
            Logger.LogError(ex, "[Account.ResetPassword] Submit: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally { _isProcessing = false; }
    }
}
