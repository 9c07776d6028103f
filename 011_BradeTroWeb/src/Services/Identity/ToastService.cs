/*
 * Shows browser toast notifications by calling a page-side window.toastService.show function
 * through JS interop. Each public method passes a fixed type string of success, error, warning or
 * info along with the title and message.
 */
using Microsoft.JSInterop;

namespace BradeTro.Web.Services.Identity;

public class ToastService
{
    private readonly IJSRuntime _js;

    public ToastService(IJSRuntime js)
    {
        _js = js;
    }

    public async Task ShowSuccessAsync(string title, string message)
    {
        await ShowAsync("success", title, message);
    }

    public async Task ShowErrorAsync(string title, string message)
    {
        await ShowAsync("error", title, message);
    }

    public async Task ShowWarningAsync(string title, string message)
    {
        await ShowAsync("warning", title, message);
    }

    public async Task ShowInfoAsync(string title, string message)
    {
        await ShowAsync("info", title, message);
    }

    private async Task ShowAsync(string type, string title, string message)
    {
        try
        {
            // Every exception is swallowed, so callers never see a failure and no toast appears.
            await _js.InvokeVoidAsync("window.toastService.show", type, title, message);
        }
        catch
        {
            // Ignore JS interop errors (e.g., if page not loaded)
        }
    }
}
