/*
 * Renders a three-step authenticator enrollment page and drives it with two commands sent through
 * MediatR. The start button sends GenerateMfaSetupCommand, keeps the returned secret key and
 * recovery codes, turns the authenticator URI into a PNG QR image, and moves the stepper to step
 * 1. Step 1 shows the image and key and collects a six-character code, which VerifyAndEnable sends
 * as VerifyAndEnableMfaCommand. On success the returned recovery codes replace the earlier ones
 * and the stepper moves to step 2. All visible state lives in private fields that the render
 * methods read, and both commands take the user id from the claims on the cascaded HttpContext.
 */
using System.Security.Claims;
using MelneVex.Identity.Application.Users.Commands.Mfa;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using QRCoder;

namespace BradeTro.Web.Pages.Account;

/// <summary>
/// The Authorize attribute keeps unauthenticated users off this route, which GetUserIdAsync depends on,
/// since it needs a signed-in principal with an id claim.
/// </summary>
[Authorize]
[Route("/account/mfa-setup")]
public class MfaSetup : ComponentBase
{
    /// <summary>
    /// Each icon constant holds raw SVG child markup that is passed as the Icon or StartIcon string
    /// of MudBlazor components.
    /// </summary>
    private const string ArrowBackIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string ShieldIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4z\"/>";
    private const string PhoneIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 1H8C6.34 1 5 2.34 5 4v16c0 1.66 1.34 3 3 3h8c1.66 0 3-1.34 3-3V4c0-1.66-1.34-3-3-3zm-2 20h-4v-1h4v1zm3.25-3H6.75V4h10.5v14z\"/>";
    private const string QrCodeIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><path d=\"M15,21h-2v-2h2V21z M13,14h-2v5h2V14z M21,12h-2v4h2V12z M19,10h-2v2h2V10z M7,12H5v2h2V12z M5,10H3v2h2V10z M12,5h2V3h-2V5 z M4.5,4.5v3h3v-3H4.5z M9,9H3V3h6V9z M4.5,16.5v3h3v-3H4.5z M9,21H3v-6h6V21z M16.5,4.5v3h3v-3H16.5z M21,9h-6V3h6V9z M19,19v-3 l-4,0v2h2v3h4v-2H19z M17,12l-4,0v2h4V12z M13,10H7v2h2v2h2v-2h2V10z M14,9V7h-2V5h-2v4L14,9z M6.75,5.25h-1.5v1.5h1.5V5.25z M6.75,17.25h-1.5v1.5h1.5V17.25z M18.75,5.25h-1.5v1.5h1.5V5.25z\"/>";
    private const string CopyIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";
    private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string KeyIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M21,10h-8.35C11.83,7.67,9.61,6,7,6c-3.31,0-6,2.69-6,6s2.69,6,6,6c2.61,0,4.83-1.67,5.65-4H13l2,2l2-2l2,2l4-4.04L21,10z M7,15c-1.65,0-3-1.35-3-3c0-1.65,1.35-3,3-3s3,1.35,3,3C10,13.65,8.65,15,7,15z\"/></g>";

