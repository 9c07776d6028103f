/*
 * Reads the entry assembly's informational version once, splits it at '+' into a release part and
 * a short commit part, takes a date from the assembly file's timestamp, and keeps all three in
 * static fields for the page markup.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using System.Reflection;

namespace BradeTro.Web.Components.Pages;

/// <summary>
/// About page component showing system information and license details.
/// </summary>
[Authorize]
public partial class About : ComponentBase
{
    [Inject] private Services.Portal.ILocalizationService Loc { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// These are computed once, when the type is first used, so every render and every user sees
    /// the same values.
    /// </summary>
    private static readonly string _version = GetVersion();
    private static readonly string _gitCommit = GetGitCommit();
    private static readonly string _buildDate = GetBuildDate();

    private static string GetVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        var attr = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        if (attr != null)
        {
            var full = attr.InformationalVersion;
            var plusIdx = full.IndexOf('+');
            // For "1.2.3+abcdef0123456789" this yields "1.2.3"; a string without '+', or one
            // starting with it, is returned whole.
            return plusIdx > 0 ? full[..plusIdx] : full;
        }
        return "1.0.0";
    }

    private static string GetGitCommit()
    {
        var assembly = Assembly.GetEntryAssembly();
        var attr = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        if (attr != null)
        {
            var full = attr.InformationalVersion;
            var plusIdx = full.IndexOf('+');
            // A commit is taken only if the '+' is not the first character and at least one
            // character follows it; otherwise the empty result makes the page show "unknown".
            if (plusIdx > 0 && plusIdx + 1 < full.Length)
            {
                var commit = full[(plusIdx + 1)..];
                // Keeps at most 12 characters, so "abcdef0123456789" becomes "abcdef012345".
                return commit.Length > 12 ? commit[..12] : commit;
            }
        }
        return "";
    }

    private static string GetBuildDate()
    {
        var assembly = Assembly.GetEntryAssembly();
        // An empty or missing path fails this check and falls back to "unknown".
        if (assembly?.Location != null && File.Exists(assembly.Location))
        {
            var info = new FileInfo(assembly.Location);
            // Uses the file's last write time, so rewriting the assembly file changes the shown
            // date.
            return info.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss UTC");
        }
        return "unknown";
    }
}
