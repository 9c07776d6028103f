/*
 * Defines the portal's colour themes and turns the chosen one into both CSS custom properties and
 * a MudBlazor theme. AppTheme holds one palette as hex strings. ThemeService builds the fixed
 * theme list once per instance, keeps the current theme and raises events when SetTheme switches
 * it. ToCssVariables and ToMudTheme both read the same AppTheme and derive extra shades through
 * LightenColor and DarkenColor, which parse hex via HexToRgb. The static IsDarkMode flag and
 * DarkModeChanged event are shared by every ThemeService instance in the process, while
 * OnThemeChanged and the current theme belong to one instance.
 */
using System.Linq;
using MudBlazor;

namespace BradeTro.Web.Services;

/// <summary>
/// One palette of hex colour strings plus an id, name and dark flag; the property defaults equal
/// the melnevex-dark values, so a bare new AppTheme looks like the signature dark theme.
/// </summary>
public class AppTheme
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsDark { get; set; } = true;

    // Colors
    public string Background { get; set; } = "#1a1a2e";
    public string Surface { get; set; } = "#1c1c1e";

    public string DrawerBackground { get; set; } = "#14142a";
    public string Border { get; set; } = "#30363d";

    // Primary colors
    public string Primary { get; set; } = "#007AFF";
    public string PrimaryLighten { get; set; } = "#3395ff";
    public string Secondary { get; set; } = "#ff6b6b";

    // Text
    public string TextPrimary { get; set; } = "#ffffff";
    public string TextSecondary { get; set; } = "#b3b3b3";
    public string TextMuted { get; set; } = "#6e7681";
    public string TextDisabled { get; set; } = "#484f58";

    // Semantic
    public string Success { get; set; } = "#28c840";
    public string Warning { get; set; } = "#febc2e";
    public string Error { get; set; } = "#ff5f57";
    public string Info { get; set; } = "#007AFF";

    // Computed properties for CSS variables
    public Dictionary<string, string> ToCssVariables()
    {
        // Maps the palette to CSS custom property names and derives shades that are not stored:
        // --primary-darken scales each channel of #007AFF by 0.8, giving #0061CC. The -bg tints
        // lighten by 85% toward white whatever IsDark says, so #28c840 gives #DEF6E2. Only --hover
        // and --active branch on IsDark, using translucent white on dark themes and translucent
        // black on light ones.
        return new Dictionary<string, string>
        {
            ["--primary"] = Primary,
            ["--primary-lighten"] = PrimaryLighten,
            ["--primary-darken"] = ThemeService.DarkenColor(Primary, 0.2f),
            ["--secondary"] = Secondary,
            ["--secondary-lighten"] = ThemeService.LightenColor(Secondary, 0.2f),
            ["--background"] = Background,
            ["--surface"] = Surface,
            ["--drawer-background"] = DrawerBackground,
            ["--appbar-background"] = Surface,
            ["--border"] = Border,
            ["--border-light"] = ThemeService.LightenColor(Border, 0.15f),
            ["--border-focus"] = ThemeService.LightenColor(Primary, 0.3f),
            ["--text-primary"] = TextPrimary,
            ["--text-secondary"] = TextSecondary,
            ["--text-muted"] = TextMuted,
            ["--text-disabled"] = TextDisabled,
            ["--action-default"] = TextPrimary,
            ["--action-disabled"] = TextDisabled,
            ["--success"] = Success,
            ["--warning"] = Warning,
            ["--error"] = Error,
            ["--info"] = Info,
            ["--success-bg"] = ThemeService.LightenColor(Success, 0.85f),
            ["--warning-bg"] = ThemeService.LightenColor(Warning, 0.85f),
            ["--error-bg"] = ThemeService.LightenColor(Error, 0.85f),
            ["--info-bg"] = ThemeService.LightenColor(Info, 0.85f),
            ["--hover"] = IsDark ? "rgba(255, 255, 255, 0.08)" : "rgba(0, 0, 0, 0.04)",
            ["--active"] = IsDark ? "rgba(255, 255, 255, 0.12)" : "rgba(0, 0, 0, 0.08)",
        };
    }

    // CSS variables string for injection
    public string GetCssVariablesString()
    {
        // Each entry becomes name: value; and the entries are joined by single spaces, e.g.
        // --primary: #007AFF; --primary-lighten: #3395ff; and so on, ready for a style attribute.
        return string.Join(" ", ToCssVariables().Select(kv => $"{kv.Key}: {kv.Value};"));
    }
}

public class ThemeService
{
    /// <summary>
    /// Static, so it is one value for the whole process: every ThemeService instance reads it, and
    /// the last SetTheme call on any instance decides it. It starts true to match the dark theme
    /// the constructor picks.
    /// </summary>
    public static bool IsDarkMode { get; private set; } = true;