    /// <summary>
    /// Read only by GetUserIdAsync, which falls back on the authentication state when it is
    /// absent (in the interactive circuit).
    /// </summary>
    [CascadingParameter] private HttpContext? HttpContext { get; set; }
    [Inject] private Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider AuthState { get; set; } = default!;

    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ILogger<MfaSetup> Logger { get; set; } = default!;
    [Inject] private NavigationManager _navigation { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ISender Sender { get; set; } = default!;

    /// <summary>
    /// Index of the active MudStepper step: 0 is the start button, 1 is scan and verify, and 2 is
    /// done. It only moves forward, set to 1 by GenerateSetup and to 2 by a successful
    /// VerifyAndEnable.
    /// </summary>
    private int _step;
    /// <summary>
    /// A base64 PNG data URL built by GenerateQrCode. The verify step renders the image only when
    /// this is non-empty.
    /// </summary>
    private string? _qrCodeDataUrl;
    /// <summary>
    /// Shown read-only in the verify step and copied by CopyKey. It stays null until setup
    /// succeeds.
    /// </summary>
    private string? _secretKey;
    /// <summary>
    /// Two-way bound to the code field, so it holds whatever the user has typed, not just digits.
    /// </summary>
    private string _verificationCode = "";
    /// <summary>
    /// Filled first from the setup result, then replaced by the list returned from a successful
    /// verification. BuildDoneStep and CopyRecoveryCodes both read it.
    /// </summary>
    private List<string> _recoveryCodes = new();
    /// <summary>
    /// Disables the verify button and shows a spinner inside it while a command is in flight. The
    /// finally blocks always reset it.
    /// </summary>
    private bool _isProcessing;
    /// <summary>
    /// Non-empty values render as an error alert at the bottom of the verify step. VerifyAndEnable
    /// clears it before each server call.
    /// </summary>
    private string? _errorMessage;

    /// <summary>
    /// Builds the tree by hand. The sequence numbers must stay fixed per source position so the
    /// renderer can diff consistently across renders, and the helper step methods reuse numbers
    /// from the gaps left here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Loc["TwoFactorSetup"]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "window-page");
        builder.AddAttribute(7, "style", "max-width: 640px; margin: 0 auto;");

        builder.OpenComponent<MudStack>(8);
        builder.AddComponentParameter(9, "Row", true);
        builder.AddComponentParameter(10, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(11, "Spacing", 2);
        builder.AddComponentParameter(12, "Class", "mb-4");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudIconButton>(14);
            header.AddComponentParameter(15, "Icon", ArrowBackIcon);
            header.AddComponentParameter(16, "Href", "/account/profile");
            header.AddComponentParameter(17, "Size", Size.Small);
            header.CloseComponent();
            header.AddMarkupContent(18, "\n        ");
            header.OpenComponent<MudText>(19);
            header.AddComponentParameter(20, "Typo", Typo.h4);
            header.AddAttribute(21, "ChildContent", (RenderFragment)(heading =>
            {
                heading.OpenComponent<MudIcon>(22);
                heading.AddComponentParameter(23, "Icon", ShieldIcon);
                heading.AddComponentParameter(24, "Class", "mr-2");
                heading.CloseComponent();
                heading.AddMarkupContent(25, "\n            ");
                heading.AddContent(26, Loc["TwoFactorSetup"]);
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(27, "\n\n    ");

        builder.OpenComponent<MudPaper>(28);
        builder.AddComponentParameter(29, "Elevation", 2);
        builder.AddComponentParameter(30, "Class", "pa-6");
        builder.AddAttribute(31, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStepper>(32);
            // Rebinding ActiveIndex on every render is what advances the stepper after a handler
            // changes _step. Callbacks created with this component as receiver re-render it once
            // they finish.
            paper.AddComponentParameter(33, "ActiveIndex", _step);
            paper.AddComponentParameter(34, "Linear", "true");
            paper.AddComponentParameter(35, "ShowResetButton", false);
            paper.AddComponentParameter(36, "HeaderSize", "Size.Small");
            paper.AddComponentParameter(37, "HeaderIcon", "...");
            paper.AddAttribute(38, "ChildContent", (RenderFragment)(steps =>
            {
                steps.OpenComponent<MudStep>(39);
                steps.AddComponentParameter(40, "Title", (string)Loc["Step1ScanQrCode"]);
                // BuildStartStep uses sequence numbers 42 to 62, which fit between 41 and 63 in
                // this method, and 217 to 221 for its error alert. Any new elements must keep
                // within such gaps or renumber consistently.
                steps.AddAttribute(41, "ChildContent", (RenderFragment)BuildStartStep);
                steps.CloseComponent();
                steps.AddMarkupContent(63, "\n\n            ");

                steps.OpenComponent<MudStep>(64);
                steps.AddComponentParameter(65, "Title", (string)Loc["Step2VerifyCode"]);
                // BuildVerifyStep occupies 67 to 145, between this attribute's 66 and the next
                // markup's 146.
                steps.AddAttribute(66, "ChildContent", (RenderFragment)BuildVerifyStep);
                steps.CloseComponent();
                steps.AddMarkupContent(146, "\n\n            ");

                steps.OpenComponent<MudStep>(147);
                steps.AddComponentParameter(148, "Title", (string)Loc["Done"]);
                // BuildDoneStep continues from 150 up to 216.
                steps.AddAttribute(149, "ChildContent", (RenderFragment)BuildDoneStep);
                steps.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Step 0 contains an explanatory text, the button that starts setup through GenerateSetup, and
    /// any error that GenerateSetup stored.
    /// </summary>
    private void BuildStartStep(RenderTreeBuilder step)
    {
        step.OpenElement(42, "div");
        step.AddAttribute(43, "style", "text-align: center; padding: 24px 0;");
        step.OpenComponent<MudIcon>(44);
        step.AddComponentParameter(45, "Icon", PhoneIcon);
        step.AddComponentParameter(46, "Size", Size.Large);
        step.AddComponentParameter(47, "Color", Color.Primary);
        step.CloseComponent();
        step.AddMarkupContent(48, "\n                    ");
        step.OpenComponent<MudText>(49);
        step.AddComponentParameter(50, "Typo", Typo.body1);
        step.AddComponentParameter(51, "Class", "mt-3 mb-4");
        step.AddAttribute(52, "ChildContent", (RenderFragment)(text => text.AddContent(53, Loc["SetUpAuthenticatorHelp"])));
        step.CloseComponent();
        step.AddMarkupContent(54, "\n                    ");
        step.OpenComponent<MudButton>(55);
        step.AddComponentParameter(56, "Variant", Variant.Filled);
        step.AddComponentParameter(57, "Color", Color.Primary);
        step.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateSetup));
        step.AddComponentParameter(59, "StartIcon", QrCodeIcon);
        step.AddComponentParameter(60, "Size", Size.Large);
        step.AddAttribute(61, "ChildContent", (RenderFragment)(text => text.AddContent(62, Loc["GenerateQrCode"])));
        step.CloseComponent();
        step.CloseElement();

        // A setup that failed before step 1 shows its error here.
        if (!string.IsNullOrEmpty(_errorMessage))
        {
            step.OpenComponent<MudAlert>(217);
            step.AddComponentParameter(218, "Severity", Severity.Error);
            step.AddComponentParameter(219, "Class", "mt-3");
            step.AddAttribute(220, "ChildContent", (RenderFragment)(alert => alert.AddContent(221, _errorMessage)));
            step.CloseComponent();
        }
    }

    /// <summary>
    /// Step 1 shows the QR image, the manual key with a copy adornment, the code entry with its
    /// verify button, and any pending error.
    /// </summary>
    private void BuildVerifyStep(RenderTreeBuilder step)
    {
        step.OpenElement(67, "div");
        step.AddAttribute(68, "class", "text-center mb-4");
        step.OpenComponent<MudText>(69);
        step.AddComponentParameter(70, "Typo", Typo.subtitle1);
        step.AddComponentParameter(71, "Class", "mb-2");
        step.AddAttribute(72, "ChildContent", (RenderFragment)(text => text.AddContent(73, Loc["Step1ScanQrCode"])));
        step.CloseComponent();
        step.AddMarkupContent(74, "\n                    ");
        step.OpenComponent<MudText>(75);
        step.AddComponentParameter(76, "Typo", Typo.body2);
        step.AddComponentParameter(77, "Color", Color.Default);
        step.AddComponentParameter(78, "Class", "mb-3");
        step.AddAttribute(79, "ChildContent", (RenderFragment)(text => text.AddContent(80, Loc["ScanWithAuthenticator"])));
        step.CloseComponent();
        // Skips the image until GenerateSetup has produced a data URL, so the surrounding div is
        // rendered with only its two texts.
        if (!string.IsNullOrEmpty(_qrCodeDataUrl))
        {
            step.OpenElement(81, "div");
            step.AddAttribute(82, "style", "display: inline-block; padding: 12px; border: 1px solid var(--mud-palette-divider); border-radius: 8px;");
            step.OpenElement(83, "img");
            step.AddAttribute(84, "src", _qrCodeDataUrl);
            step.AddAttribute(85, "alt", "QR Code");
            step.AddAttribute(86, "style", "max-width: 250px; display: block;");
            step.CloseElement();
            step.CloseElement();
        }
        step.CloseElement();
        step.AddMarkupContent(87, "\n\n                ");

        step.OpenComponent<MudTextField<string>>(88);
        step.AddComponentParameter(89, "Label", (string)Loc["ManualEntryKey"]);
        step.AddComponentParameter(90, "Value", _secretKey);
        step.AddComponentParameter(91, "ReadOnly", true);
        step.AddComponentParameter(92, "Variant", Variant.Outlined);
        step.AddComponentParameter(93, "Margin", Margin.Dense);
        step.AddComponentParameter(94, "Adornment", Adornment.End);
        step.AddComponentParameter(95, "AdornmentIcon", CopyIcon);
        // The copy adornment calls CopyKey, which does nothing while _secretKey is null.
        step.AddComponentParameter(96, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyKey));
        step.AddComponentParameter(97, "Style", "font-family: monospace;");
        step.AddComponentParameter(98, "Class", "mb-4");
        step.CloseComponent();
        step.AddMarkupContent(99, "\n\n                ");

        step.OpenComponent<MudText>(100);
        step.AddComponentParameter(101, "Typo", Typo.subtitle1);
        step.AddComponentParameter(102, "Class", "mb-2");
        step.AddAttribute(103, "ChildContent", (RenderFragment)(text => text.AddContent(104, Loc["Step2VerifyCode"])));
        step.CloseComponent();
        step.AddMarkupContent(105, "\n                ");
        step.OpenComponent<MudText>(106);
        step.AddComponentParameter(107, "Typo", Typo.body2);
        step.AddComponentParameter(108, "Color", Color.Default);
        step.AddComponentParameter(109, "Class", "mb-3");
        step.AddAttribute(110, "ChildContent", (RenderFragment)(text => text.AddContent(111, Loc["CodeFromAuthenticator"])));
        step.CloseComponent();
        step.AddMarkupContent(112, "\n\n                ");

        step.OpenComponent<MudStack>(113);
        step.AddComponentParameter(114, "Row", true);
        step.AddComponentParameter(115, "AlignItems", (AlignItems?)AlignItems.Center);
        step.AddComponentParameter(116, "Spacing", 2);
        step.AddAttribute(117, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<MudTextField<string>>(118);
            row.AddComponentParameter(119, "Placeholder", "000000");
            // MaxLength caps typing at six characters, matching the length check in
            // VerifyAndEnable and OnCodeKeyDown.
            row.AddComponentParameter(120, "MaxLength", 6);
            row.AddComponentParameter(121, "Variant", Variant.Outlined);
            row.AddComponentParameter(122, "Margin", Margin.Dense);
            row.AddComponentParameter(123, "Style", "max-width: 200px; font-family: monospace; letter-spacing: 0.4em; text-align: center; font-size: 1.2rem;");
            // Immediate makes ValueChanged fire as the user types. Without it, _verificationCode
            // could still be stale when Enter is handled in OnCodeKeyDown.
            row.AddComponentParameter(124, "Immediate", true);
            row.AddComponentParameter(125, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnCodeKeyDown));
            row.AddComponentParameter(126, "Value", _verificationCode);
            // Only stores the value. All validation happens when verification is requested.
            row.AddComponentParameter(127, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) =>
            {
                _verificationCode = value;
            }));
            row.CloseComponent();
            row.AddMarkupContent(128, "\n                    ");
            row.OpenComponent<MudButton>(129);
            row.AddComponentParameter(130, "Variant", Variant.Filled);
            row.AddComponentParameter(131, "Color", Color.Success);
            row.AddComponentParameter(132, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, VerifyAndEnable));
            // Blocks repeat clicks while VerifyAndEnable is awaiting the server. The Enter key
            // path in OnCodeKeyDown is not gated by this flag.
            row.AddComponentParameter(133, "Disabled", _isProcessing);
            row.AddComponentParameter(134, "StartIcon", CheckIcon);
            row.AddAttribute(135, "ChildContent", (RenderFragment)(button =>
            {
                // The spinner is drawn in front of the label only while _isProcessing is true.
                if (_isProcessing)
                {
                    button.OpenComponent<MudProgressCircular>(136);
                    button.AddComponentParameter(137, "Size", Size.Small);
                    button.AddComponentParameter(138, "Indeterminate", true);
                    button.AddComponentParameter(139, "Class", "mr-2");
                    button.CloseComponent();
                }
                button.AddContent(140, Loc["VerifyAndEnable"]);
            }));
            row.CloseComponent();
        }));
        step.CloseComponent();

        // The verify step's own alert, shown while step 1 is the active content.
        if (!string.IsNullOrEmpty(_errorMessage))
        {
            step.OpenComponent<MudAlert>(141);
            step.AddComponentParameter(142, "Severity", Severity.Error);
            step.AddComponentParameter(143, "Class", "mt-3");
            step.AddAttribute(144, "ChildContent", (RenderFragment)(alert => alert.AddContent(145, _errorMessage)));
            step.CloseComponent();
        }
    }

