/*
 * Backs an admin page that shows active IP blocks, recent security events and the allow- and
 * deny-lists, and lets the admin lift blocks and add or remove list entries. Every button and the
 * first load go through a Safe wrapper that hands the real method to ErrorHandler.RunAsync along
 * with a localized message and an operation tag. Each changing method checks its input or the
 * repository's result, shows a snackbar, and then calls LoadAsync. LoadAsync refetches all four
 * lists and re-renders. The four list fields are the only data the markup reads, so they are
 * replaced whole rather than edited in place.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using BradeTro.Web.Services.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.Security;

/// <summary>
/// Panel de seguridad. Vista de seguridad de la plataforma:
/// bloqueos por rate-limit — ver / desbloquear IPs —, la trazabilidad
/// de seguridad y la allow-/deny-list de IPs.
///
/// Regla de acceso: SIEMPRE Administrador (policy AdminOnly).
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/security")]
public partial class Security
{
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private ILogger<Security> Logger { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ISecurityThrottle Throttle { get; set; } = default!;
    [Inject] private ISecurityDenyListRepository DenyList { get; set; } = default!;
    [Inject] private ISecurityAllowListRepository AllowList { get; set; } = default!;
    [Inject] private ISecurityTrailEventRepository Events { get; set; } = default!;
    [Inject] private ISecurityBlockRepository Blocks { get; set; } = default!;

    /// <summary>
    /// These start as empty arrays, so the markup's Count checks and tables work before the first
    /// load finishes, and an empty list shows the no-blocks or no-events message.
    /// </summary>
    private IReadOnlyList<SecurityBlock> _activeBlocks = Array.Empty<SecurityBlock>();
    private IReadOnlyList<SecurityTrailEvent> _recentEvents = Array.Empty<SecurityTrailEvent>();
    /// <summary>
    /// Allow-list rows are tuples. The table shows Range.Original and Note, while CreatedAtUtc is
    /// held but not displayed.
    /// </summary>
    private IReadOnlyList<(CidrRange Range, string? Note, DateTime CreatedAtUtc)> _allowList = Array.Empty<(CidrRange, string?, DateTime)>();
    private IReadOnlyList<SecurityDenyListEntry> _denyList = Array.Empty<SecurityDenyListEntry>();

    // Entrada de la deny-list: IP exacta o rango CIDR.
    private string _newDenyCidr = "";
    private string _newDenyNote = "";

    /// <summary>
    /// Text of the allow-list field. ValidateCidr reads this field, and the helper and error texts
    /// it sets appear under that same field.
    /// </summary>
    private string _newCidr = "";
    private string _cidrHelperText = "";
    private string? _cidrError;

    /// <summary>
    /// The first load runs through the same wrapper as the Refresh button.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadSafe();

    private Task LoadSafe() => ErrorHandler.RunAsync(LoadAsync, Loc["SecurityLoadFailed"], "Security.Load");

    private Task LiftSafeAsync(string ip) => ErrorHandler.RunAsync(() => LiftAsync(ip), Loc["SecurityLoadFailed"], "Security.Lift");

    private Task AddAllowListSafeAsync() => ErrorHandler.RunAsync(AddAllowListEntryAsync, Loc["SecurityLoadFailed"], "Security.AllowAdd");

    private Task RemoveAllowListSafeAsync(string cidr) => ErrorHandler.RunAsync(() => RemoveAllowListEntryAsync(cidr), Loc["SecurityLoadFailed"], "Security.AllowRemove");

    private Task AddDenyListSafeAsync() => ErrorHandler.RunAsync(AddDenyListEntryAsync, Loc["SecurityLoadFailed"], "Security.DenyAdd");

    private Task RemoveDenyListSafeAsync(string cidr) => ErrorHandler.RunAsync(() => RemoveDenyListEntryAsync(cidr), Loc["SecurityLoadFailed"], "Security.DenyRemove");

    private async Task AddDenyListEntryAsync()
    {
        if (!CidrRange.TryParse(_newDenyCidr, out var range))
        {
            Snackbar.Add(Loc["SecurityCidrInvalid"], Severity.Warning);
            return;
        }

        var auth = await AuthStateProvider.GetAuthenticationStateAsync();
        // A blank or whitespace-only note is stored as null, otherwise it is trimmed. The creator
        // is the signed-in user's name, or "admin" when no name is available.
        await DenyList.AddAsync(range, string.IsNullOrWhiteSpace(_newDenyNote) ? null : _newDenyNote.Trim(), auth.User?.Identity?.Name ?? "admin");
        // The inputs are cleared only after the add call returns, so an add that throws leaves the
        // typed values in place.
        _newDenyCidr = "";
        _newDenyNote = "";
        Snackbar.Add(Loc["SecurityDenyAdded"], Severity.Success);
        await LoadAsync();
    }

    private async Task RemoveDenyListEntryAsync(string cidrText)
    {
        // When RemoveAsync returns false, no snackbar is shown and the lists are not reloaded.
        var removed = await DenyList.RemoveAsync(cidrText);
        if (removed)
        {
            Snackbar.Add(Loc["SecurityDenyRemoved"], Severity.Info);
            await LoadAsync();
        }
    }

    private async Task LoadAsync()
    {
        // Active blocks are listed against the current UTC time, and the recent-events call passes
        // 100. The four fetches run one after another, not in parallel.
        _activeBlocks = await Blocks.ListActiveAsync(DateTime.UtcNow);
        _recentEvents = await Events.ListRecentAsync(100);

        _allowList = await AllowList.ListAsync();

        _denyList = await DenyList.ListAsync();

        // Re-renders after the fields are replaced. InvokeAsync runs StateHasChanged on the
        // component's dispatcher.
        await InvokeAsync(StateHasChanged);
    }

    private void ValidateCidr()
    {
        // The previous error is cleared first, so exactly one of three states remains: blank input
        // shows the hint, parseable input shows the normalized range, and anything else shows the
        // error.
        _cidrError = null;
        if (string.IsNullOrWhiteSpace(_newCidr))
        {
            _cidrHelperText = Loc["SecurityCidrHint"];
            return;
        }
        if (CidrRange.TryParse(_newCidr, out var parsed))
        {
            _cidrHelperText = string.Format(Loc["SecurityCidrValid"], parsed!.Normalized);
        }
        else
        {
            _cidrHelperText = "";
            _cidrError = Loc["SecurityCidrInvalid"];
        }
    }
    private async Task AddAllowListEntryAsync()
    {
        if (!CidrRange.TryParse(_newCidr, out var range))
        {
            Snackbar.Add(Loc["SecurityCidrInvalid"], Severity.Warning);
            return;
        }
        await AllowList.AddAsync(range, _newCidr.Contains('/') ? null : Loc["SecurityNoteSingleIp"]);
        _newCidr = "";
        _cidrHelperText = "";
        Snackbar.Add(Loc["SecurityAllowAdded"], Severity.Success);
        await LoadAsync();
    }

    private async Task RemoveAllowListEntryAsync(string cidrText)
    {
        var removed = await AllowList.RemoveAsync(cidrText);
        if (removed)
        {
            Snackbar.Add(Loc["SecurityAllowRemoved"], Severity.Info);
            await LoadAsync();
        }
    }

    private async Task LiftAsync(string ip)
    {
        var auth = await AuthStateProvider.GetAuthenticationStateAsync();
        var by = auth.User?.Identity?.Name ?? "admin";
        // Returns whether a block was lifted. Only in that case is an Unblocked event recorded
        // with the admin's name, a toast shown and the lists reloaded.
        var lifted = await Blocks.LiftAsync(ip, DateTime.UtcNow, by);
        if (lifted)
        {
            await Events.RecordAsync(new SecurityTrailEvent
            {
                OccurredAtUtc = DateTime.UtcNow,
                Kind = SecurityTrailKind.Unblocked,
                IpAddress = ip,
                Detail = string.Format(Loc["SecurityLiftedEvent"], by),
            });
            Snackbar.Add(string.Format(Loc["SecurityLiftedToast"], ip), Severity.Info);
            await LoadAsync();
        }
    }

    private string Remaining(DateTime expiresAtUtc)
    {
        // With 90 minutes left, TotalHours is 1.5, so the hours format gets 1 and 30. With 45
        // minutes left, the minutes format gets 45. The int casts truncate to whole units.
        var remaining = expiresAtUtc - DateTime.UtcNow;
        return remaining.TotalHours >= 1
            ? string.Format(Loc["SecurityRemainingHours"], (int)remaining.TotalHours, remaining.Minutes)
            : string.Format(Loc["SecurityRemainingMinutes"], (int)remaining.TotalMinutes);
    }

    /// <summary>
    /// Kinds not listed fall back to the enum name.
    /// </summary>
    private string KindLabel(SecurityTrailKind kind) => kind switch
    {
        SecurityTrailKind.AuthFailure => Loc["SecurityKindFailure"],
        SecurityTrailKind.AuthSuccess => Loc["SecurityKindSuccess"],
        SecurityTrailKind.Blocked => Loc["SecurityKindBlocked"],
        SecurityTrailKind.Unblocked => Loc["SecurityKindUnblocked"],
        SecurityTrailKind.AllowListed => Loc["SecurityKindAllowListed"],
        _ => kind.ToString(),
    };

    /// <summary>
    /// Each kind's chip colour pairs with its label from KindLabel. Unlisted kinds get the default
    /// colour.
    /// </summary>
    private Color KindColor(SecurityTrailKind kind) => kind switch
    {
        SecurityTrailKind.AuthFailure => Color.Warning,
        SecurityTrailKind.AuthSuccess => Color.Success,
        SecurityTrailKind.Blocked => Color.Error,
        SecurityTrailKind.Unblocked => Color.Info,
        SecurityTrailKind.AllowListed => Color.Default,
        _ => Color.Default,
    };
}
