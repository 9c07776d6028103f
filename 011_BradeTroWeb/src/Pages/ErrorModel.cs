/*
 * Page model for the error page that gives each request an id and marks the response as not
 * cacheable. The id comes from the current diagnostic Activity, or from the HTTP trace identifier
 * when no Activity exists.
 */
namespace BradeTro.Web.Pages;

using System.Diagnostics;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[IgnoreAntiforgeryToken]
public class ErrorModel : PageModel
{
    private readonly ILogger<ErrorModel> _logger;
    public string? RequestId { get; set; }

    public bool ShowRequestId => !string.IsNullOrEmpty(this.RequestId);

    public ErrorModel(ILogger<ErrorModel> logger)
    {
        this._logger = logger;
    }

    public void OnGet()
    {
        // Activity.Current is null when no trace is active, and the fallback still sets RequestId.
        // So ShowRequestId turns true whenever either source gives a value.
        this.RequestId = Activity.Current?.Id ?? this.HttpContext.TraceIdentifier;
    }
}