    // ── Preference ids ───────────────────────────────────────────────────────
    // The user's theme preference (the radio-button set under Settings →
    // Appearance) is one of: "system" (follow the OS), "dark", "light". These are
    // *preferences*, distinct from the curated theme ids in BuildThemes() — they
    // only decide which concrete theme is applied from the OS signal.
    public const string SystemThemeId = "system";
    public const string DarkPreferenceId = "dark";
    public const string LightPreferenceId = "light";

    // ── Font stacks ──────────────────────────────────────────────────────────
    // Instrument Sans ships with the self-hosted font pack (assets/fonts/);
    // the rest of the stack is the well-known system font per platform
    // (macOS SF, Windows Segoe, Android Roboto, CJK Hiragino / Yahei / Noto).
    private static readonly string[] _uiFont = new[]
    {
        "Instrument Sans", "-apple-system", "BlinkMacSystemFont", "Segoe UI",
        "PingFang SC", "Microsoft YaHei", "Roboto", "Helvetica", "Arial", "sans-serif"
    };

    /// <summary>
    /// Serif display stack used only for H1 in ToMudTheme; every other text style uses _uiFont.
    /// </summary>
    private static readonly string[] _displayFont = new[]
    {
        "Instrument Serif", "Georgia", "Songti SC", "SimSun", "serif"
    };

    /// <summary>
    /// Set by the constructor to the first built theme and replaced only through SetTheme.
    /// </summary>
    private AppTheme _currentTheme;
    private readonly List<AppTheme> _themes;

    // Static event for dark mode changes (used by theme selector page)
    public static event Action? DarkModeChanged;

    /// <summary>
    /// Per-instance, and raised on every SetTheme(AppTheme) call, even when the same theme is
    /// applied again.
    /// </summary>
    public event Action? OnThemeChanged;

    public AppTheme CurrentTheme => _currentTheme;
    /// <summary>
    /// Read-only view over the built list; the AppTheme objects inside are still mutable, so
    /// changing one of their properties changes that theme for this instance.
    /// </summary>
    public IReadOnlyList<AppTheme> Themes => _themes.AsReadOnly();

    public ThemeService()
    {
        _themes = BuildThemes();
        // Index 0 makes the first entry of BuildThemes, melnevex-dark, the starting theme, which
        // matches IsDarkMode starting as true.
        _currentTheme = _themes[0];
    }

    public void SetTheme(string themeId)
    {
        // Ids are matched exactly and case-sensitively. The preference ids system, dark and light
        // match no theme in the list, so passing one of them does nothing, and an unknown id
        // returns without raising any event.
        var theme = _themes.FirstOrDefault(t => t.Id == themeId);
        if (theme != null)
        {
            SetTheme(theme);
        }
    }

    public void SetTheme(AppTheme theme)
    {
        // The current theme is stored before either event fires, so handlers that read
        // CurrentTheme or IsDarkMode see the new values. The static DarkModeChanged runs first and
        // only when the flag flips, as between melnevex-dark and melnevex-light; OnThemeChanged runs
        // every time.
        _currentTheme = theme;
        var wasDark = IsDarkMode;
        IsDarkMode = theme.IsDark;
        if (wasDark != IsDarkMode) DarkModeChanged?.Invoke();
        OnThemeChanged?.Invoke();
    }

    public AppTheme? GetTheme(string themeId)
    {
        // Same exact-match lookup as SetTheme(string), but it returns null for an unknown id
        // instead of ignoring it.
        return _themes.FirstOrDefault(t => t.Id == themeId);
    }

    /// <summary>
    /// Checks whether the given value is a recognised theme preference —
    /// <see cref="SystemThemeId"/>, <see cref="DarkPreferenceId"/>,
    /// <see cref="LightPreferenceId"/> or a curated theme id; empty/null is *not*
    /// valid. Used by Settings → Appearance to validate the DB value before
    /// feeding it to <see cref="SetTheme(string)"/>.
    /// </summary>
    public bool IsValidPreference(string themeId)
    {
        if (string.IsNullOrEmpty(themeId)) return false;
        if (themeId == SystemThemeId || themeId == DarkPreferenceId ||
            themeId == LightPreferenceId) return true;
        // Only ids that are not preference ids reach this check. The comparison is ordinal and
        // case-sensitive, so Dark or MELNEVEX-DARK is rejected.
        return _themes.Any(t => t.Id == themeId);
    }

    /// <summary>
    /// Returns the default theme id for new tenants/accounts — "system", so the
    /// app follows the operator's OS light/dark preference out of the box.
    /// </summary>
    public string GetDefaultThemeId() => SystemThemeId;

