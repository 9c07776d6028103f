/*
 * Builds HTML messages for password reset, email verification and email confirmation, and sends
 * them all through one private SMTP helper. SMTP settings are read from configuration on every
 * send, and no client or connection is kept between calls. When no host is configured, the message
 * is dropped with a warning instead of raising an error.
 */
using System.Net;
using System.Net.Mail;
using MelneVex.Identity.Application.Common.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Infrastructure.Services;

public class SmtpEmailService : IEmailService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<SmtpEmailService> _logger;

    public SmtpEmailService(IConfiguration configuration, ILogger<SmtpEmailService> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public async Task SendPasswordResetEmailAsync(string email, string resetUrl)
    {
        // The one-hour expiry is only text in the message; nothing in this class enforces it.
        var subject = "Reset Your Password";
        var body = $@"
            <h2>Password Reset Request</h2>
            <p>Click the link below to reset your password:</p>
            <p><a href='{resetUrl}'>Reset Password</a></p>
            <p>This link will expire in 1 hour.</p>
            <p>If you did not request this, please ignore this email.</p>";

        await SendEmailAsync(email, subject, body);
    }

    public async Task SendEmailVerificationAsync(string email, string verificationUrl)
    {
        var subject = "Verify Your Email";
        var body = $@"
            <h2>Email Verification</h2>
            <p>Click the link below to verify your email address:</p>
            <p><a href='{verificationUrl}'>Verify Email</a></p>
            <p>This link will expire in 24 hours.</p>";

        await SendEmailAsync(email, subject, body);
    }

    public async Task SendEmailConfirmationAsync(string email, string confirmationUrl)
    {
        var subject = "Confirm Your Email";
        var body = $@"
            <h2>Welcome!</h2>
            <p>Click the link below to confirm your email address:</p>
            <p><a href='{confirmationUrl}'>Confirm Email</a></p>";

        await SendEmailAsync(email, subject, body);
    }

    private async Task SendEmailAsync(string to, string subject, string htmlBody)
    {
        // The port defaults to 587 and SSL is on when those keys are absent. The from address
        // falls back to a fixed no-reply address.
        var smtpHost = _configuration["Email:Smtp:Host"];
        var smtpPort = _configuration.GetValue<int>("Email:Smtp:Port", 587);
        var smtpUser = _configuration["Email:Smtp:Username"];
        var smtpPass = _configuration["Email:Smtp:Password"];
        var fromAddress = _configuration["Email:FromAddress"] ?? "noreply@sso.local";

        // A missing or empty host makes the method return normally, so a caller cannot tell an
        // unsent message from a sent one except through the log.
        if (string.IsNullOrEmpty(smtpHost))
        {
            _logger.LogWarning("SMTP not configured. Email to {Email} not sent. Subject: {Subject}", to, subject);
            return;
        }

        // Without a username no credentials are attached; the password is used only when a
        // username is set.
        using var client = new SmtpClient(smtpHost, smtpPort)
        {
            EnableSsl = _configuration.GetValue<bool>("Email:Smtp:EnableSsl", true),
            Credentials = string.IsNullOrEmpty(smtpUser) ? null : new NetworkCredential(smtpUser, smtpPass)
        };

        using var message = new MailMessage(fromAddress, to, subject, htmlBody)
        {
            IsBodyHtml = true
        };

        try
        {
            await client.SendMailAsync(message);
            _logger.LogInformation("Email sent to {Email}: {Subject}", to, subject);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send email to {Email}: {Subject}", to, subject);
            // The failure is logged and then rethrown, so the caller still receives the exception.
            throw;
        }
    }
}
