/*
 * Handles the forgot-password form's submit. The email is bound from the markup, checked, then
 * sent as a ForgotPasswordCommand through MediatR. The result sets three flags the markup reads:
 * _success swaps the form for the confirmation, _isProcessing disables the button and shows a
 * spinner, and _errorMessage shows an alert.
 */
using MelneVex.Identity.Application.Users.Commands.Account;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Pages.Account;

[Route("/account/forgot-password")]
[AllowAnonymous]
[Layout(typeof(BradeTro.Web.Components.Layout.MinimalLayout))]
public partial class ForgotPassword
{
    [Inject]
    private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject]
    private ILogger<ForgotPassword> Logger { get; set; } = default!;
    [Inject]
    private ILocalizationService Loc { get; set; } = default!;
    [Inject]
    private MediatR.ISender Sender { get; set; } = default!;

    private string _email = "";
    private bool _isProcessing;
    private bool _success;
    private string? _errorMessage;

    private async Task Submit()
    {
        // Blank or whitespace-only input returns before any send, so the button never enters its
        // busy state.
        if (string.IsNullOrWhiteSpace(_email))
        {
            _errorMessage = "Please enter your email address.";
            return;
        }

        _isProcessing = true;
        // Clears the earlier error so a retry does not show a stale message.
        _errorMessage = null;

        // The finally re-enables the button on success, failure and exception alike.
        try
        {
            var result = await Sender.Send(new ForgotPasswordCommand(_email));

            // A failed result keeps the form visible with result.Error shown.
            _success = result.Success;
            if (!result.Success)
                _errorMessage = result.Error;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Account.ForgotPassword] Submit: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally { _isProcessing = false; }
    }
}