    /// <summary>
    /// Step 2 confirms success, lists the recovery codes, and offers copy-all and a Done button
    /// that leaves the page.
    /// </summary>
    private void BuildDoneStep(RenderTreeBuilder step)
    {
        step.OpenComponent<MudAlert>(150);
        step.AddComponentParameter(151, "Severity", Severity.Success);
        step.AddComponentParameter(152, "Class", "mb-4");
        step.AddComponentParameter(153, "Icon", CheckCircleIcon);
        step.AddAttribute(154, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<MudText>(155);
            alert.AddComponentParameter(156, "Typo", Typo.subtitle1);
            alert.AddAttribute(157, "ChildContent", (RenderFragment)(text => text.AddContent(158, Loc["MfaEnabledSuccess"])));
            alert.CloseComponent();
            alert.AddMarkupContent(159, "\n                    ");
            alert.OpenComponent<MudText>(160);
            alert.AddComponentParameter(161, "Typo", Typo.body2);
            alert.AddAttribute(162, "ChildContent", (RenderFragment)(text => text.AddContent(163, Loc["AccountProtectedWithMfa"])));
            alert.CloseComponent();
        }));
        step.CloseComponent();
        step.AddMarkupContent(164, "\n\n                ");

        step.OpenComponent<MudText>(165);
        step.AddComponentParameter(166, "Typo", Typo.subtitle1);
        step.AddComponentParameter(167, "Class", "mb-2");
        step.AddAttribute(168, "ChildContent", (RenderFragment)(text =>
        {
            text.OpenComponent<MudIcon>(169);
            text.AddComponentParameter(170, "Icon", KeyIcon);
            text.AddComponentParameter(171, "Size", Size.Small);
            text.AddComponentParameter(172, "Class", "mr-1");
            text.CloseComponent();
            text.AddMarkupContent(173, "\n                    ");
            text.AddContent(174, Loc["RecoveryCodes"]);
        }));
        step.CloseComponent();
        step.AddMarkupContent(175, "\n                ");
        step.OpenComponent<MudText>(176);
        step.AddComponentParameter(177, "Typo", Typo.caption);
        step.AddComponentParameter(178, "Color", Color.Default);
        step.AddComponentParameter(179, "Class", "mb-3");
        step.AddAttribute(180, "ChildContent", (RenderFragment)(text => text.AddContent(181, Loc["SaveRecoveryCodesDescription"])));
        step.CloseComponent();
        step.AddMarkupContent(182, "\n                ");

        step.OpenComponent<MudPaper>(183);
        step.AddComponentParameter(184, "Class", "pa-3");
        step.AddComponentParameter(185, "Elevation", 0);
        step.AddComponentParameter(186, "Style", "background-color: var(--mud-palette-background-grey);");
        step.AddAttribute(187, "ChildContent", (RenderFragment)(codesPaper =>
        {
            codesPaper.OpenComponent<MudGrid>(188);
            codesPaper.AddComponentParameter(189, "Spacing", 1);
            codesPaper.AddAttribute(190, "ChildContent", (RenderFragment)(grid =>
            {
                // Each code gets its own grid item, giving two per row on extra-small screens and
                // three from md up. An empty list renders an empty grid.
                foreach (var recoveryCode in _recoveryCodes)
                {
                    grid.OpenComponent<MudItem>(191);
                    grid.AddComponentParameter(192, "xs", 6);
                    grid.AddComponentParameter(193, "md", 4);
                    grid.AddAttribute(194, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenElement(195, "code");
                        item.AddAttribute(196, "style", "font-size: 0.95rem;");
                        item.AddContent(197, recoveryCode);
                        item.CloseElement();
                    }));
                    grid.CloseComponent();
                }
            }));
            codesPaper.CloseComponent();
        }));
        step.CloseComponent();
        step.AddMarkupContent(198, "\n                ");

        step.OpenComponent<MudButton>(199);
        step.AddComponentParameter(200, "Variant", Variant.Outlined);
        step.AddComponentParameter(201, "Color", Color.Default);
        // Copies the same list shown above, joined one code per line.
        step.AddComponentParameter(202, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyRecoveryCodes));
        step.AddComponentParameter(203, "StartIcon", CopyIcon);
        step.AddComponentParameter(204, "Size", Size.Small);
        step.AddComponentParameter(205, "Class", "mt-2 mb-4");
        step.AddAttribute(206, "ChildContent", (RenderFragment)(text => text.AddContent(207, Loc["CopyAll"])));
        step.CloseComponent();
        step.AddMarkupContent(208, "\n\n                ");

        step.OpenComponent<MudButton>(209);
        step.AddComponentParameter(210, "Variant", Variant.Filled);
        step.AddComponentParameter(211, "Color", Color.Primary);
        // Done only navigates. No further command is sent from this page.
        step.AddComponentParameter(212, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Done));
        step.AddComponentParameter(213, "StartIcon", CheckIcon);
        step.AddComponentParameter(214, "FullWidth", true);
        step.AddAttribute(215, "ChildContent", (RenderFragment)(text => text.AddContent(216, Loc["Done"])));
        step.CloseComponent();
    }

    /// <summary>
    /// Runs when the start button is clicked. It asks the server for a new secret, URI and recovery
    /// codes, renders the QR image, and advances to step 1. _step changes only if every step in the
    /// try block succeeds.
    /// </summary>
    private async Task GenerateSetup()
    {
        _isProcessing = true;
        _errorMessage = null;
        try
        {
            var userId = await GetUserIdAsync();

            // GetUserIdAsync runs inside the try block, so a missing or malformed id claim ends up in
            // the catch, is logged, and its message stored.
            var result = await Sender.Send(new GenerateMfaSetupCommand(userId));
            _secretKey = result.SecretKey;
            // These codes are provisional. VerifyAndEnable overwrites them with the list from the
            // verification result.
            _recoveryCodes = result.RecoveryCodes;
            // The QR image is produced from AuthenticatorUri, and the string itself is not kept in
            // a field.
            _qrCodeDataUrl = GenerateQrCode(result.AuthenticatorUri);
            // Setting the step last means a failure in GenerateQrCode leaves the page on step 0
            // even though the key and codes are already stored.
            _step = 1;
        }
        catch (Exception ex)
        {
            // Logs the exception type and message as structured values, together with the full
            // exception.
            Logger.LogError(ex, "[Account.MfaSetup] GenerateSetup: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally
        {
            // Always cleared, whether the command succeeded or threw.
            _isProcessing = false;
        }
    }

    /// <summary>
    /// Sends the typed code for the current user. A Success result swaps in the returned recovery
    /// codes and moves to step 2, and a failure shows the result's error. Both the button and the
    /// Enter key reach this method.
    /// </summary>
    private async Task VerifyAndEnable()
    {
        // Only emptiness and length are checked here. For example, "12345" stops here with the
        // message, while "123456" or six letters go on to the server.
        if (string.IsNullOrWhiteSpace(_verificationCode) || _verificationCode.Length != 6)
        {
            _errorMessage = "Please enter a 6-digit code.";
            return;
        }

        // Sets the flag and clears any previous error before the await, so the re-render during
        // the call shows the spinner and no old alert.
        _isProcessing = true;
        _errorMessage = null;

        try
        {
            var userId = await GetUserIdAsync();

            // The raw field is sent as typed, with no trimming or digit parsing.
            var result = await Sender.Send(new VerifyAndEnableMfaCommand(userId, _verificationCode));
            if (result.Success)
            {
                // The final recovery codes come from this result, not from the setup call.
                _recoveryCodes = result.RecoveryCodes;
                _step = 2;
            }
            else
            {
                // Falls back to a fixed message when the result carries no error text.
                _errorMessage = result.Error ?? "Verification failed.";
            }
        }
        catch (Exception ex)
        {
            // Exceptions, including a failure in GetUserIdAsync, are logged and their message shown in
            // the alert, and the page stays on step 1.
            Logger.LogError(ex, "[Account.MfaSetup] VerifyAndEnable: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally
        {
            _isProcessing = false;
        }
    }

    /// <summary>
    /// Encodes the text as a QR matrix, draws it as PNG bytes, and wraps them as a data URL for an
    /// img src. The generator and matrix are disposed when the method returns.
    /// </summary>
    private string GenerateQrCode(string text)
    {
        using var generator = new QRCodeGenerator();
        // ECC level Q is the third of QR's four error-correction levels, which lets the code
        // survive more damage than L or M at the cost of a denser image.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new PngByteQRCode(data);
        // The argument is pixels per module, so a 33-module-wide matrix becomes a 264-pixel-wide
        // PNG before any quiet zone.
        var bytes = qrCode.GetGraphic(8);
        // Prefixes the base64 of the bytes with the PNG data-URL header so the browser decodes it
        // inline without a separate request.
        return $"data:image/png;base64,{Convert.ToBase64String(bytes)}";
    }

    /// <summary>
    /// Writes the manual key to the browser clipboard through JS interop. It is skipped while no
    /// setup has produced a key.
    /// </summary>
    private async Task CopyKey()
    {
        if (_secretKey is not null)
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", _secretKey);
    }

    /// <summary>
    /// Copies every recovery code as one text block through the browser clipboard API.
    /// </summary>
    private async Task CopyRecoveryCodes()
    {
        // Codes are joined with newlines, so three codes become three lines. An empty list copies
        // an empty string.
        var text = string.Join("\n", _recoveryCodes);
        await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
    }

    /// <summary>
    /// Leaves the page for the users list once the user has finished with the recovery codes.
    /// </summary>
    private void Done()
    {
        _navigation.NavigateTo("/admin/users");
    }

    /// <summary>
    /// Lets Enter submit the code without clicking. The length check here means Enter on a shorter
    /// code does nothing, rather than showing the validation message.
    /// </summary>
    private async Task OnCodeKeyDown(KeyboardEventArgs args)
    {
        if (args.Key == "Enter" && _verificationCode.Length == 6)
            await VerifyAndEnable();
    }

    /// <summary>
    /// Returns the signed-in user's id as a Guid and throws InvalidOperationException when it
    /// cannot be found or parsed. Both callers invoke it inside try blocks, so the exception
    /// becomes a displayed error.
    /// </summary>
    private async Task<Guid> GetUserIdAsync()
    {
        // The cascaded HttpContext exists only while the page prerenders; in the interactive
        // circuit the user comes from the authentication state.
        var user = HttpContext?.User ?? (await AuthState.GetAuthenticationStateAsync()).User;
        // The standard NameIdentifier claim is tried first, and the "sub" claim is used only when
        // that claim is absent.
        var claim = user.FindFirst(ClaimTypes.NameIdentifier) ??
                    user.FindFirst("sub");
        // A claim that exists but is not a Guid fails just like a missing claim, for example a
        // value of "admin" throws the same exception.
        return claim is not null && Guid.TryParse(claim.Value, out var id)
            ? id
            : throw new InvalidOperationException("Cannot determine user ID.");
    }
}
