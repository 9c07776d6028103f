/*
 * Declares the UI string lookup that pages and components inject: plain and formatted lookups
 * by resource key. LocalizationService implements it over the shared resource localizer.
 */
namespace BradeTro.Web.Services.Portal;

/// <summary>
/// Localized UI strings by resource key.
/// </summary>
public interface ILocalizationService
{
    string this[string key] { get; }
    string this[string key, params object[] args] { get; }

    string Format(string key, params object[] args);
}
