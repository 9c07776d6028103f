/*
 * Asks the browser once, through a JavaScript isInIframe function, whether the portal runs inside
 * a frame, and caches the answer; IsInIframe reads false until InitializeAsync has run.
 */
using Microsoft.JSInterop;

namespace BradeTro.Web.Services.Portal;

public class IframeDetectionService : IIframeDetectionService, IAsyncDisposable
{
    private readonly IJSRuntime _js;
    private bool _isInIframe;

    public bool IsInIframe => _isInIframe;

    public IframeDetectionService(IJSRuntime js)
    {
        _js = js;
    }

    public async Task InitializeAsync()
    {
        try
        {
            _isInIframe = await _js.InvokeAsync<bool>("isInIframe");
        }
        catch
        {
            // Any interop failure falls back to reporting that the page is not framed.
            _isInIframe = false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Task.CompletedTask;
    }
}
