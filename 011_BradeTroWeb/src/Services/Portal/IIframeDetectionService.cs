/*
 * Declares the browser check of whether the portal is shown inside a frame.
 */
namespace BradeTro.Web.Services.Portal;

public interface IIframeDetectionService
{
    /// <summary>False until <see cref="InitializeAsync"/> has run.</summary>
    bool IsInIframe { get; }

    Task InitializeAsync();
}
