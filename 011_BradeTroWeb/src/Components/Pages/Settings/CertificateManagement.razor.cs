/*
 * Renders an admin page that shows the state of the platform's main HTTPS certificate, lets an
 * admin pick how that certificate is sourced and submit the settings for that source, and lists
 * per-domain certificates with renew and remove actions. On first load the page copies the
 * persisted configuration from CertificateManager into its form fields and fetches the per-domain
 * list from PerDomainCertificateManager. Each provision button builds a new CertificateConfig from
 * those fields and passes it to SwitchModeAsync. For the Let's Encrypt and custom modes, a
 * successful switch is followed by re-issuing every per-domain certificate, and then both the
 * status and the list are reloaded. A shared _provisioning flag locks the main action buttons
 * while any of these calls runs, and _resultMessage carries the last outcome into an alert below
 * the settings.
 */
using BradeTro.Web.Services.Portal;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Certificates;
using MelneVex.Platform.Services.Models;
using MelneVex.Platform.Services.Services;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Settings;

/// <summary>
/// Routable component gated by the AdminOnly authorization policy. Its markup is built by hand in
/// BuildRenderTree from the private fields. Every user action goes to one of the private handlers
/// below, which change fields and call StateHasChanged so the tree is rebuilt from the new values.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/settings/certificates")]
public class CertificateManagement : ComponentBase
{
    /// <summary>
    /// Read once in OnInitializedAsync to give the base-domain field a starting value.
    /// RefreshStatus replaces that value with the persisted BaseDomain as soon as the configuration
    /// loads.
    /// </summary>
    [Inject] private ILanDomainProvider LanDomainProvider { get; set; } = null!;
    /// <summary>
    /// Localized strings. The two-argument indexer passes a value such as a domain, a day count or
    /// an exception message along with the key for insertion into the text.
    /// </summary>
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    /// <summary>
    /// Used for failures in the per-domain operations and for the re-issue count. Main-certificate
    /// failures go only to the snackbar and the result alert.
    /// </summary>
    [Inject] private ILogger<CertificateManagement> Logger { get; set; } = null!;
    /// <summary>
    /// Transient notices. These are separate from the persistent result alert driven by
    /// _resultMessage, and most actions post to both.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// Per-domain certificate store. ListAsync fills the table, RenewAsync and RemoveAsync act on a
    /// single row, and ReissueAllAsync runs after a successful mode switch. Its calls are awaited
    /// inside event handlers, so any exception lands in that handler's catch block.
    /// </summary>
    [Inject] private PerDomainCertificateManager PerDomainCertManager { get; set; } = null!;

    /// <summary>
    /// Null until RefreshStatus first reads a status. While it is null, the status card shows the
    /// loading line instead of details. If every load fails it stays null, and the loading line
    /// stays on screen.
    /// </summary>
    private CertificateStatus? _status;
    /// <summary>
    /// Owns the main certificate. GetStatus is read synchronously, Config holds the persisted
    /// settings that are copied into the form, and SwitchModeAsync and RenewAsync perform changes
    /// and return a result carrying Success and Message.
    /// </summary>
    [Inject] private CertificateManager CertManager { get; set; } = null!;

    /// <summary>
    /// Mode whose card is highlighted and whose settings panel is drawn. Clicking a card changes
    /// only this field; nothing is saved until that panel's provision button runs. RefreshStatus
    /// sets it back to the mode reported by the saved status.
    /// </summary>
    private CertificateMode _selectedMode;
    /// <summary>
    /// True while a provision call or the main-certificate renew is in flight. It disables all
    /// three provision buttons and the Renew button and swaps spinners into their labels, so a
    /// second switch cannot start from this page while one is running. Every method that sets it
    /// clears it again in a finally block.
    /// </summary>
    private bool _provisioning;
    /// <summary>
    /// Outcome text of the last provision or renew. The alert under the settings panel is drawn
    /// only while this is non-empty. It is cleared by a mode change, a base-domain blur, a
    /// challenge-type change and at the start of each action.
    /// </summary>
    private string _resultMessage = "";
    /// <summary>
    /// Picks success or error severity for the result alert. It is only read while _resultMessage
    /// is non-empty.
    /// </summary>
    private bool _resultSuccess;

    // Self-signed fields
    private string _baseDomain = "";

    // Let's Encrypt fields
    private string _acmeEmail = "";
    /// <summary>
    /// Comma-separated host names exactly as typed. ProvisionLetsEncrypt splits this into the
    /// DomainNames list. AutoFillPlatformHosts overwrites it, and switching to dns-01 empties it.
    /// </summary>
    private string _domainNames = "";
    /// <summary>
    /// Compared as a literal string. http-01 shows the auto-fill notice and drives host auto-fill,
    /// and dns-01 shows the DNS provider select.
    /// </summary>
    private string _challengeType = "http-01";
    /// <summary>
    /// Provider key chosen in the DNS select. It is copied into the config on every Let's Encrypt
    /// provision, whichever challenge type is selected.
    /// </summary>
    private string _dnsProvider = "";
    /// <summary>
    /// Holds either production or staging. The value is mapped to a directory URL only when
    /// ProvisionLetsEncrypt builds its config.
    /// </summary>
    private string _acmeServer = "production";

    // Custom fields
    private string _customFormat = "pfx";
    /// <summary>
    /// Path of the certificate file. For pem this is the certificate alone, and the private key
    /// comes from _customKeyPath.
    /// </summary>
    private string _customCertPath = "";
    /// <summary>
    /// Sent only when _customFormat is pem. For pfx, ProvisionCustom sends an empty string, but the
    /// field keeps whatever was typed into it.
    /// </summary>
    private string _customKeyPath = "";
    /// <summary>
    /// Bound to a masked password input and sent as CustomCertPassword for both formats.
    /// </summary>
    private string _customPassword = "";

    // Per-domain cert manager state
    private List<ManagedCertificate>? _managedCerts;
    /// <summary>
    /// True while RefreshManagedCertificates is waiting on ListAsync. The per-domain section then
    /// shows a progress bar instead of the table or the empty notice.
    /// </summary>
    private bool _managedCertsLoading;
    /// <summary>
    /// Domain of the row whose renewal is running, or null. Rows are matched by their Domain
    /// string, so only that row's buttons are disabled and only that row shows a spinner. The field
    /// holds one domain at a time.
    /// </summary>
    private string? _renewingDomain;

    /// <summary>
    /// Builds the whole page in this order: title, current-status card, mode cards, per-domain
    /// section, the settings panel for _selectedMode, the result alert, the action buttons and a
    /// style block. Each frame's integer is a fixed sequence number that Blazor's diff uses to
    /// match frames between renders. Each number must stay a unique literal, so any new frame needs
    /// a fresh number and not a computed one. Because everything is read from fields, a handler
    /// only has to change fields and call StateHasChanged.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Icon markup passed as MudIcon's Icon parameter on the selected mode card; radioUnchecked
        // is used on the other two cards.
        const string radioChecked = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 7c-2.76 0-5 2.24-5 5s2.24 5 5 5 5-2.24 5-5-2.24-5-5-5zm0-5C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>";
        const string radioUnchecked = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>";

