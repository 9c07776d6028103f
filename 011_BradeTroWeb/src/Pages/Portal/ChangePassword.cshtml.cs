/*
 * Handles the signed-in user's password change form. The three bound fields arrive on post and are
 * checked in a fixed order, and the first failed check re-renders the page with an error before
 * any command is sent. Only when all checks pass and the user id parses is a ChangePasswordCommand
 * sent through MediatR. Both success and failure end by re-rendering the same page with a message.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using MelneVex.Identity.Application.Users.Commands;
using MelneVex.Identity.Domain.Common;

namespace BradeTro.Web.Pages.Portal;

[Authorize]
public class ChangePasswordModel : PageModel
{
    private readonly ISender _sender;
    private readonly ILogger<ChangePasswordModel> _logger;

    [BindProperty]
    public string CurrentPassword { get; set; } = string.Empty;

    [BindProperty]
    public string NewPassword { get; set; } = string.Empty;

    [BindProperty]
    public string ConfirmPassword { get; set; } = string.Empty;

    public ChangePasswordModel(ISender sender, ILogger<ChangePasswordModel> logger)
    {
        _sender = sender;
        _logger = logger;
    }

    public string? ErrorMessage { get; private set; }
    public string? SuccessMessage { get; private set; }

    /// <summary>
    /// Reads the NameIdentifier claim and yields Guid.Empty when the claim is missing or is not a
    /// Guid, so callers must test for Guid.Empty rather than for null.
    /// </summary>
    private Guid UserId
    {
        get
        {
            var idClaim = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
            return Guid.TryParse(idClaim, out var id) ? id : Guid.Empty;
        }
    }

    public void OnGet() { }

    public async Task<IActionResult> OnPostAsync()
    {
        // Each check returns early, so only one error shows at a time, and the identity check
        // comes after the field checks.
        if (string.IsNullOrEmpty(CurrentPassword))
        {
            ErrorMessage = "Current password is required.";
            return Page();
        }
        if (string.IsNullOrEmpty(NewPassword))
        {
            ErrorMessage = "New password is required.";
            return Page();
        }
        // Ordinal string comparison, so "abc" and "abc " count as different.
        if (NewPassword != ConfirmPassword)
        {
            ErrorMessage = "New passwords do not match.";
            return Page();
        }
        // Stops here rather than sending a command for Guid.Empty.
        if (UserId == Guid.Empty)
        {
            ErrorMessage = "User not found.";
            return Page();
        }

        try
        {
            var command = new ChangePasswordCommand(UserId, CurrentPassword, NewPassword);
            await _sender.Send(command);
            SuccessMessage = "Password changed successfully!";
            // On success the bound values are cleared so the passwords are not kept on the model.
            CurrentPassword = string.Empty;
            NewPassword = string.Empty;
            ConfirmPassword = string.Empty;
        }
        catch (DomainException ex)
        {
            // Domain errors show their own message unchanged, while any other exception gets an
            // "An error occurred: " prefix.
            _logger.LogError(ex, "[Portal.ChangePassword] OnPostAsync: domain error: {Message}", ex.Message);
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Portal.ChangePassword] OnPostAsync: error");
            ErrorMessage = "An error occurred: " + ex.Message;
        }

        return Page();
    }
}