    public MudTheme ToMudTheme(AppTheme theme)
    {
        // Both palettes are filled from the same AppTheme with identical mappings, so MudBlazor
        // shows the same colours whichever palette it uses; dark versus light comes from the
        // AppTheme values. Black takes the text colour and White the background colour.
        // TableStriped and TableHover lighten Surface by 3% and 6%, turning #1c1c1e into #222224
        // and #29292B.
        var paletteDark = new PaletteDark
        {
            Black = theme.TextPrimary,
            White = theme.Background,
            Primary = theme.Primary,
            PrimaryLighten = theme.PrimaryLighten,
            Secondary = theme.Secondary,
            Background = theme.Background,
            Surface = theme.Surface,
            DrawerBackground = theme.DrawerBackground,
            DrawerText = theme.TextPrimary,
            DrawerIcon = theme.TextSecondary,
            AppbarBackground = theme.Surface,
            AppbarText = theme.TextPrimary,
            TextPrimary = theme.TextPrimary,
            TextSecondary = theme.TextSecondary,
            TextDisabled = theme.TextDisabled,
            ActionDefault = theme.TextSecondary,
            ActionDisabled = theme.TextDisabled,
            ActionDisabledBackground = theme.Surface,
            LinesDefault = theme.Border,
            LinesInputs = theme.Border,
            TableLines = theme.Border,
            TableStriped = LightenColor(theme.Surface, 0.03f),
            TableHover = LightenColor(theme.Surface, 0.06f),
            Divider = theme.Border,
            DividerLight = theme.Border,
            Success = theme.Success,
            Warning = theme.Warning,
            Error = theme.Error,
            Info = theme.Info,
            Dark = theme.Surface
        };

        // Field-for-field copy of the paletteDark mapping; the two must be changed together, or
        // light and dark palettes drift apart.
        var paletteLight = new PaletteLight
        {
            Black = theme.TextPrimary,
            White = theme.Background,
            Primary = theme.Primary,
            PrimaryLighten = theme.PrimaryLighten,
            Secondary = theme.Secondary,
            Background = theme.Background,
            Surface = theme.Surface,
            DrawerBackground = theme.DrawerBackground,
            DrawerText = theme.TextPrimary,
            DrawerIcon = theme.TextSecondary,
            AppbarBackground = theme.Surface,
            AppbarText = theme.TextPrimary,
            TextPrimary = theme.TextPrimary,
            TextSecondary = theme.TextSecondary,
            TextDisabled = theme.TextDisabled,
            ActionDefault = theme.TextSecondary,
            ActionDisabled = theme.TextDisabled,
            ActionDisabledBackground = theme.Surface,
            LinesDefault = theme.Border,
            LinesInputs = theme.Border,
            TableLines = theme.Border,
            TableStriped = LightenColor(theme.Surface, 0.03f),
            TableHover = LightenColor(theme.Surface, 0.06f),
            Divider = theme.Border,
            DividerLight = theme.Border,
            Success = theme.Success,
            Warning = theme.Warning,
            Error = theme.Error,
            Info = theme.Info,
            Dark = theme.Surface
        };

        // Headings share weight 600 and step down from 2.5rem to 1rem. Only H1 uses the serif
        // display stack, and buttons keep the case of their text because TextTransform is none.
        var mudTheme = new MudTheme
        {
            PaletteLight = paletteLight,
            PaletteDark = paletteDark,

            // Type system: Instrument Sans for UI, Instrument Serif for the
            // recognition moments (page/section headings); CJK falls back to
            // system Hiragino / Yahei / Noto per platform.
            Typography = new Typography
            {
                Default = new DefaultTypography { FontFamily = _uiFont, FontSize = "0.875rem" },
                H1 = new H1Typography { FontFamily = _displayFont, FontSize = "2.5rem", FontWeight = "600" },
                H2 = new H2Typography { FontFamily = _uiFont, FontSize = "2rem",   FontWeight = "600" },
                H3 = new H3Typography { FontFamily = _uiFont, FontSize = "1.5rem", FontWeight = "600" },
                H4 = new H4Typography { FontFamily = _uiFont, FontSize = "1.25rem", FontWeight = "600" },
                H5 = new H5Typography { FontFamily = _uiFont, FontSize = "1.1rem",  FontWeight = "600" },
                H6 = new H6Typography { FontFamily = _uiFont, FontSize = "1rem",    FontWeight = "600" },
                Button = new ButtonTypography { FontFamily = _uiFont, TextTransform = "none", FontWeight = "500" }
            },

            // UI chrome corners — cards stay at 10px (PORTAL_UI_UX.md §3.3)
            LayoutProperties = new LayoutProperties
            {
                DefaultBorderRadius = "10px"
            },
        };

        return mudTheme;
    }