        // Sets the browser tab title through PageTitle. Everything else sits inside the
        // window-page div opened next and closed just before the style block.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b1 => b1.AddContent(2, Loc["CertificateManagementPageTitle"])));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "window-page");
        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.h3);
        builder.AddComponentParameter(8, "Class", "mb-4");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(b1 => b1.AddContent(10, Loc["CertificateManagementTitle"])));
        builder.CloseComponent();
        builder.AddMarkupContent(11, "\n\n\n");

        // Current certificate status
        builder.OpenComponent<MudPaper>(12);
        builder.AddComponentParameter(13, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(14, "Elevation", 2);
        // Status card. Its content depends on whether a status has been read yet.
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(b1 =>
        {
            b1.OpenComponent<MudText>(16);
            b1.AddComponentParameter(17, "Typo", Typo.h5);
            b1.AddComponentParameter(18, "Class", "mb-3");
            b1.AddAttribute(19, "ChildContent", (RenderFragment)(b2 => b2.AddContent(20, Loc["CertificateManagementCurrent"])));
            b1.CloseComponent();
            // Details are drawn only after a status exists. Until then, or if every load failed, a
            // single loading line is shown instead.
            if (_status != null)
            {
                // The value is copied into a local so that the nested fragments, which Blazor
                // invokes when the child components render, use this already-checked non-null
                // value.
                var status = _status;
                b1.OpenComponent<MudStack>(21);
                b1.AddComponentParameter(22, "Spacing", 2);
                b1.AddAttribute(23, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.OpenComponent<MudStack>(24);
                    b2.AddComponentParameter(25, "Row", true);
                    b2.AddComponentParameter(26, "Spacing", 3);
                    b2.AddComponentParameter(27, "AlignItems", (AlignItems?)AlignItems.Center);
                    b2.AddAttribute(28, "ChildContent", (RenderFragment)(b3 =>
                    {
                        // First chip: green and Active when the certificate is configured, red and
                        // Not configured otherwise.
                        b3.OpenComponent<MudChip<string>>(29);
                        b3.AddComponentParameter(30, "Color", (Color?)(status.IsConfigured ? Color.Success : Color.Error));
                        b3.AddComponentParameter(31, "Size", (Size?)Size.Medium);
                        b3.AddAttribute(32, "ChildContent", (RenderFragment)(b4 => b4.AddContent(33,
                            status.IsConfigured ? Loc["CertificateManagementActive"] : Loc["CertificateManagementNotConfigured"])));
                        b3.CloseComponent();
                        b3.AddMarkupContent(34, "\n                ");
                        b3.OpenComponent<MudChip<string>>(35);
                        // Mode chip color: SelfSigned uses warning, LetsEncrypt uses info, and
                        // every other mode, including Custom, falls through to primary. The chip
                        // text is the enum name itself, not a localized string.
                        b3.AddComponentParameter(36, "Color", (Color?)(status.Mode == CertificateMode.SelfSigned
                            ? Color.Warning
                            : status.Mode == CertificateMode.LetsEncrypt ? Color.Info : Color.Primary));
                        b3.AddComponentParameter(37, "Size", (Size?)Size.Medium);
                        b3.AddAttribute(38, "ChildContent", (RenderFragment)(b4 => b4.AddContent(39, status.Mode.ToString())));
                        b3.CloseComponent();
                        // Expiry chip. NeedsRenewal takes priority and shows a red chip with
                        // DaysUntilExpiry. Otherwise a configured certificate gets a small green
                        // day count, and an unconfigured one gets no third chip.
                        if (status.NeedsRenewal)
                        {
                            b3.OpenComponent<MudChip<string>>(40);
                            b3.AddComponentParameter(41, "Color", (Color?)Color.Error);
                            b3.AddComponentParameter(42, "Size", (Size?)Size.Medium);
                            b3.AddAttribute(43, "ChildContent", (RenderFragment)(b4 => b4.AddContent(44,
                                Loc["CertificateManagementNeedsRenewal", status.DaysUntilExpiry])));
                            b3.CloseComponent();
                        }
                        else if (status.IsConfigured)
                        {
                            b3.OpenComponent<MudChip<string>>(45);
                            b3.AddComponentParameter(46, "Color", (Color?)Color.Success);
                            b3.AddComponentParameter(47, "Size", (Size?)Size.Small);
                            b3.AddAttribute(48, "ChildContent", (RenderFragment)(b4 => b4.AddContent(49,
                                Loc["CertificateManagementDaysUntilExpiry", status.DaysUntilExpiry])));
                            b3.CloseComponent();
                        }
                    }));
                    b2.CloseComponent();
                    // Subject, issuer, validity dates, thumbprint, domains and root CA lines
                    // appear only for a configured certificate. An unconfigured status shows only
                    // the chips.
                    if (status.IsConfigured)
                    {
                        b2.OpenComponent<MudText>(50);
                        b2.AddComponentParameter(51, "Typo", Typo.body2);
                        b2.AddAttribute(52, "ChildContent", (RenderFragment)(b3 =>
                        {
                            b3.OpenElement(53, "b");
                            b3.AddContent(54, Loc["CertificateManagementSubject"]);
                            b3.CloseElement();
                            b3.AddContent(55, " ");
                            b3.AddContent(56, status.Subject);
                        }));
                        b2.CloseComponent();
                        b2.AddMarkupContent(57, "\n                ");
                        b2.OpenComponent<MudText>(58);
                        b2.AddComponentParameter(59, "Typo", Typo.body2);
                        b2.AddAttribute(60, "ChildContent", (RenderFragment)(b3 =>
                        {
                            b3.OpenElement(61, "b");
                            b3.AddContent(62, Loc["CertificateManagementIssuer"]);
                            b3.CloseElement();
                            b3.AddContent(63, " ");
                            b3.AddContent(64, status.Issuer);
                        }));
                        b2.CloseComponent();
                        b2.AddMarkupContent(65, "\n                ");
                        b2.OpenComponent<MudText>(66);
                        b2.AddComponentParameter(67, "Typo", Typo.body2);
                        b2.AddAttribute(68, "ChildContent", (RenderFragment)(b3 =>
                        {
                            b3.OpenElement(69, "b");
                            b3.AddContent(70, Loc["CertificateManagementValidFrom"]);
                            b3.CloseElement();
                            b3.AddContent(71, " ");
                            // Both validity dates are converted with ToLocalTime and formatted as
                            // year-month-day hour:minute. Seconds are dropped.
                            b3.AddContent(72, status.NotBefore.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                        }));
                        b2.CloseComponent();
                        b2.AddMarkupContent(73, "\n                ");
                        b2.OpenComponent<MudText>(74);
                        b2.AddComponentParameter(75, "Typo", Typo.body2);
                        b2.AddAttribute(76, "ChildContent", (RenderFragment)(b3 =>
                        {
                            b3.OpenElement(77, "b");
                            b3.AddContent(78, Loc["CertificateManagementExpires"]);
                            b3.CloseElement();
                            b3.AddContent(79, " ");
                            b3.AddContent(80, status.NotAfter.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                        }));
                        b2.CloseComponent();
                        b2.AddMarkupContent(81, "\n                ");
                        b2.OpenComponent<MudText>(82);
                        b2.AddComponentParameter(83, "Typo", Typo.body2);
                        b2.AddAttribute(84, "ChildContent", (RenderFragment)(b3 =>
                        {
                            b3.OpenElement(85, "b");
                            b3.AddContent(86, Loc["CertificateManagementThumbprint"]);
                            b3.CloseElement();
                            b3.AddContent(87, " ");
                            b3.AddContent(88, status.Thumbprint);
                        }));
                        b2.CloseComponent();
                        // The domains line is skipped when the list is empty. Otherwise the names
                        // are joined with a comma and a space.
                        if (status.DomainNames.Any())
                        {
                            b2.OpenComponent<MudText>(89);
                            b2.AddComponentParameter(90, "Typo", Typo.body2);
                            b2.AddAttribute(91, "ChildContent", (RenderFragment)(b3 =>
                            {
                                b3.OpenElement(92, "b");
                                b3.AddContent(93, Loc["CertificateManagementDomains"]);
                                b3.CloseElement();
                                b3.AddContent(94, " ");
                                b3.AddContent(95, string.Join(", ", status.DomainNames));
                            }));
                            b2.CloseComponent();
                        }
                        // The root CA line appears only when the status carries a RootCaSubject.
                        if (status.RootCaSubject != null)
                        {
                            b2.OpenComponent<MudText>(96);
                            b2.AddComponentParameter(97, "Typo", Typo.body2);
                            b2.AddAttribute(98, "ChildContent", (RenderFragment)(b3 =>
                            {
                                b3.OpenElement(99, "b");
                                b3.AddContent(100, Loc["CertificateManagementRootCa"]);
                                b3.CloseElement();
                                b3.AddContent(101, " ");
                                b3.AddContent(102, status.RootCaSubject);
                            }));
                            b2.CloseComponent();
                        }
                    }
                }));
                b1.CloseComponent();
            }
            else
            {
                b1.OpenComponent<MudText>(103);
                b1.AddComponentParameter(104, "Typo", Typo.body2);
                b1.AddComponentParameter(105, "Color", Color.Default);
                b1.AddAttribute(106, "ChildContent", (RenderFragment)(b2 => b2.AddContent(107, Loc["CertificateManagementLoading"])));
                b1.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(108, "\n\n\n");

        // Mode selection
        builder.OpenComponent<MudPaper>(109);
        builder.AddComponentParameter(110, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(111, "Elevation", 2);
        // Mode selection card: a heading, a help line and a stack of three clickable mode cards.
        builder.AddAttribute(112, "ChildContent", (RenderFragment)(b1 =>
        {
            b1.OpenComponent<MudText>(113);
            b1.AddComponentParameter(114, "Typo", Typo.h5);
            b1.AddComponentParameter(115, "Class", "mb-3");
            b1.AddAttribute(116, "ChildContent", (RenderFragment)(b2 => b2.AddContent(117, Loc["CertificateManagementMode"])));
            b1.CloseComponent();
            b1.AddMarkupContent(118, "\n    ");
            b1.OpenComponent<MudText>(119);
            b1.AddComponentParameter(120, "Typo", Typo.body2);
            b1.AddComponentParameter(121, "Color", Color.Default);
            b1.AddComponentParameter(122, "Class", "mb-3");
            b1.AddAttribute(123, "ChildContent", (RenderFragment)(b2 => b2.AddContent(124, Loc["CertificateManagementModeHelp"])));
            b1.CloseComponent();
            b1.AddMarkupContent(125, "\n\n    ");
            b1.OpenComponent<MudStack>(126);
            b1.AddComponentParameter(127, "Spacing", 3);
            b1.AddAttribute(128, "ChildContent", (RenderFragment)(b2 =>
            {
                // Self-signed card
                var selfSigned = _selectedMode == CertificateMode.SelfSigned;
                b2.OpenComponent<MudPaper>(129);
                b2.AddComponentParameter(130, "Class", "pa-3 cert-mode-card");
                b2.AddComponentParameter(131, "Elevation", selfSigned ? 4 : 1);
                b2.AddComponentParameter(132, "Style", selfSigned ? "border: 2px solid #FF9800; cursor: pointer;" : "cursor: pointer;");
                // A click calls OnModeChanged with this card's mode. That only switches which
                // settings panel is drawn and clears the result alert; nothing is sent to the
                // certificate manager.
                b2.AddComponentParameter(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnModeChanged(CertificateMode.SelfSigned)));
                b2.AddAttribute(134, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<MudStack>(135);
                    b3.AddComponentParameter(136, "Spacing", 1);
                    b3.AddAttribute(137, "ChildContent", (RenderFragment)(b4 =>
                    {
                        b4.OpenComponent<MudStack>(138);
                        b4.AddComponentParameter(139, "Row", true);
                        b4.AddComponentParameter(140, "AlignItems", (AlignItems?)AlignItems.Center);
                        b4.AddComponentParameter(141, "Spacing", 1);
                        b4.AddAttribute(142, "ChildContent", (RenderFragment)(b5 =>
                        {
                            b5.OpenComponent<MudIcon>(143);
                            b5.AddComponentParameter(144, "Icon", selfSigned ? radioChecked : radioUnchecked);
                            b5.AddComponentParameter(145, "Size", Size.Small);
                            b5.AddComponentParameter(146, "Color", selfSigned ? Color.Warning : Color.Default);
                            b5.CloseComponent();
                            b5.AddMarkupContent(147, "\n                    ");
                            b5.OpenComponent<MudText>(148);
                            b5.AddComponentParameter(149, "Typo", Typo.h6);
                            b5.AddAttribute(150, "ChildContent", (RenderFragment)(b6 => b6.AddContent(151, Loc["CertificateManagementSelfSignedTitle"])));
                            b5.CloseComponent();
                        }));
                        b4.CloseComponent();
                        b4.AddMarkupContent(152, "\n                ");
                        b4.OpenComponent<MudText>(153);
                        b4.AddComponentParameter(154, "Typo", Typo.body2);
                        b4.AddComponentParameter(155, "Color", Color.Default);
                        b4.AddAttribute(156, "ChildContent", (RenderFragment)(b5 => b5.AddContent(157, Loc["CertificateManagementSelfSignedDesc"])));
                        b4.CloseComponent();
                    }));
                    b3.CloseComponent();
                }));
                b2.CloseComponent();
                b2.AddMarkupContent(158, "\n\n        ");

                // Let's Encrypt card
                var letsEncrypt = _selectedMode == CertificateMode.LetsEncrypt;
                b2.OpenComponent<MudPaper>(159);
                b2.AddComponentParameter(160, "Class", "pa-3 cert-mode-card");
                b2.AddComponentParameter(161, "Elevation", letsEncrypt ? 4 : 1);
                b2.AddComponentParameter(162, "Style", letsEncrypt ? "border: 2px solid #2196F3; cursor: pointer;" : "cursor: pointer;");
                b2.AddComponentParameter(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnModeChanged(CertificateMode.LetsEncrypt)));
                b2.AddAttribute(164, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<MudStack>(165);
                    b3.AddComponentParameter(166, "Spacing", 1);
                    b3.AddAttribute(167, "ChildContent", (RenderFragment)(b4 =>
                    {
                        b4.OpenComponent<MudStack>(168);
                        b4.AddComponentParameter(169, "Row", true);
                        b4.AddComponentParameter(170, "AlignItems", (AlignItems?)AlignItems.Center);
                        b4.AddComponentParameter(171, "Spacing", 1);
                        b4.AddAttribute(172, "ChildContent", (RenderFragment)(b5 =>
                        {
                            b5.OpenComponent<MudIcon>(173);
                            b5.AddComponentParameter(174, "Icon", letsEncrypt ? radioChecked : radioUnchecked);
                            b5.AddComponentParameter(175, "Size", Size.Small);
                            b5.AddComponentParameter(176, "Color", letsEncrypt ? Color.Info : Color.Default);
                            b5.CloseComponent();
                            b5.AddMarkupContent(177, "\n                    ");
                            b5.OpenComponent<MudText>(178);
                            b5.AddComponentParameter(179, "Typo", Typo.h6);
                            b5.AddAttribute(180, "ChildContent", (RenderFragment)(b6 => b6.AddContent(181, Loc["CertificateManagementLetsEncryptTitle"])));
                            b5.CloseComponent();
                        }));
                        b4.CloseComponent();
                        b4.AddMarkupContent(182, "\n                ");
                        b4.OpenComponent<MudText>(183);
                        b4.AddComponentParameter(184, "Typo", Typo.body2);
                        b4.AddComponentParameter(185, "Color", Color.Default);
                        b4.AddAttribute(186, "ChildContent", (RenderFragment)(b5 => b5.AddContent(187, Loc["CertificateManagementLetsEncryptDesc"])));
                        b4.CloseComponent();
                    }));
                    b3.CloseComponent();
                }));
                b2.CloseComponent();
                b2.AddMarkupContent(188, "\n\n        ");

                // Custom certificate card
                var custom = _selectedMode == CertificateMode.Custom;
                b2.OpenComponent<MudPaper>(189);
                b2.AddComponentParameter(190, "Class", "pa-3 cert-mode-card");
                b2.AddComponentParameter(191, "Elevation", custom ? 4 : 1);
                b2.AddComponentParameter(192, "Style", custom ? "border: 2px solid #9C27B0; cursor: pointer;" : "cursor: pointer;");
                b2.AddComponentParameter(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnModeChanged(CertificateMode.Custom)));
                b2.AddAttribute(194, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<MudStack>(195);
                    b3.AddComponentParameter(196, "Spacing", 1);
                    b3.AddAttribute(197, "ChildContent", (RenderFragment)(b4 =>
                    {
                        b4.OpenComponent<MudStack>(198);
                        b4.AddComponentParameter(199, "Row", true);
                        b4.AddComponentParameter(200, "AlignItems", (AlignItems?)AlignItems.Center);
                        b4.AddComponentParameter(201, "Spacing", 1);
                        b4.AddAttribute(202, "ChildContent", (RenderFragment)(b5 =>
                        {
                            b5.OpenComponent<MudIcon>(203);
                            b5.AddComponentParameter(204, "Icon", custom ? radioChecked : radioUnchecked);
                            b5.AddComponentParameter(205, "Size", Size.Small);
                            b5.AddComponentParameter(206, "Color", custom ? Color.Primary : Color.Default);
                            b5.CloseComponent();
                            b5.AddMarkupContent(207, "\n                    ");
                            b5.OpenComponent<MudText>(208);
                            b5.AddComponentParameter(209, "Typo", Typo.h6);
                            b5.AddAttribute(210, "ChildContent", (RenderFragment)(b6 => b6.AddContent(211, Loc["CertificateManagementCustomTitle"])));
                            b5.CloseComponent();
                        }));
                        b4.CloseComponent();
                        b4.AddMarkupContent(212, "\n                ");
                        b4.OpenComponent<MudText>(213);
                        b4.AddComponentParameter(214, "Typo", Typo.body2);
                        b4.AddComponentParameter(215, "Color", Color.Default);
                        b4.AddAttribute(216, "ChildContent", (RenderFragment)(b5 => b5.AddContent(217, Loc["CertificateManagementCustomDesc"])));
                        b4.CloseComponent();
                    }));
                    b3.CloseComponent();
                }));
                b2.CloseComponent();
            }));
            b1.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(218, "\n\n\n");

        // Managed per-domain certificates
        builder.OpenComponent<MudPaper>(219);
        builder.AddComponentParameter(220, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(221, "Elevation", 2);
        builder.AddAttribute(222, "ChildContent", (RenderFragment)(b1 =>
        {
            b1.OpenComponent<MudText>(223);
            b1.AddComponentParameter(224, "Typo", Typo.h5);
            b1.AddComponentParameter(225, "Class", "mb-2");
            b1.AddAttribute(226, "ChildContent", (RenderFragment)(b2 => b2.AddContent(227, Loc["ManagedCertificatesTitle"])));
            b1.CloseComponent();
            b1.AddMarkupContent(228, "\n    ");
            b1.OpenComponent<MudText>(229);
            b1.AddComponentParameter(230, "Typo", Typo.body2);
            b1.AddComponentParameter(231, "Color", Color.Default);
            b1.AddComponentParameter(232, "Class", "mb-3");
            b1.AddAttribute(233, "ChildContent", (RenderFragment)(b2 => b2.AddContent(234, Loc["ManagedCertificatesHelp"])));
            b1.CloseComponent();
            // Three states follow: a progress bar while loading, an info notice when a loaded list
            // is empty, and the table in every other case.
            if (_managedCertsLoading)
            {
                b1.OpenComponent<MudProgressLinear>(235);
                b1.AddComponentParameter(236, "Indeterminate", true);
                b1.AddComponentParameter(237, "Class", "mb-2");
                b1.CloseComponent();
            }
            else if (_managedCerts is { Count: 0 })
            {
                b1.OpenComponent<MudAlert>(238);
                b1.AddComponentParameter(239, "Severity", Severity.Info);
                b1.AddAttribute(240, "ChildContent", (RenderFragment)(b2 => b2.AddContent(241, Loc["ManagedCertificatesEmpty"])));
                b1.CloseComponent();
            }
            else
            {
                b1.OpenComponent<MudTable<ManagedCertificate>>(242);
                b1.AddComponentParameter(243, "Dense", true);
                b1.AddComponentParameter(244, "Striped", true);
                b1.AddComponentParameter(245, "Hover", true);
                b1.AddComponentParameter(246, "Items", (IEnumerable<ManagedCertificate>?)_managedCerts);
                b1.AddComponentParameter(247, "Breakpoint", Breakpoint.Sm);
                // Six header cells. The last one has no text and sits above the per-row action
                // buttons.
                b1.AddAttribute(248, "HeaderContent", (RenderFragment)(b2 =>
                {
                    b2.OpenComponent<MudTh>(249);
                    b2.AddAttribute(250, "ChildContent", (RenderFragment)(b3 => b3.AddContent(251, Loc["ManagedCertificatesColumnDomain"])));
                    b2.CloseComponent();
                    b2.AddMarkupContent(252, "\n                ");
                    b2.OpenComponent<MudTh>(253);
                    b2.AddAttribute(254, "ChildContent", (RenderFragment)(b3 => b3.AddContent(255, Loc["ManagedCertificatesColumnSource"])));
                    b2.CloseComponent();
                    b2.AddMarkupContent(256, "\n                ");
                    b2.OpenComponent<MudTh>(257);
                    b2.AddAttribute(258, "ChildContent", (RenderFragment)(b3 => b3.AddContent(259, Loc["ManagedCertificatesColumnMode"])));
                    b2.CloseComponent();
                    b2.AddMarkupContent(260, "\n                ");
                    b2.OpenComponent<MudTh>(261);
                    b2.AddAttribute(262, "ChildContent", (RenderFragment)(b3 => b3.AddContent(263, Loc["ManagedCertificatesColumnExpiry"])));
                    b2.CloseComponent();
                    b2.AddMarkupContent(264, "\n                ");
                    b2.OpenComponent<MudTh>(265);
                    b2.AddAttribute(266, "ChildContent", (RenderFragment)(b3 => b3.AddContent(267, Loc["ManagedCertificatesColumnStatus"])));
                    b2.CloseComponent();
                    b2.AddMarkupContent(268, "\n                ");
                    b2.OpenComponent<MudTh>(269);
                    b2.CloseComponent();
                }));
                // Each row's fragment receives its ManagedCertificate as context. Every cell sets
                // DataLabel so that, below the Sm breakpoint, each stacked cell carries a label.
                b1.AddAttribute(270, "RowTemplate", (RenderFragment<ManagedCertificate>)(context => b2 =>
                {
                    b2.OpenComponent<MudTd>(271);
                    b2.AddComponentParameter(272, "DataLabel", Loc["ManagedCertificatesColumnDomain"]);
                    b2.AddAttribute(273, "ChildContent", (RenderFragment)(b3 => b3.AddContent(274, context.Domain)));
                    b2.CloseComponent();
                    b2.AddMarkupContent(275, "\n                ");
                    b2.OpenComponent<MudTd>(276);
                    b2.AddComponentParameter(277, "DataLabel", Loc["ManagedCertificatesColumnSource"]);
                    b2.AddAttribute(278, "ChildContent", (RenderFragment)(b3 =>
                    {
                        // A Source beginning with app:, in any letter case, shows the app label
                        // plus a chip holding the rest of the string. Because the prefix always
                        // has the same length, APP:wiki also yields a chip reading wiki. Any other
                        // Source is shown with the platform label.
                        if (context.Source.StartsWith("app:", StringComparison.OrdinalIgnoreCase))
                        {
                            b3.AddContent(279, Loc["ManagedCertificatesSourceApp"]);
                            b3.AddContent(280, " ");
                            b3.OpenComponent<MudChip<string>>(281);
                            b3.AddComponentParameter(282, "Size", (Size?)Size.Small);
                            b3.AddComponentParameter(283, "Class", "ml-1");
                            b3.AddAttribute(284, "ChildContent", (RenderFragment)(b4 => b4.AddContent(285, context.Source.Substring("app:".Length))));
                            b3.CloseComponent();
                        }
                        else
                        {
                            b3.AddContent(286, Loc["ManagedCertificatesSourcePlatform"]);
                        }
                    }));
                    b2.CloseComponent();
                    b2.AddMarkupContent(287, "\n                ");
                    b2.OpenComponent<MudTd>(288);
                    b2.AddComponentParameter(289, "DataLabel", Loc["ManagedCertificatesColumnMode"]);
                    // Mode is cast to object so AddContent renders the enum's text.
                    b2.AddAttribute(290, "ChildContent", (RenderFragment)(b3 => b3.AddContent(291, context.Mode)));
                    b2.CloseComponent();
                    b2.AddMarkupContent(292, "\n                ");
                    b2.OpenComponent<MudTd>(293);
                    b2.AddComponentParameter(294, "DataLabel", Loc["ManagedCertificatesColumnExpiry"]);
                    b2.AddAttribute(295, "ChildContent", (RenderFragment)(b3 =>
                    {
                        // A known expiry is shown as a local date without the time. A missing
                        // expiry shows a red dash.
                        if (context.ExpiresAt is DateTime expiresAt)
                        {
                            b3.AddContent(296, expiresAt.ToLocalTime().ToString("yyyy-MM-dd"));
                        }
                        else
                        {
                            b3.OpenComponent<MudText>(297);
                            b3.AddComponentParameter(298, "Typo", Typo.body2);
                            b3.AddComponentParameter(299, "Color", Color.Error);
                            b3.AddAttribute(300, "ChildContent", (RenderFragment)(b4 => b4.AddMarkupContent(301, "—")));
                            b3.CloseComponent();
                        }
                    }));
                    b2.CloseComponent();
                    b2.AddMarkupContent(302, "\n                ");
                    b2.OpenComponent<MudTd>(303);
                    b2.AddComponentParameter(304, "DataLabel", Loc["ManagedCertificatesColumnStatus"]);
                    b2.AddAttribute(305, "ChildContent", (RenderFragment)(b3 =>
                    {
                        // Ready rows get a green chip and all other rows a red one. The red chip's
                        // label is also the heading of the error box below.
                        if (context.IsReady)
                        {
                            b3.OpenComponent<MudChip<string>>(306);
                            b3.AddComponentParameter(307, "Color", (Color?)Color.Success);
                            b3.AddComponentParameter(308, "Size", (Size?)Size.Small);
                            b3.AddAttribute(309, "ChildContent", (RenderFragment)(b4 => b4.AddContent(310, Loc["ManagedCertificatesStatusReady"])));
                            b3.CloseComponent();
                        }
                        else
                        {
                            b3.OpenComponent<MudChip<string>>(311);
                            b3.AddComponentParameter(312, "Color", (Color?)Color.Error);
                            b3.AddComponentParameter(313, "Size", (Size?)Size.Small);
                            b3.AddAttribute(314, "ChildContent", (RenderFragment)(b4 => b4.AddContent(315, Loc["ManagedCertificatesStatusNotReady"])));
                            b3.CloseComponent();
                        }
                    }));
                    b2.CloseComponent();
                    b2.AddMarkupContent(316, "\n                ");
                    b2.OpenComponent<MudTd>(317);
                    b2.AddComponentParameter(318, "DataLabel", "");
                    b2.AddAttribute(319, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.OpenComponent<MudButton>(320);
                        b3.AddComponentParameter(321, "Variant", Variant.Text);
                        b3.AddComponentParameter(322, "Color", Color.Primary);
                        b3.AddComponentParameter(323, "Size", Size.Small);
                        // Both buttons in a row are disabled only while that row's renewal runs.
                        // Other rows stay enabled, because the check compares this row's Domain
                        // with _renewingDomain.
                        b3.AddComponentParameter(324, "Disabled", _renewingDomain == context.Domain);
                        // Each lambda captures its own row's context, so the handler receives the
                        // ManagedCertificate for the clicked row.
                        b3.AddComponentParameter(325, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RenewManagedCertificate(context)));
                        b3.AddAttribute(326, "ChildContent", (RenderFragment)(b4 =>
                        {
                            if (_renewingDomain == context.Domain)
                            {
                                b4.OpenComponent<MudProgressCircular>(327);
                                b4.AddComponentParameter(328, "Size", Size.Small);
                                b4.AddComponentParameter(329, "Indeterminate", true);
                                b4.AddComponentParameter(330, "Class", "mr-1");
                                b4.CloseComponent();
                            }
                            b4.AddContent(331, Loc["ManagedCertificatesRenewNow"]);
                        }));
                        b3.CloseComponent();
                        b3.AddMarkupContent(332, "\n                    ");
                        b3.OpenComponent<MudButton>(333);
                        b3.AddComponentParameter(334, "Variant", Variant.Text);
                        b3.AddComponentParameter(335, "Color", Color.Error);
                        b3.AddComponentParameter(336, "Size", Size.Small);
                        b3.AddComponentParameter(337, "Disabled", _renewingDomain == context.Domain);
                        // Removal starts straight from the click, with no confirmation step.
                        b3.AddComponentParameter(338, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveManagedCertificate(context)));
                        b3.AddAttribute(339, "ChildContent", (RenderFragment)(b4 => b4.AddContent(340, Loc["ManagedCertificatesRemove"])));
                        b3.CloseComponent();
                    }));
                    b2.CloseComponent();
                }));
                b1.CloseComponent();
            }
            // Warning box for renewal errors. Only rows that are not ready and carry a non-empty
            // RenewalError trigger it or appear in it. A not-ready row without error text is left
            // out. The same filter is used both for the check and for the loop.
            if (_managedCerts != null && _managedCerts.Any(c => !c.IsReady && !string.IsNullOrEmpty(c.RenewalError)))
            {
                // Local copy so the fragment enumerates the same list instance that passed the
                // null check.
                var managedCerts = _managedCerts;
                b1.OpenComponent<MudAlert>(341);
                b1.AddComponentParameter(342, "Severity", Severity.Warning);
                b1.AddComponentParameter(343, "Class", "mt-3");
                b1.AddComponentParameter(344, "Variant", Variant.Outlined);
                b1.AddAttribute(345, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.OpenComponent<MudText>(346);
                    b2.AddComponentParameter(347, "Typo", Typo.body2);
                    b2.AddComponentParameter(348, "Class", "mb-1");
                    b2.AddAttribute(349, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.OpenElement(350, "b");
                        b3.AddContent(351, Loc["ManagedCertificatesStatusNotReady"]);
                        b3.CloseElement();
                    }));
                    b2.CloseComponent();
                    foreach (var failing in managedCerts.Where(c => !c.IsReady && !string.IsNullOrEmpty(c.RenewalError)))
                    {
                        b2.OpenComponent<MudText>(352);
                        b2.AddComponentParameter(353, "Typo", Typo.body2);
                        b2.AddAttribute(354, "ChildContent", (RenderFragment)(b3 =>
                        {
                            b3.OpenElement(355, "b");
                            b3.AddContent(356, failing.Domain);
                            b3.AddContent(357, ":");
                            b3.CloseElement();
                            b3.AddContent(358, " ");
                            b3.AddContent(359, failing.RenewalError);
                        }));
                        b2.CloseComponent();
                    }
                }));
                b1.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Exactly one settings panel follows, chosen by _selectedMode. A mode outside these three
        // draws no panel.
        if (_selectedMode == CertificateMode.SelfSigned)
        {
            builder.OpenComponent<MudPaper>(360);
            builder.AddComponentParameter(361, "Class", "pa-4 mb-4");
            builder.AddComponentParameter(362, "Elevation", 2);
            builder.AddAttribute(363, "ChildContent", (RenderFragment)(b1 =>
            {
                b1.OpenComponent<MudText>(364);
                b1.AddComponentParameter(365, "Typo", Typo.h5);
                b1.AddComponentParameter(366, "Class", "mb-3");
                b1.AddAttribute(367, "ChildContent", (RenderFragment)(b2 => b2.AddContent(368, Loc["CertificateManagementSelfSignedConfig"])));
                b1.CloseComponent();
                b1.AddMarkupContent(369, "\n        ");
                b1.OpenComponent<MudText>(370);
                b1.AddComponentParameter(371, "Typo", Typo.body2);
                b1.AddComponentParameter(372, "Color", Color.Default);
                b1.AddComponentParameter(373, "Class", "mb-3");
                b1.AddAttribute(374, "ChildContent", (RenderFragment)(b2 => b2.AddContent(375, Loc["CertificateManagementSelfSignedConfigHelp"])));
                b1.CloseComponent();
                b1.AddMarkupContent(376, "\n        ");
                b1.OpenComponent<MudStack>(377);
                b1.AddComponentParameter(378, "Spacing", 2);
                b1.AddAttribute(379, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.OpenComponent<MudTextField<string>>(380);
                    b2.AddComponentParameter(381, "Label", Loc["CertificateManagementBaseDomain"]);
                    b2.AddComponentParameter(382, "Placeholder", "mylan.test");
                    b2.AddComponentParameter(383, "Variant", Variant.Outlined);
                    b2.AddComponentParameter(384, "HelperText", Loc["CertificateManagementBaseDomainHelp"]);
                    // Value and ValueChanged form a two-way binding. Each change is stored in
                    // _baseDomain, which ProvisionSelfSigned reads when the button is pressed.
                    b2.AddComponentParameter(385, "Value", _baseDomain);
                    b2.AddComponentParameter(386, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _baseDomain = value));
                    b2.CloseComponent();
                    b2.AddMarkupContent(387, "\n            ");
                    b2.OpenComponent<MudButton>(388);
                    b2.AddComponentParameter(389, "Variant", Variant.Filled);
                    b2.AddComponentParameter(390, "Color", Color.Warning);
                    // The provision button is disabled while _provisioning is true, and the same
                    // flag puts a spinner in front of the label.
                    b2.AddComponentParameter(391, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ProvisionSelfSigned));
                    b2.AddComponentParameter(392, "Disabled", _provisioning);
                    b2.AddAttribute(393, "ChildContent", (RenderFragment)(b3 =>
                    {
                        if (_provisioning)
                        {
                            b3.OpenComponent<MudProgressCircular>(394);
                            b3.AddComponentParameter(395, "Size", Size.Small);
                            b3.AddComponentParameter(396, "Indeterminate", true);
                            b3.AddComponentParameter(397, "Class", "mr-2");
                            b3.CloseComponent();
                        }
                        b3.AddContent(398, Loc["CertificateManagementProvisionSelfSigned"]);
                    }));
                    b2.CloseComponent();
                }));
                b1.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (_selectedMode == CertificateMode.LetsEncrypt)
        {
            builder.OpenComponent<MudPaper>(399);
            builder.AddComponentParameter(400, "Class", "pa-4 mb-4");
            builder.AddComponentParameter(401, "Elevation", 2);
            builder.AddAttribute(402, "ChildContent", (RenderFragment)(b1 =>
            {
                b1.OpenComponent<MudText>(403);
                b1.AddComponentParameter(404, "Typo", Typo.h5);
                b1.AddComponentParameter(405, "Class", "mb-3");
                b1.AddAttribute(406, "ChildContent", (RenderFragment)(b2 => b2.AddContent(407, Loc["CertificateManagementLetsEncryptConfig"])));
                b1.CloseComponent();
                b1.AddMarkupContent(408, "\n        ");
                b1.OpenComponent<MudText>(409);
                b1.AddComponentParameter(410, "Typo", Typo.body2);
                b1.AddComponentParameter(411, "Color", Color.Default);
                b1.AddComponentParameter(412, "Class", "mb-3");
                b1.AddAttribute(413, "ChildContent", (RenderFragment)(b2 => b2.AddContent(414, Loc["CertificateManagementLetsEncryptConfigHelp"])));
                b1.CloseComponent();
                b1.AddMarkupContent(415, "\n        ");
                b1.OpenComponent<MudStack>(416);
                b1.AddComponentParameter(417, "Spacing", 2);
                b1.AddAttribute(418, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.OpenComponent<MudTextField<string>>(419);
                    b2.AddComponentParameter(420, "Label", Loc["CertificateManagementBaseDomain"]);
                    b2.AddComponentParameter(421, "Placeholder", "corp.example");
                    b2.AddComponentParameter(422, "Variant", Variant.Outlined);
                    b2.AddComponentParameter(423, "HelperText", Loc["CertificateManagementBaseDomainHelp"]);
                    // The host list is regenerated when the field loses focus, not on every
                    // keystroke. Auto-fill happens only with the http-01 challenge.
                    b2.AddComponentParameter(424, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBaseDomainChanged));
                    b2.AddComponentParameter(425, "Value", _baseDomain);
                    b2.AddComponentParameter(426, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _baseDomain = value));
                    b2.CloseComponent();
                    b2.AddMarkupContent(427, "\n            ");
                    b2.OpenComponent<MudTextField<string>>(428);
                    b2.AddComponentParameter(429, "Label", Loc["CertificateManagementEmailAddress"]);
                    b2.AddComponentParameter(430, "Placeholder", "admin@example.com");
                    b2.AddComponentParameter(431, "Variant", Variant.Outlined);
                    b2.AddComponentParameter(432, "HelperText", Loc["CertificateManagementEmailAddressHelp"]);
                    b2.AddComponentParameter(433, "Value", _acmeEmail);
                    b2.AddComponentParameter(434, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _acmeEmail = value));
                    b2.CloseComponent();
                    b2.AddMarkupContent(435, "\n            ");
                    b2.OpenComponent<MudSelect<string>>(436);
                    b2.AddComponentParameter(437, "Label", Loc["CertificateManagementChallengeType"]);
                    b2.AddComponentParameter(438, "Value", _challengeType);
                    // Challenge changes go through OnChallengeTypeChanged instead of a plain
                    // setter, because choosing http-01 regenerates the host list and choosing
                    // dns-01 clears it.
                    b2.AddComponentParameter(439, "ValueChanged", EventCallback.Factory.Create<string>(this, OnChallengeTypeChanged));
                    b2.AddComponentParameter(440, "Variant", Variant.Outlined);
                    b2.AddAttribute(441, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.OpenComponent<MudSelectItem<string>>(442);
                        b3.AddComponentParameter(443, "Value", "http-01");
                        b3.AddAttribute(444, "ChildContent", (RenderFragment)(b4 => b4.AddContent(445, Loc["CertificateManagementChallengeHttp01"])));
                        b3.CloseComponent();
                        b3.AddMarkupContent(446, "\n                ");
                        b3.OpenComponent<MudSelectItem<string>>(447);
                        b3.AddComponentParameter(448, "Value", "dns-01");
                        b3.AddAttribute(449, "ChildContent", (RenderFragment)(b4 => b4.AddContent(450, Loc["CertificateManagementChallengeDns01"])));
                        b3.CloseComponent();
                    }));
                    b2.CloseComponent();
                    // The auto-fill notice inserts the current base domain and appears only for
                    // http-01.
                    if (_challengeType == "http-01")
                    {
                        b2.OpenComponent<MudAlert>(451);
                        b2.AddComponentParameter(452, "Severity", Severity.Info);
                        b2.AddComponentParameter(453, "Class", "mt-1");
                        b2.AddAttribute(454, "ChildContent", (RenderFragment)(b3 => b3.AddContent(455, Loc["CertificateManagementAutoPlatformHosts", _baseDomain])));
                        b2.CloseComponent();
                    }
                    // The domain names field is shown for both challenge types. For http-01 it
                    // usually holds the auto-filled platform hosts, which can be edited before
                    // provisioning.
                    b2.OpenComponent<MudTextField<string>>(456);
                    b2.AddComponentParameter(457, "Label", Loc["CertificateManagementDomainNames"]);
                    b2.AddComponentParameter(458, "Placeholder", "admin.corp.example, sso.corp.example, apps.corp.example");
                    b2.AddComponentParameter(459, "Variant", Variant.Outlined);
                    b2.AddComponentParameter(460, "HelperText", Loc["CertificateManagementDomainNamesHttp01Help"]);
                    b2.AddComponentParameter(461, "Value", _domainNames);
                    b2.AddComponentParameter(462, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _domainNames = value));
                    b2.CloseComponent();
                    // Provider select appears only for dns-01. Its value stays in _dnsProvider
                    // after a switch back to http-01.
                    if (_challengeType == "dns-01")
                    {
                        b2.OpenComponent<MudSelect<string>>(463);
                        b2.AddComponentParameter(464, "Label", Loc["CertificateManagementDnsProvider"]);
                        b2.AddComponentParameter(465, "Variant", Variant.Outlined);
                        b2.AddComponentParameter(466, "Value", _dnsProvider);
                        b2.AddComponentParameter(467, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _dnsProvider = value));
                        b2.AddAttribute(468, "ChildContent", (RenderFragment)(b3 =>
                        {
                            b3.OpenComponent<MudSelectItem<string>>(469);
                            b3.AddComponentParameter(470, "Value", "cloudflare");
                            b3.AddAttribute(471, "ChildContent", (RenderFragment)(b4 => b4.AddContent(472, "Cloudflare")));
                            b3.CloseComponent();
                            b3.AddMarkupContent(473, "\n                    ");
                            b3.OpenComponent<MudSelectItem<string>>(474);
                            b3.AddComponentParameter(475, "Value", "route53");
                            b3.AddAttribute(476, "ChildContent", (RenderFragment)(b4 => b4.AddContent(477, "AWS Route53")));
                            b3.CloseComponent();
                            b3.AddMarkupContent(478, "\n                    ");
                            b3.OpenComponent<MudSelectItem<string>>(479);
                            b3.AddComponentParameter(480, "Value", "digitalocean");
                            b3.AddAttribute(481, "ChildContent", (RenderFragment)(b4 => b4.AddContent(482, "DigitalOcean")));
                            b3.CloseComponent();
                            b3.AddMarkupContent(483, "\n                    ");
                            b3.OpenComponent<MudSelectItem<string>>(484);
                            b3.AddComponentParameter(485, "Value", "manual");
                            b3.AddAttribute(486, "ChildContent", (RenderFragment)(b4 => b4.AddContent(487, Loc["CertificateManagementDnsManual"])));
                            b3.CloseComponent();
                        }));
                        b2.CloseComponent();
                    }
                    // Server selection. This value has no effect until ProvisionLetsEncrypt turns
                    // it into a directory URL.
                    b2.OpenComponent<MudSelect<string>>(488);
                    b2.AddComponentParameter(489, "Label", Loc["CertificateManagementAcmeServer"]);
                    b2.AddComponentParameter(490, "Variant", Variant.Outlined);
                    b2.AddComponentParameter(491, "Value", _acmeServer);
                    b2.AddComponentParameter(492, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _acmeServer = value));
                    b2.AddAttribute(493, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.OpenComponent<MudSelectItem<string>>(494);
                        b3.AddComponentParameter(495, "Value", "production");
                        b3.AddAttribute(496, "ChildContent", (RenderFragment)(b4 => b4.AddContent(497, Loc["CertificateManagementAcmeProduction"])));
                        b3.CloseComponent();
                        b3.AddMarkupContent(498, "\n                ");
                        b3.OpenComponent<MudSelectItem<string>>(499);
                        b3.AddComponentParameter(500, "Value", "staging");
                        b3.AddAttribute(501, "ChildContent", (RenderFragment)(b4 => b4.AddContent(502, Loc["CertificateManagementAcmeStaging"])));
                        b3.CloseComponent();
                    }));
                    b2.CloseComponent();
                    b2.AddMarkupContent(503, "\n            ");
                    b2.OpenComponent<MudAlert>(504);
                    b2.AddComponentParameter(505, "Severity", Severity.Info);
                    b2.AddComponentParameter(506, "Class", "mt-2");
                    // The port 80 notice is shown for both challenge types.
                    b2.AddAttribute(507, "ChildContent", (RenderFragment)(b3 => b3.AddContent(508, Loc["CertificateManagementPort80Alert"])));
                    b2.CloseComponent();
                    b2.AddMarkupContent(509, "\n            ");
                    b2.OpenComponent<MudButton>(510);
                    b2.AddComponentParameter(511, "Variant", Variant.Filled);
                    b2.AddComponentParameter(512, "Color", Color.Info);
                    // Starts ProvisionLetsEncrypt. It is disabled while any provision or renew is
                    // running.
                    b2.AddComponentParameter(513, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ProvisionLetsEncrypt));
                    b2.AddComponentParameter(514, "Disabled", _provisioning);
                    b2.AddAttribute(515, "ChildContent", (RenderFragment)(b3 =>
                    {
                        if (_provisioning)
                        {
                            b3.OpenComponent<MudProgressCircular>(516);
                            b3.AddComponentParameter(517, "Size", Size.Small);
                            b3.AddComponentParameter(518, "Indeterminate", true);
                            b3.AddComponentParameter(519, "Class", "mr-2");
                            b3.CloseComponent();
                        }
                        b3.AddContent(520, Loc["CertificateManagementProvisionLetsEncrypt"]);
                    }));
                    b2.CloseComponent();
                }));
                b1.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (_selectedMode == CertificateMode.Custom)
        {
            builder.OpenComponent<MudPaper>(521);
            builder.AddComponentParameter(522, "Class", "pa-4 mb-4");
            builder.AddComponentParameter(523, "Elevation", 2);
            builder.AddAttribute(524, "ChildContent", (RenderFragment)(b1 =>
            {
                b1.OpenComponent<MudText>(525);
                b1.AddComponentParameter(526, "Typo", Typo.h5);
                b1.AddComponentParameter(527, "Class", "mb-3");
                b1.AddAttribute(528, "ChildContent", (RenderFragment)(b2 => b2.AddContent(529, Loc["CertificateManagementCustomConfig"])));
                b1.CloseComponent();
                b1.AddMarkupContent(530, "\n        ");
                b1.OpenComponent<MudText>(531);
                b1.AddComponentParameter(532, "Typo", Typo.body2);
                b1.AddComponentParameter(533, "Color", Color.Default);
                b1.AddComponentParameter(534, "Class", "mb-3");
                b1.AddAttribute(535, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.AddContent(536, Loc["CertificateManagementCustomConfigHelp"]);
                    b2.AddMarkupContent(537, "\n            ");
                    b2.OpenElement(538, "ul");
                    b2.OpenElement(539, "li");
                    b2.AddContent(540, Loc["CertificateManagementCustomFormatPfx"]);
                    b2.CloseElement();
                    b2.AddMarkupContent(541, "\n                ");
                    b2.OpenElement(542, "li");
                    b2.AddContent(543, Loc["CertificateManagementCustomFormatPem"]);
                    b2.CloseElement();
                    b2.CloseElement();
                }));
                b1.CloseComponent();
                b1.AddMarkupContent(544, "\n        ");
                b1.OpenComponent<MudStack>(545);
                b1.AddComponentParameter(546, "Spacing", 2);
                b1.AddAttribute(547, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.OpenComponent<MudSelect<string>>(548);
                    b2.AddComponentParameter(549, "Label", Loc["CertificateManagementFormatLabel"]);
                    b2.AddComponentParameter(550, "Variant", Variant.Outlined);
                    // Format choice. It decides whether the key path field is drawn and whether
                    // ProvisionCustom sends a key path.
                    b2.AddComponentParameter(551, "Value", _customFormat);
                    b2.AddComponentParameter(552, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _customFormat = value));
                    b2.AddAttribute(553, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.OpenComponent<MudSelectItem<string>>(554);
                        b3.AddComponentParameter(555, "Value", "pfx");
                        b3.AddAttribute(556, "ChildContent", (RenderFragment)(b4 => b4.AddContent(557, Loc["CertificateManagementFormatPfx"])));
                        b3.CloseComponent();
                        b3.AddMarkupContent(558, "\n                ");
                        b3.OpenComponent<MudSelectItem<string>>(559);
                        b3.AddComponentParameter(560, "Value", "pem");
                        b3.AddAttribute(561, "ChildContent", (RenderFragment)(b4 => b4.AddContent(562, Loc["CertificateManagementFormatPem"])));
                        b3.CloseComponent();
                    }));
                    b2.CloseComponent();
                    b2.AddMarkupContent(563, "\n            ");
                    b2.OpenComponent<MudTextField<string>>(564);
                    b2.AddComponentParameter(565, "Label", Loc["CertificateManagementCertPath"]);
                    b2.AddComponentParameter(566, "Placeholder", "/path/to/certificate.pfx or /path/to/certificate.crt");
                    b2.AddComponentParameter(567, "Variant", Variant.Outlined);
                    b2.AddComponentParameter(568, "HelperText", Loc["CertificateManagementCertPathHelp"]);
                    b2.AddComponentParameter(569, "Value", _customCertPath);
                    b2.AddComponentParameter(570, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _customCertPath = value));
                    b2.CloseComponent();
                    // The key path field appears only for pem. A pfx file holds both key and
                    // certificate, so only the certificate path is needed for it.
                    if (_customFormat == "pem")
                    {
                        b2.OpenComponent<MudTextField<string>>(571);
                        b2.AddComponentParameter(572, "Label", Loc["CertificateManagementKeyPath"]);
                        b2.AddComponentParameter(573, "Placeholder", "/path/to/private.key");
                        b2.AddComponentParameter(574, "Variant", Variant.Outlined);
                        b2.AddComponentParameter(575, "HelperText", Loc["CertificateManagementKeyPathHelp"]);
                        b2.AddComponentParameter(576, "Value", _customKeyPath);
                        b2.AddComponentParameter(577, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _customKeyPath = value));
                        b2.CloseComponent();
                    }
                    b2.OpenComponent<MudTextField<string>>(578);
                    b2.AddComponentParameter(579, "Label", Loc["CertificateManagementPassword"]);
                    b2.AddComponentParameter(580, "Variant", Variant.Outlined);
                    // Input is masked as a password field.
                    b2.AddComponentParameter(581, "InputType", InputType.Password);
                    b2.AddComponentParameter(582, "HelperText", Loc["CertificateManagementPasswordHelp"]);
                    b2.AddComponentParameter(583, "Value", _customPassword);
                    b2.AddComponentParameter(584, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _customPassword = value));
                    b2.CloseComponent();
                    b2.AddMarkupContent(585, "\n            ");
                    b2.OpenComponent<MudButton>(586);
                    b2.AddComponentParameter(587, "Variant", Variant.Filled);
                    b2.AddComponentParameter(588, "Color", Color.Primary);
                    // Starts ProvisionCustom and shares the _provisioning lock with the other
                    // provision buttons.
                    b2.AddComponentParameter(589, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ProvisionCustom));
                    b2.AddComponentParameter(590, "Disabled", _provisioning);
                    b2.AddAttribute(591, "ChildContent", (RenderFragment)(b3 =>
                    {
                        if (_provisioning)
                        {
                            b3.OpenComponent<MudProgressCircular>(592);
                            b3.AddComponentParameter(593, "Size", Size.Small);
                            b3.AddComponentParameter(594, "Indeterminate", true);
                            b3.AddComponentParameter(595, "Class", "mr-2");
                            b3.CloseComponent();
                        }
                        b3.AddContent(596, Loc["CertificateManagementLoadCustom"]);
                    }));
                    b2.CloseComponent();
                }));
                b1.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // The result alert is drawn only after an action has produced a message. Its severity
        // follows _resultSuccess.
        if (!string.IsNullOrEmpty(_resultMessage))
        {
            builder.OpenComponent<MudAlert>(597);
            builder.AddComponentParameter(598, "Severity", _resultSuccess ? Severity.Success : Severity.Error);
            builder.AddComponentParameter(599, "Class", "mb-4");
            builder.AddAttribute(600, "ChildContent", (RenderFragment)(b1 => b1.AddContent(601, _resultMessage)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudPaper>(602);
        builder.AddComponentParameter(603, "Class", "pa-4");
        builder.AddComponentParameter(604, "Elevation", 2);
        builder.AddAttribute(605, "ChildContent", (RenderFragment)(b1 =>
        {
            b1.OpenComponent<MudStack>(606);
            b1.AddComponentParameter(607, "Row", true);
            b1.AddComponentParameter(608, "Spacing", 2);
            b1.AddAttribute(609, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<MudButton>(610);
                b2.AddComponentParameter(611, "Variant", Variant.Outlined);
                b2.AddComponentParameter(612, "Color", Color.Primary);
                // Refresh reloads only the main status and the form fields, replacing any unsaved
                // edits and the selected card. It does not reload the per-domain list, and it is
                // never disabled.
                b2.AddComponentParameter(613, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshStatus));
                b2.AddAttribute(614, "ChildContent", (RenderFragment)(b3 => b3.AddContent(615, Loc["CertificateManagementRefreshStatus"])));
                b2.CloseComponent();
                b2.AddMarkupContent(616, "\n        ");
                b2.OpenComponent<MudButton>(617);
                b2.AddComponentParameter(618, "Variant", Variant.Outlined);
                b2.AddComponentParameter(619, "Color", Color.Warning);
                // Renews the current main certificate through RenewCertificate. It shares the
                // _provisioning lock with the provision buttons.
                b2.AddComponentParameter(620, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RenewCertificate));
                b2.AddComponentParameter(621, "Disabled", _provisioning);
                b2.AddAttribute(622, "ChildContent", (RenderFragment)(b3 => b3.AddContent(623, Loc["CertificateManagementRenew"])));
                b2.CloseComponent();
            }));
            b1.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(624, "\n\n");
        // Hover lift for the mode cards, written as an inline style element after the page div.
        // Each mode card above carries the cert-mode-card class.
        builder.AddMarkupContent(625, "<style>\n    .cert-mode-card {\n        transition: box-shadow .15s ease, transform .15s ease;\n    }\n    .cert-mode-card:hover {\n        transform: translateY(-1px);\n        box-shadow: 0 4px 12px rgba(0,0,0,0.25);\n    }\n</style>");
    }

    /// <summary>
    /// Runs once when the component starts. The LAN provider's domain is assigned first, so the
    /// base-domain field still has a value if the status load fails; when the load succeeds,
    /// RefreshStatus overwrites it with the persisted BaseDomain. The status is loaded before the
    /// per-domain list, and each step catches its own errors, so a failure in one does not stop the
    /// other.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _baseDomain = LanDomainProvider.CurrentDomain;
        await RefreshStatus();
        await RefreshManagedCertificates();
    }

    private async Task RefreshManagedCertificates()
    {
        // Setting the flag and rendering before the await makes the progress bar appear while
        // ListAsync runs.
        _managedCertsLoading = true;
        StateHasChanged();
        try
        {
            _managedCerts = await PerDomainCertManager.ListAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to load managed certificates");
            Snackbar.Add(Loc["ManagedCertificatesLoadError", ex.Message], Severity.Error);
        }
        finally
        {
            // The finally block clears the progress bar on both paths and renders the result.
            _managedCertsLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// After a cert mode change (self-signed ↔ Let's Encrypt ↔ custom),
    /// re-issue all per-domain certs from the new default source so the old
    /// certs (issued by the previous mode) don't keep serving until their
    /// own renewal window arrives weeks later.
    /// </summary>
    private async Task ReissuePerDomainCertsAsync()
    {
        // Errors are caught and shown as a warning rather than rethrown. A successful mode switch
        // therefore still reports success, and the caller goes on to refresh the status and the
        // list.
        try
        {
            // Called with null as the first argument and with no cancellation. The awaited value
            // is used as the number of certificates re-issued.
            var result = await PerDomainCertManager.ReissueAllAsync(null, CancellationToken.None);
            var total = result;
            Logger.LogInformation(
                "Re-issued {Count} managed certificates after mode change",
                total);
            // The summary snackbar appears only when at least one certificate was re-issued. A
            // count of zero produces only the log line.
            if (total > 0)
            {
                Snackbar.Add(Loc["ManagedCertificatesReissueSummary", total], Severity.Success);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Re-issuing managed certificates after mode change failed");
            Snackbar.Add(Loc["ManagedCertificatesReissueFailed", ex.Message], Severity.Warning);
        }
    }

    private async Task RenewManagedCertificate(ManagedCertificate cert)
    {
        // Marking the row and rendering before the await disables that row's buttons and shows its
        // spinner while the renewal runs.
        _renewingDomain = cert.Domain;
        StateHasChanged();
        try
        {
            // SanNames is a comma-separated string. RemoveEmptyEntries with TrimEntries turns
            // "a.example, ,b.example" into two names, because the blank middle entry becomes empty
            // after trimming and is dropped. A null SanNames is passed through as null.
            var result = await PerDomainCertManager.RenewAsync(
                cert.Domain,
                cert.Source,
                cert.SanNames?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            // A returned result reports success or failure itself. Both snackbars use the Domain
            // and Message from the result, not from the row.
            if (result.Success)
            {
                Snackbar.Add(Loc["ManagedCertificatesRenewSuccess", result.Domain, result.Message], Severity.Success);
            }
            else
            {
                Snackbar.Add(Loc["ManagedCertificatesRenewFailed", result.Domain, result.Message], Severity.Error);
            }
        }
        catch (Exception ex)
        {
            // When an exception is thrown there is no result, so the row's own Domain is used in
            // the message.
            Logger.LogError(ex, "Failed to renew managed certificate for {Domain}", cert.Domain);
            Snackbar.Add(Loc["ManagedCertificatesRenewFailed", cert.Domain, ex.Message], Severity.Error);
        }
        finally
        {
            // The marker is cleared before the reload so that the reloaded table draws without the
            // spinner. The reload runs on every outcome, so the row shows its new expiry, status
            // or renewal error.
            _renewingDomain = null;
            await RefreshManagedCertificates();
        }
    }

    private async Task RemoveManagedCertificate(ManagedCertificate cert)
    {
        try
        {
            // RemoveAsync returns whether anything was removed.
            var removed = await PerDomainCertManager.RemoveAsync(cert.Domain);
            if (removed)
            {
                Snackbar.Add(Loc["ManagedCertificatesRemoved", cert.Domain], Severity.Success);
                await RefreshManagedCertificates();
            }
            else
            {
                // A false result is reported as not found, and the list is left as it is. Only a
                // successful removal reloads the list.
                Snackbar.Add(Loc["ManagedCertificatesRemoveFailed", cert.Domain, "not found"], Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to remove managed certificate for {Domain}", cert.Domain);
            Snackbar.Add(Loc["ManagedCertificatesRemoveFailed", cert.Domain, ex.Message], Severity.Error);
        }
    }

    /// <summary>
    /// Reads the status and copies the persisted configuration into the form fields, replacing
    /// unsaved edits and resetting the selected card to the saved mode. It runs on first load, from
    /// the Refresh button, and after each provision or renew. GetStatus and Config are read
    /// synchronously, so the method finishes without yielding.
    /// </summary>
    private async Task RefreshStatus()
    {
        try
        {
            _status = CertManager.GetStatus();
            // The selected card follows the saved status, so a card clicked but never provisioned
            // is reset here.
            _selectedMode = _status.Mode;
            _baseDomain = CertManager.Config.BaseDomain;
            _acmeEmail = CertManager.Config.AcmeEmail;
            // The stored list is shown as a single string joined with a comma and a space, the
            // form that ProvisionLetsEncrypt splits again.
            _domainNames = string.Join(", ", CertManager.Config.DomainNames);
            _challengeType = CertManager.Config.ChallengeType;
            _dnsProvider = CertManager.Config.DnsProvider;
            // Auto-fill platform hosts when persisted config has no domain names yet
            if (_selectedMode == CertificateMode.LetsEncrypt && _challengeType == "http-01" && string.IsNullOrWhiteSpace(_domainNames))
                AutoFillPlatformHosts();
            // Custom-certificate fields load even when another mode is active, so switching to the
            // custom card shows the saved paths and password.
            _customCertPath = CertManager.Config.CustomCertPath;
            _customKeyPath = CertManager.Config.CustomKeyPath;
            _customPassword = CertManager.Config.CustomCertPassword;
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // On failure, fields assigned before the throw keep their new values and the rest keep
            // their old ones. For example, if GetStatus throws, neither _status nor the form
            // changes.
            Snackbar.Add(Loc["CertificateManagementLoadStatusFailed", ex.Message], Severity.Error);
        }
    }

    private void OnModeChanged(CertificateMode mode)
    {
        // Only local state changes here: the visible panel switches and the previous result alert
        // is cleared. The saved configuration stays as it was until a provision button runs.
        _selectedMode = mode;
        _resultMessage = "";
        StateHasChanged();
    }

    /// <summary>
    /// Handles focus leaving the Let's Encrypt panel's base-domain field. With http-01 the host
    /// list is rebuilt from the new domain, replacing any hand edits. Otherwise the method only
    /// re-renders to clear the result alert.
    /// </summary>
    private void OnBaseDomainChanged()
    {
        _resultMessage = "";
        if (_selectedMode == CertificateMode.LetsEncrypt && _challengeType == "http-01")
            AutoFillPlatformHosts();
        else
            StateHasChanged();
    }

    private void OnChallengeTypeChanged(string newType)
    {
        _challengeType = newType;
        _resultMessage = "";
        // Switching to http-01 regenerates the three platform hosts. Switching to dns-01 empties
        // the list so the admin types the names for the DNS challenge.
        if (newType == "http-01")
        {
            AutoFillPlatformHosts();
        }
        else
        {
            _domainNames = "";
            StateHasChanged();
        }
    }

    /// <summary>
    /// Replaces _domainNames with the admin, sso and apps hosts under the trimmed, lower-cased base
    /// domain. For a base of " Corp.Example " it produces admin.corp.example, sso.corp.example,
    /// apps.corp.example. _baseDomain itself is left as typed.
    /// </summary>
    private void AutoFillPlatformHosts()
    {
        var baseDomain = (_baseDomain ?? "").Trim().ToLowerInvariant();
        // A null or blank base domain leaves the domain names unchanged and shows a warning. When
        // this runs from RefreshStatus on load, that warning appears as the page opens.
        if (baseDomain.Length == 0)
        {
            Snackbar.Add(Loc["CertificateManagementBaseDomainRequired"], Severity.Warning);
            return;
        }
        _domainNames = string.Join(", ", new[] { "admin", "sso", "apps" }.Select(h => $"{h}.{baseDomain}"));
        StateHasChanged();
    }

    /// <summary>
    /// Switches the main certificate to self-signed for the entered base domain. The config sets
    /// only the mode, the base domain and the current CertDataDir; every other property keeps the
    /// value a new CertificateConfig starts with. The status is reloaded whether the switch
    /// succeeds or fails.
    /// </summary>
    private async Task ProvisionSelfSigned()
    {
        // The flag is set and the page rendered before the await, so the button is disabled and
        // shows a spinner during the switch, and a stale alert disappears.
        _provisioning = true;
        _resultMessage = "";
        StateHasChanged();

        try
        {
            var config = new CertificateConfig
            {
                Mode = CertificateMode.SelfSigned,
                BaseDomain = _baseDomain,
                CertDataDir = CertManager.Config.CertDataDir
            };

            // The result message fills the alert on both success and failure. A failure also shows
            // the raw message in an error snackbar.
            var result = await CertManager.SwitchModeAsync(config);
            _resultSuccess = result.Success;
            _resultMessage = result.Message;

            if (result.Success)
                Snackbar.Add(Loc["CertificateManagementSelfSignedSuccess"], Severity.Success);
            else
                Snackbar.Add(result.Message, Severity.Error);

            // Reloading replaces the form with what was actually saved, so the page reflects the
            // manager's state after the switch.
            await RefreshStatus();
        }
        catch (Exception ex)
        {
            // An exception becomes an error alert and snackbar. The status is not reloaded on this
            // path.
            _resultSuccess = false;
            _resultMessage = Loc["CertificateManagementError", ex.Message];
            Snackbar.Add(Loc["CertificateManagementProvisionFailed", ex.Message], Severity.Error);
        }
        finally
        {
            // Always releases the lock and re-renders, including after an exception.
            _provisioning = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Switches the main certificate to Let's Encrypt using the form's email, challenge, provider,
    /// server and domain list. On success it re-issues every per-domain certificate and then
    /// reloads both the status and the per-domain list.
    /// </summary>
    private async Task ProvisionLetsEncrypt()
    {
        _provisioning = true;
        _resultMessage = "";
        StateHasChanged();

        try
        {
            // Splits on commas, trims, and drops blanks: "a.example, , b.example," yields
            // a.example and b.example. The Where removes whitespace-only entries, which
            // RemoveEmptyEntries keeps because they are not empty before trimming.
            var domains = _domainNames.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(d => d.Trim()).Where(d => !string.IsNullOrEmpty(d)).ToList();

            // With no names, nothing is sent to the manager and the result alert stays empty; only
            // a warning snackbar appears. The finally block still runs on this return.
            if (domains.Count == 0)
            {
                Snackbar.Add(Loc["CertificateManagementDomainRequired"], Severity.Warning);
                _provisioning = false;
                StateHasChanged();
                return;
            }

            // Only the exact value staging selects the staging ACME directory. Any other value
            // uses production.
            var directoryUrl = _acmeServer == "staging"
                ? "https://acme-staging-v02.api.letsencrypt.org/directory"
                : "https://acme-v02.api.letsencrypt.org/directory";

            // CertDataDir is carried over from the current configuration, so switching modes keeps
            // the same data directory.
            var config = new CertificateConfig
            {
                Mode = CertificateMode.LetsEncrypt,
                BaseDomain = _baseDomain,
                CertDataDir = CertManager.Config.CertDataDir,
                AcmeEmail = _acmeEmail,
                AcmeDirectoryUrl = directoryUrl,
                ChallengeType = _challengeType,
                DnsProvider = _dnsProvider,
                DomainNames = domains
            };

            var result = await CertManager.SwitchModeAsync(config);
            _resultSuccess = result.Success;
            _resultMessage = result.Message;

            // Re-issuing runs only after a successful switch and before the reloads, so the list
            // fetched afterwards already shows the re-issued certificates.
            if (result.Success)
            {
                Snackbar.Add(Loc["CertificateManagementLetsEncryptSuccess"], Severity.Success);
                // Re-issue existing per-domain certs so they don't keep
                // serving until their own renewal window arrives.
                await ReissuePerDomainCertsAsync();
            }
            else
                Snackbar.Add(result.Message, Severity.Error);

            // Status and list are reloaded after a failed switch as well, so the page always shows
            // what the managers now report.
            await RefreshStatus();
            await RefreshManagedCertificates();
        }
        catch (Exception ex)
        {
            // An exception skips the re-issue and both reloads. Only the alert and a snackbar
            // report it.
            _resultSuccess = false;
            _resultMessage = Loc["CertificateManagementError", ex.Message];
            Snackbar.Add(Loc["CertificateManagementProvisionFailed", ex.Message], Severity.Error);
        }
        finally
        {
            _provisioning = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Loads an existing certificate from the given paths as the main certificate. On success it
    /// re-issues the per-domain certificates, then reloads the status and the list, in the same
    /// order as ProvisionLetsEncrypt.
    /// </summary>
    private async Task ProvisionCustom()
    {
        _provisioning = true;
        _resultMessage = "";
        StateHasChanged();

        try
        {
            // For pfx the key path is sent empty, while the password is sent for both formats.
            var config = new CertificateConfig
            {
                Mode = CertificateMode.Custom,
                BaseDomain = _baseDomain,
                CertDataDir = CertManager.Config.CertDataDir,
                CustomCertPath = _customCertPath,
                CustomKeyPath = _customFormat == "pem" ? _customKeyPath : "",
                CustomCertPassword = _customPassword
            };

            var result = await CertManager.SwitchModeAsync(config);
            _resultSuccess = result.Success;
            _resultMessage = result.Message;

            if (result.Success)
            {
                Snackbar.Add(Loc["CertificateManagementCustomSuccess"], Severity.Success);
                // Runs only after a successful load, so the per-domain certificates are re-issued
                // after the new main certificate is in place.
                await ReissuePerDomainCertsAsync();
            }
            else
                Snackbar.Add(result.Message, Severity.Error);

            await RefreshStatus();
            await RefreshManagedCertificates();
        }
        catch (Exception ex)
        {
            _resultSuccess = false;
            _resultMessage = Loc["CertificateManagementError", ex.Message];
            // The exception snackbar uses a load-specific message key instead of the provision one
            // used by the other two modes.
            Snackbar.Add(Loc["CertificateManagementLoadFailed", ex.Message], Severity.Error);
        }
        finally
        {
            _provisioning = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Renews the main certificate in its current mode without changing the configuration.
    /// Per-domain certificates are not touched, and their list is not reloaded.
    /// </summary>
    private async Task RenewCertificate()
    {
        _provisioning = true;
        _resultMessage = "";
        StateHasChanged();

        try
        {
            // RenewAsync takes no settings from the form. Unsaved field edits have no effect here
            // and are replaced by the RefreshStatus call that follows.
            var result = await CertManager.RenewAsync();
            _resultSuccess = result.Success;
            _resultMessage = result.Message;

            if (result.Success)
                Snackbar.Add(Loc["CertificateManagementRenewSuccess"], Severity.Success);
            else
                Snackbar.Add(result.Message, Severity.Error);

            // The status is reloaded on both outcomes, so the expiry chips and dates reflect the
            // renewed or unchanged certificate.
            await RefreshStatus();
        }
        catch (Exception ex)
        {
            _resultSuccess = false;
            _resultMessage = Loc["CertificateManagementError", ex.Message];
            // An exception becomes an error alert and a renew-specific snackbar. The status is not
            // reloaded on this path.
            Snackbar.Add(Loc["CertificateManagementRenewFailed", ex.Message], Severity.Error);
        }
        finally
        {
            _provisioning = false;
            StateHasChanged();
        }
    }
}
