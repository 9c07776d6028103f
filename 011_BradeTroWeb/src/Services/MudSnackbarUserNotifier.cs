/*
 * Shows notifications as MudBlazor snackbars, with one method per severity. Each snackbar has a
 * close icon and a display time that gets shorter as the severity drops.
 */
using MelneVex.Platform.Services.Services;
using MudBlazor;

namespace BradeTro.Web.Services;

/// <summary>
/// Web-side <see cref="IUserNotifier"/> adapter — forwards to MudBlazor's
/// ISnackbar so the presentation page stays framework-free.
/// </summary>
public class MudSnackbarUserNotifier : IUserNotifier
{
    private readonly ISnackbar _snackbar;

    public MudSnackbarUserNotifier(ISnackbar snackbar)
    {
        _snackbar = snackbar;
    }

    public void Error(string message)
        => _snackbar.Add(message, Severity.Error, config =>
        {
            // Durations are in milliseconds: errors stay 6 s, warnings 5 s and info 4 s, so more
            // serious messages remain on screen longer.
            config.VisibleStateDuration = 6000;
            config.ShowCloseIcon = true;
        });

    public void Warning(string message)
        => _snackbar.Add(message, Severity.Warning, config =>
        {
            config.VisibleStateDuration = 5000;
            config.ShowCloseIcon = true;
        });

    public void Info(string message)
        => _snackbar.Add(message, Severity.Info, config =>
        {
            config.VisibleStateDuration = 4000;
            config.ShowCloseIcon = true;
        });
}