    // Color utilities
    public static string LightenColor(string hex, float amount)
    {
        // Moves each channel toward 255 by the given fraction. For #007AFF at 0.3, red goes 0 +
        // 255 × 0.3 = 76.5 and green goes 122 + 133 × 0.3 = 161.9; the byte cast truncates these
        // to 76 and 161, giving #4CA1FF. An amount of 0 returns the colour unchanged in uppercase,
        // 1 gives white, and Math.Min caps larger amounts at white.
        var (r, g, b) = HexToRgb(hex);
        r = (byte)Math.Min(255, r + (255 - r) * amount);
        g = (byte)Math.Min(255, g + (255 - g) * amount);
        b = (byte)Math.Min(255, b + (255 - b) * amount);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    public static string DarkenColor(string hex, float amount)
    {
        // Scales each channel toward 0 by the fraction, so 0 leaves the colour as it is and 1
        // gives #000000. Math.Max clamps the negative products that amounts above 1 would produce,
        // and the byte cast truncates as in LightenColor.
        var (r, g, b) = HexToRgb(hex);
        r = (byte)Math.Max(0, r * (1 - amount));
        g = (byte)Math.Max(0, g * (1 - amount));
        b = (byte)Math.Max(0, b * (1 - amount));
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    public static string GetHoverColor(string hex, bool isDark)
    {
        // Dark themes lighten and light themes darken by 8%; for example, #1c1c1e on a dark theme
        // becomes #2E2E30.
        return isDark ? LightenColor(hex, 0.08f) : DarkenColor(hex, 0.08f);
    }

    public static string GetActiveColor(string hex, bool isDark)
    {
        // Follows the same direction rule as GetHoverColor with a stronger 15% step, so the
        // pressed shade lies beyond the hover shade.
        return isDark ? LightenColor(hex, 0.15f) : DarkenColor(hex, 0.15f);
    }

    private static (byte r, byte g, byte b) HexToRgb(string hex)
    {
        // The leading # is optional, and three-digit shorthand is doubled, so #abc is read as
        // aabbcc. Fewer than six digits left after that makes Substring throw, non-hex characters
        // make Convert.ToByte throw, and digits past the sixth, such as an alpha pair, are
        // ignored.
        hex = hex.TrimStart('#');
        if (hex.Length == 3)
            hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";
        var r = Convert.ToByte(hex.Substring(0, 2), 16);
        var g = Convert.ToByte(hex.Substring(2, 2), 16);
        var b = Convert.ToByte(hex.Substring(4, 2), 16);
        return (r, g, b);
    }

    // Helper to build a themes
    private static AppTheme T(string id, string name, string description, bool isDark,
        string bg, string surface, string drawer, string border,
        string primary, string primaryLt, string secondary,
        string txt1, string txt2, string txtM, string txtD,
        string ok, string warn, string err, string info)
    {
        // Arguments are positional, in the order identity, dark flag, four surface colours, three
        // accents, four text shades and four semantic colours. A swapped pair gives a wrong
        // palette rather than an error.
        return new AppTheme
        {
            Id = id, Name = name, Description = description, IsDark = isDark,
            Background = bg, Surface = surface, DrawerBackground = drawer, Border = border,
            Primary = primary, PrimaryLighten = primaryLt, Secondary = secondary,
            TextPrimary = txt1, TextSecondary = txt2, TextMuted = txtM, TextDisabled = txtD,
            Success = ok, Warning = warn, Error = err, Info = info,
        };
    }

    private static List<AppTheme> BuildThemes()
    {
        // Order matters: the constructor uses the first entry as the starting theme. A later entry
        // with a repeated id is never found, because every lookup returns the first match.
        return new List<AppTheme>
        {
            // ────────────────────────── Apple-inspired (macOS / iOS) ──────────────────────────

            // MelneVex Dark — the signature theme (DESIGN.md §6.2): midnight-navy
            // surfaces, Apple system-blue accent, Instrument type.
            T("melnevex-dark", "MelneVex Dark", "Signature dark — navy surfaces, Apple-blue accent",
                true, "#1a1a2e", "#1c1c1e", "#14142a", "#30363d",
                "#007AFF", "#3395ff", "#ff6b6b",
                "#ffffff", "#b3b3b3", "#6e7681", "#484f58",
                "#28c840", "#febc2e", "#ff5f57", "#007AFF"),

            // MelneVex Light — clean light pair, same accent.
            T("melnevex-light", "MelneVex Light", "Clean light — same Apple-blue accent",
                false, "#f5f5f7", "#ffffff", "#e8e8ed", "#d2d2d7",
                "#007AFF", "#3395ff", "#ff453a",
                "#1d1d1f", "#6e6e73", "#86868b", "#aeaeb2",
                "#1a7f37", "#9a6700", "#d70015", "#007AFF"),
        };
    }
}
