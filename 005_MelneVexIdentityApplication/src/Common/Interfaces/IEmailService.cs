/*
 * Sends three account emails, each given a recipient address and a ready-built link.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

public interface IEmailService
{
    Task SendPasswordResetEmailAsync(string email, string resetUrl);
    Task SendEmailVerificationAsync(string email, string verificationUrl);
    Task SendEmailConfirmationAsync(string email, string confirmationUrl);
}
