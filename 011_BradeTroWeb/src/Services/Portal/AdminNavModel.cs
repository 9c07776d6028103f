namespace BradeTro.Web.Services.Portal;

/// <summary>
/// Description-only model for the left-nav tree. Items are pure data (label, icon,
/// href, flags) so the structure can be described without a Blazor render tree.
/// </summary>
public class AdminNavItem
{
    /// <summary>Localized resource key for the row label. Takes precedence over <see cref="NameLiteral"/>; resolved via <see cref="ILocalizationService"/> at render time.</summary>
    public string? NameLocKey { get; init; }

    /// <summary>Hardcoded row label fallback. Used only when <see cref="NameLocKey"/> is null.</summary>
    public string? NameLiteral { get; init; }

    /// <summary>Resolved label text — picks the right source.</summary>
    public string DisplayName(ILocalizationService loc) => NameLocKey is not null ? loc[NameLocKey] : (NameLiteral ?? "");

    /// <summary>Icon path for the row. Empty for entries that don't show a glyph.</summary>
    public string Icon { get; init; } = "";

    /// <summary>Target URL.</summary>
    public string Href { get; init; } = "";

    /// <summary>
    /// When true (default), this item's <see cref="Href"/> is one of its group's
    /// expand prefixes (see <see cref="AdminNavGroup.ExpandPrefixes"/>).
    /// </summary>
    public bool ExpandPrefix { get; init; } = true;

    /// <summary>Whether the link is matched against the exact path only.</summary>
    public bool ExactLink { get; init; }

    /// <summary>
    /// When true, this entry is a label inside its group rather than a link; it is left
    /// out of the group's expand prefixes.
    /// </summary>
    public bool IsHeader { get; init; }

    /// <summary>Optional small chip rendered to the right of the label (e.g. "Soon", "Custom"). Hidden when null.</summary>
    public string? ChipText { get; init; }
}

/// <summary>A top-level section in the left nav. <see cref="Flat"/> groups render just the
/// children with no heading.</summary>
public class AdminNavGroup
{
    /// <summary>Localized resource key for the group heading. Takes precedence over <see cref="TitleLiteral"/>.</summary>
    public string? TitleLocKey { get; init; }

    /// <summary>Literal heading text rendered above the group (e.g. "Security"). Used only when <see cref="TitleLocKey"/> is null.</summary>
    public string? TitleLiteral { get; init; }

    /// <summary>Resolved group title — picks the right source. Returns "" when neither source is set.</summary>
    public string DisplayName(ILocalizationService loc) => TitleLocKey is not null ? loc[TitleLocKey] : (TitleLiteral ?? "");

    /// <summary>Icon path for the group. Empty when the group doesn't show a glyph.</summary>
    public string Icon { get; init; } = "";

    /// <summary>Leaves the group owns. Ordered the way the operator wants them rendered.</summary>
    public IReadOnlyList<AdminNavItem> Items { get; init; } = Array.Empty<AdminNavItem>();

    /// <summary>
    /// When true, the group renders without a group wrapper — just the children.
    /// </summary>
    public bool Flat { get; init; }

    /// <summary>
    /// Returns the URL prefixes that keep this group expanded while the operator is inside
    /// one of its child routes: the hrefs of all non-header items with <see cref="AdminNavItem.ExpandPrefix"/> set.
    /// </summary>
    public IEnumerable<string> ExpandPrefixes() =>
        Items.Where(i => !i.IsHeader && i.ExpandPrefix).Select(i => i.Href);
}
