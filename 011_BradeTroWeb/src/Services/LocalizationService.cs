/*
 * Resolves UI strings from the shared resource localizer and switches the culture at run time.
 * SetLanguageAsync changes the current cultures, writes the ASP.NET Core culture cookie through
 * JavaScript so later requests can restore the choice, and then raises OnLanguageChanged so
 * listening components re-render with the new strings.
 */
using System.Globalization;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using BradeTro.Web.Services.Portal;

namespace BradeTro.Web.Services;

/// <summary>
/// Wraps IStringLocalizer with event support for reactive UI updates
/// </summary>
public class LocalizationService : ILocalizationService
{
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IJSRuntime _jsRuntime;

    public string this[string key] => _localizer[key];
    public string this[string key, params object[] args] => Format(key, args);

    public string Format(string key, params object[] args)
    {
        var value = _localizer[key];
        // Falls back to the key itself when the resource is missing or empty, so an untranslated
        // entry shows its key name.
        if (string.IsNullOrEmpty(value.Value))
            return key;

        try
        {
            // A template with more placeholders than supplied arguments, such as {1} with one
            // argument, throws FormatException, which is handled below.
            return string.Format(value.Value, args);
        }
        catch (FormatException)
        {
            return value.Value; // Return unformatted if format fails
        }
    }

    public event Action? OnLanguageChanged;

    public LocalizationService(IStringLocalizer<SharedResource> localizer, IJSRuntime jsRuntime)
    {
        _localizer = localizer;
        _jsRuntime = jsRuntime;
    }

    public string GetCurrentLanguage() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    public async Task SetLanguageAsync(string language)
    {
        // Both cultures are set so that text lookup and number or date formatting change together.
        var culture = new CultureInfo(language);
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;

        // Persist to cookie for cross-session persistence
        var cookieValue = $"c={language}|uic={language}";
        // The value uses the c=...|uic=... shape read by ASP.NET Core's cookie culture provider,
        // is URL-escaped, covers the whole site with path=/ and lasts 60 × 60 × 24 × 365 =
        // 31,536,000 seconds, which is one year.
        await _jsRuntime.InvokeVoidAsync("eval", $"document.cookie='.AspNetCore.Culture={Uri.EscapeDataString(cookieValue)};path=/;max-age={60 * 60 * 24 * 365};SameSite=Lax'");

        // Notify all listening components to refresh
        OnLanguageChanged?.Invoke();
    }
}
