/*
 * Runs the second sign-in step as a Blazor component, rendered statically per request (no circuit,
 * so it can issue cookies) with each code submitted as a form post. On initialization it
 * authenticates the SSO.MfaPending cookie to recover the pending user's id and return URL, and otherwise flags the
 * session as expired. The render tree shows one of three states: a success alert, an
 * expired-session alert with a link back to login, or the code form with an optional recovery-code
 * panel. Both input paths funnel into VerifyMfa, which sends a verification command through
 * MediatR. On success it reads the email from the pending cookie, signs that cookie out, loads the
 * user, signs in with the Cookies scheme and redirects to the return URL.
 */
using MelneVex.Identity.Application.Users.DTOs;
using MelneVex.Identity.Application.Users.Queries.GetUserForAuth;
using MelneVex.Identity.Application.Users.Commands.Mfa;
using MelneVex.Identity.Application.Sessions.Commands;
using MelneVex.Identity.Domain.Users;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Components.Layout;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using MediatR;
using MudBlazor;

namespace BradeTro.Web.Pages.Account;

/// <summary>
/// Anonymous access is needed because the visitor is not yet signed in with the Cookies scheme. At
/// this point they hold only the pending cookie, and VerifyMfa issues the real sign-in.
/// </summary>
[AllowAnonymous]
[Route("/account/login-2fa")]
[Microsoft.AspNetCore.Components.Layout(typeof(MinimalLayout))]
[ExcludeFromInteractiveRouting]
public class LoginMfa : ComponentBase
{
    /// <summary>
    /// OnInitializedAsync and VerifyMfa dereference this with the null-forgiving operator. Both
    /// rely on the framework supplying the request context when they run, which it does because
    /// the page is excluded from interactive routing and renders per request.
    /// </summary>
    [CascadingParameter]
    private HttpContext? HttpContext { get; set; }

    [Inject]
    private UserErrorHandler ErrorHandler { get; set; } = default!;

    [Inject]
    private ILogger<LoginMfa> Logger { get; set; } = default!;

    [Inject]
    private ILocalizationService Loc { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private ISender Sender { get; set; } = default!;

    /// <summary>
    /// Holds the six-digit entry. VerifyCode sets it from the posted Code and verifies it; the
    /// field's ValueChanged callback and OnCodeKeyDown only run on a circuit.
    /// </summary>
    private string _code = "";
    private string _recoveryCode = "";

    /// <summary>
    /// The page renders statically (it signs in with cookies, which a circuit cannot issue), so
    /// each code arrives as a form post; the recovery panel is opened by the ?recovery=true link.
    /// </summary>
    [SupplyParameterFromForm(FormName = "mfaCode")]
    private string? Code { get; set; }

    [SupplyParameterFromForm(FormName = "mfaRecovery")]
    private string? RecoveryCode { get; set; }

    [SupplyParameterFromQuery(Name = "recovery")]
    private bool RecoveryRequested { get; set; }
    /// <summary>
    /// Set for the duration of a VerifyMfa call. It disables both verify buttons and makes the
    /// Enter key a no-op, so a second verification cannot start while one is awaiting.
    /// </summary>
    private bool _isProcessing;
    private string? _errorMessage;
    private bool _showRecoveryInput;
    /// <summary>
    /// When set, the render shows only the success alert. This check comes before the expired
    /// check, so it wins if both are set.
    /// </summary>
    private bool _mfaCompleted;
    private bool _sessionExpired;
    /// <summary>
    /// Stays Guid.Empty when initialization fails. The expired view renders no verify controls, so
    /// VerifyMfa is only reachable once this holds the id parsed from the pending cookie.
    /// </summary>
    private Guid _pendingUserId;
    private string? _returnUrl;

    /// <summary>
    /// Sequence numbers are fixed constants tied to each position in the tree, which lets the diff
    /// match frames across renders. Each conditional branch keeps its own numbers, so toggling a
    /// branch does not shift the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
        {
            titleBuilder.AddContent(2, Loc["TwoFactorAuthentication"]);
            titleBuilder.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "auth-shell");
        builder.OpenComponent<MudPaper>(7);
        builder.AddComponentParameter(8, "Class", "pa-8");
        builder.AddComponentParameter(9, "Elevation", 4);
        builder.AddComponentParameter(10, "Style", "width: 100%; max-width: 480px;");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(paperBuilder =>
        {
            paperBuilder.OpenComponent<MudStack>(12);
            paperBuilder.AddComponentParameter(13, "Spacing", 4);
            paperBuilder.AddAttribute(14, "ChildContent", (RenderFragment)(stackBuilder =>
            {
                stackBuilder.OpenElement(15, "div");
                stackBuilder.AddAttribute(16, "style", "text-align: center;");
                stackBuilder.OpenComponent<MudIcon>(17);
                stackBuilder.AddComponentParameter(18, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4z\"/>");
                stackBuilder.AddComponentParameter(19, "Size", Size.Large);
                stackBuilder.AddComponentParameter(20, "Color", Color.Primary);
                stackBuilder.CloseComponent();
                stackBuilder.CloseElement();
                stackBuilder.AddMarkupContent(21, "\n            ");
                stackBuilder.OpenComponent<MudText>(22);
                stackBuilder.AddComponentParameter(23, "Typo", Typo.h5);
                stackBuilder.AddComponentParameter(24, "Align", Align.Center);
                stackBuilder.AddAttribute(25, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.AddContent(26, Loc["TwoFactorAuthentication"]);
                }));
                stackBuilder.CloseComponent();

                // The early returns here and in the expired branch leave only this stack's child
                // lambda. The enclosing MudStack, MudPaper and div are still closed by the outer
                // builder calls.
                if (_mfaCompleted)
                {
                    stackBuilder.OpenComponent<MudAlert>(27);
                    stackBuilder.AddComponentParameter(28, "Severity", Severity.Success);
                    stackBuilder.AddComponentParameter(29, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>");
                    stackBuilder.AddAttribute(30, "ChildContent", (RenderFragment)(alertBuilder =>
                    {
                        alertBuilder.AddContent(31, Loc["VerificationSuccessful"]);
                    }));
                    stackBuilder.CloseComponent();
                    return;
                }

                if (_sessionExpired)
                {
                    stackBuilder.OpenComponent<MudAlert>(32);
                    stackBuilder.AddComponentParameter(33, "Severity", Severity.Warning);
                    stackBuilder.AddComponentParameter(34, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>");
                    stackBuilder.AddAttribute(35, "ChildContent", (RenderFragment)(alertBuilder =>
                    {
                        alertBuilder.AddContent(36, Loc["SessionExpired"]);
                    }));
                    stackBuilder.CloseComponent();
                    stackBuilder.AddMarkupContent(37, "\n                ");
                    stackBuilder.OpenComponent<MudButton>(38);
                    stackBuilder.AddComponentParameter(39, "Variant", Variant.Filled);
                    stackBuilder.AddComponentParameter(40, "Color", Color.Primary);
                    stackBuilder.AddComponentParameter(41, "FullWidth", true);
                    stackBuilder.AddComponentParameter(42, "Href", "/account/login");
                    stackBuilder.AddAttribute(43, "ChildContent", (RenderFragment)(buttonBuilder =>
                    {
                        buttonBuilder.AddContent(44, Loc["Login"]);
                    }));
                    stackBuilder.CloseComponent();
                    return;
                }

                stackBuilder.OpenComponent<MudText>(45);
                stackBuilder.AddComponentParameter(46, "Typo", Typo.body2);
                stackBuilder.AddComponentParameter(47, "Color", Color.Default);
                stackBuilder.AddComponentParameter(48, "Align", Align.Center);
                stackBuilder.AddAttribute(49, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.AddContent(50, Loc["EnterSixDigitCode"]);
                }));
                stackBuilder.CloseComponent();

                // The page renders without a circuit, so the field and the button post a form
                // named mfaCode, whose Code value VerifyCode reads; Enter submits it too.
                stackBuilder.OpenElement(114, "form");
                stackBuilder.AddAttribute(115, "method", "post");
                stackBuilder.AddAttribute(116, "onsubmit", EventCallback.Factory.Create(this, VerifyCode));
                stackBuilder.AddNamedEvent("onsubmit", "mfaCode");
                stackBuilder.OpenComponent<AntiforgeryToken>(117);
                stackBuilder.CloseComponent();
                // Immediate makes ValueChanged fire on each keystroke rather than on blur. _code
                // is then already current when OnKeyDown checks its length for Enter.
                stackBuilder.OpenComponent<MudTextField<string>>(51);
                stackBuilder.AddComponentParameter(118, "name", "Code");
                stackBuilder.AddComponentParameter(52, "Label", (string)Loc["VerificationCode"]);
                stackBuilder.AddComponentParameter(53, "Placeholder", "000000");
                // The length cap of 6 matches the exact-length test in OnCodeKeyDown.
                stackBuilder.AddComponentParameter(54, "MaxLength", 6);
                stackBuilder.AddComponentParameter(55, "Variant", Variant.Outlined);
                stackBuilder.AddComponentParameter(56, "Margin", Margin.Dense);
                stackBuilder.AddComponentParameter(57, "Style", "text-align: center; font-size: 1.3rem; letter-spacing: 0.4em; font-family: monospace;");
                stackBuilder.AddComponentParameter(58, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnCodeKeyDown));
                stackBuilder.AddComponentParameter(59, "Immediate", true);
                stackBuilder.AddComponentParameter(60, "Value", _code);
                stackBuilder.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _code = value));
                stackBuilder.CloseComponent();

                // _errorMessage is set by VerifyMfa for an empty entry, a rejected code or a
                // caught exception. A successful verification clears it.
                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    stackBuilder.OpenComponent<MudAlert>(62);
                    stackBuilder.AddComponentParameter(63, "Severity", Severity.Error);
                    stackBuilder.AddComponentParameter(64, "Dense", true);
                    stackBuilder.AddAttribute(65, "ChildContent", (RenderFragment)(alertBuilder =>
                    {
                        alertBuilder.AddContent(66, _errorMessage);
                    }));
                    stackBuilder.CloseComponent();
                }

                stackBuilder.OpenComponent<MudButton>(67);
                stackBuilder.AddComponentParameter(68, "Variant", Variant.Filled);
                stackBuilder.AddComponentParameter(69, "Color", Color.Primary);
                stackBuilder.AddComponentParameter(70, "FullWidth", true);
                stackBuilder.AddComponentParameter(71, "ButtonType", ButtonType.Submit);
                stackBuilder.AddComponentParameter(72, "Disabled", _isProcessing);
                stackBuilder.AddAttribute(73, "ChildContent", (RenderFragment)(buttonBuilder =>
                {
                    if (_isProcessing)
                    {
                        buttonBuilder.OpenComponent<MudProgressCircular>(74);
                        buttonBuilder.AddComponentParameter(75, "Size", Size.Small);
                        buttonBuilder.AddComponentParameter(76, "Indeterminate", true);
                        buttonBuilder.AddComponentParameter(77, "Class", "mr-2");
                        buttonBuilder.CloseComponent();
                    }
                    buttonBuilder.AddContent(78, Loc["Verify"]);
                }));
                stackBuilder.CloseComponent();
                stackBuilder.CloseElement();

                stackBuilder.OpenComponent<MudDivider>(79);
                stackBuilder.AddComponentParameter(80, "Class", "my-2");
                stackBuilder.CloseComponent();
                stackBuilder.AddMarkupContent(81, "\n                ");
                stackBuilder.OpenComponent<MudStack>(82);
                stackBuilder.AddComponentParameter(83, "AlignItems", (AlignItems?)AlignItems.Center);
                stackBuilder.AddAttribute(84, "ChildContent", (RenderFragment)(linkStackBuilder =>
                {
                    linkStackBuilder.OpenComponent<MudLink>(85);
                    linkStackBuilder.AddComponentParameter(86, "Href", "/account/login-2fa?recovery=true");
                    linkStackBuilder.AddComponentParameter(88, "Typo", Typo.body2);
                    linkStackBuilder.AddAttribute(89, "ChildContent", (RenderFragment)(linkBuilder =>
                    {
                        linkBuilder.AddContent(90, Loc["UseRecoveryCodeInstead"]);
                    }));
                    linkStackBuilder.CloseComponent();
                }));
                stackBuilder.CloseComponent();

                // The panel appears only after ShowRecoveryCode, which runs when the link's
                // ?recovery=true query is present. No code path sets the flag back to false.
                if (_showRecoveryInput)
                {
                    stackBuilder.OpenComponent<MudPaper>(91);
                    stackBuilder.AddComponentParameter(92, "Class", "pa-3 mt-2");
                    stackBuilder.AddComponentParameter(93, "Outlined", true);
                    stackBuilder.AddAttribute(94, "ChildContent", (RenderFragment)(recoveryBuilder =>
                    {
                        recoveryBuilder.OpenElement(119, "form");
                        recoveryBuilder.AddAttribute(120, "method", "post");
                        recoveryBuilder.AddAttribute(121, "onsubmit", EventCallback.Factory.Create(this, VerifyRecoveryCode));
                        recoveryBuilder.AddNamedEvent("onsubmit", "mfaRecovery");
                        recoveryBuilder.OpenComponent<AntiforgeryToken>(122);
                        recoveryBuilder.CloseComponent();
                        recoveryBuilder.OpenComponent<MudTextField<string>>(95);
                        recoveryBuilder.AddComponentParameter(123, "name", "RecoveryCode");
                        recoveryBuilder.AddComponentParameter(96, "Label", (string)Loc["RecoveryCode"]);
                        recoveryBuilder.AddComponentParameter(97, "Placeholder", "XXXX-XXXX");
                        // A cap of 9 fits the four-dash-four shape shown in the placeholder.
                        recoveryBuilder.AddComponentParameter(98, "MaxLength", 9);
                        recoveryBuilder.AddComponentParameter(99, "Variant", Variant.Outlined);
                        recoveryBuilder.AddComponentParameter(100, "Margin", Margin.Dense);
                        recoveryBuilder.AddComponentParameter(101, "Value", _recoveryCode);
                        recoveryBuilder.AddComponentParameter(102, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _recoveryCode = value));
                        recoveryBuilder.CloseComponent();
                        recoveryBuilder.AddMarkupContent(103, "\n                        ");
                        recoveryBuilder.OpenComponent<MudButton>(104);
                        recoveryBuilder.AddComponentParameter(105, "Variant", Variant.Outlined);
                        recoveryBuilder.AddComponentParameter(106, "Color", Color.Primary);
                        recoveryBuilder.AddComponentParameter(107, "Class", "mt-2");
                        recoveryBuilder.AddComponentParameter(108, "ButtonType", ButtonType.Submit);
                        recoveryBuilder.AddComponentParameter(109, "Disabled", _isProcessing);
                        recoveryBuilder.AddAttribute(110, "ChildContent", (RenderFragment)(buttonBuilder =>
                        {
                            buttonBuilder.AddContent(111, Loc["VerifyRecoveryCode"]);
                        }));
                        recoveryBuilder.CloseComponent();
                        recoveryBuilder.CloseElement();
                    }));
                    stackBuilder.CloseComponent();
                }
            }));
            paperBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n\n");
        builder.AddMarkupContent(113, "<style>\n    .auth-shell {\n        min-height: 100vh;\n        display: flex;\n        align-items: center;\n        justify-content: center;\n        background: linear-gradient(135deg, rgba(0,122,255,0.10) 0%, rgba(88,86,214,0.10) 100%);\n        padding: 1.5rem;\n    }\n</style>");
    }

    /// <summary>
    /// Decides between the form and the expired view before the first render completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (RecoveryRequested)
        {
            ShowRecoveryCode();
        }
        // Read pending MFA session from MfaPendingScheme cookie
        var pendingResult = await HttpContext!.AuthenticateAsync("SSO.MfaPending");
        // A null result, a failed authentication or a missing principal all end in the expired
        // view, with no user id stored.
        if (pendingResult?.Succeeded != true || pendingResult.Principal == null)
        {
            _sessionExpired = true;
            return;
        }

        var sub = pendingResult.Principal.FindFirst("sub");
        // The sub claim must parse as a Guid. For example, a value of "abc" fails TryParse and
        // also marks the session expired.
        if (sub == null || !Guid.TryParse(sub.Value, out var userId))
        {
            _sessionExpired = true;
            return;
        }

        _pendingUserId = userId;
        // The return URL comes from the pending ticket's properties dictionary. When the key is
        // absent, _returnUrl stays null and the redirect later falls back to "/".
        _returnUrl = pendingResult.Properties?.Items.TryGetValue("ReturnUrl", out var url) == true ? url : null;
    }

    private async Task OnCodeKeyDown(KeyboardEventArgs e)
    {
        // Enter submits only when exactly six characters are present. Shorter input must go
        // through the button, where VerifyMfa rejects only empty or whitespace entries.
        if (e.Key == "Enter" && !_isProcessing && _code.Length == 6)
        {
            await VerifyCode();
        }
    }

    /// <summary>
    /// Shares VerifyMfa with the recovery path. The two differ only in which field's text is sent.
    /// </summary>
    private async Task VerifyCode()
    {
        _code = Code ?? "";
        await VerifyMfa(_code);
    }

    private async Task VerifyRecoveryCode()
    {
        _recoveryCode = RecoveryCode ?? "";
        await VerifyMfa(_recoveryCode);
    }

    /// <summary>
    /// Validates, sends the code, then performs the sign-out, sign-in and redirect sequence. It
    /// reports failures through _errorMessage, and _isProcessing frames the whole operation.
    /// </summary>
    private async Task VerifyMfa(string code)
    {
        // Blank input returns before _isProcessing is set, so no command is sent and the buttons
        // stay enabled.
        if (string.IsNullOrWhiteSpace(code))
        {
            _errorMessage = Loc["PleaseEnterCode"];
            return;
        }

        _isProcessing = true;
        _errorMessage = null;

        try
        {
            // The handler answers with a bool for the pending user id and the raw code. Six-digit
            // and recovery codes go through the same command.
            var isValid = await Sender.Send(new VerifyMfaCodeCommand(_pendingUserId, code));
            if (isValid)
            {
                // Read email from MFA pending cookie before signing out
                var pendingResult = await HttpContext!.AuthenticateAsync("SSO.MfaPending");
                // The email is not kept in a field, so the pending cookie is authenticated a
                // second time. When the email is missing, it falls back to an empty string, which
                // skips the sign-in block below.
                var mfaEmail = pendingResult?.Principal?.FindFirst("email")?.Value ?? "";

                // Remove MFA pending session
                await HttpContext!.SignOutAsync("SSO.MfaPending");

                // Sign in the user with the standard cookie scheme
                if (!string.IsNullOrEmpty(mfaEmail))
                {
                    var user = await Sender.Send(new GetUserForAuthQuery(Email.Of(mfaEmail)));
                    if (user != null)
                    {
                        // FullName joins first and last name with a space and trims the result.
                        // For example, first name "A" with an empty last name gives "A " and then
                        // "A".
                        var claims = new List<Claim>
                        {
                            new Claim("sub", user.Id.ToString()),
                            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                            new Claim("name", user.Username),
                            new Claim("email", user.Email),
                            new Claim("FullName", $"{user.FirstName} {user.LastName}".Trim())
                        };

                        // Adds one role claim per role id, holding the id's string form rather
                        // than a role name.
                        foreach (var roleId in user.RoleIds)
                        {
                            claims.Add(new Claim(ClaimTypes.Role, roleId.ToString()));
                        }

                        // Passing a non-empty authentication type makes identity.IsAuthenticated
                        // true.
                        var identity = new ClaimsIdentity(claims, "Cookies", "name", ClaimTypes.Role);
                        var principal = new ClaimsPrincipal(identity);

                        // The cookie is non-persistent, so it does not outlive the browser
                        // session. The ticket also carries an expiry eight hours from now.
                        await HttpContext!.SignInAsync("Cookies", principal, new AuthenticationProperties
                        {
                            IsPersistent = false,
                            ExpiresUtc = DateTimeOffset.UtcNow.AddHours(8)
                        });

                        // Recorded as the password sign-in records it (Login.cshtml.cs).
                        HttpContext!.Session.SetString("sub", user.Id.ToString());
                        await Sender.Send(new TrackSessionCommand(user.Id, HttpContext.Session.Id,
                            HttpContext.Connection.RemoteIpAddress?.ToString() ?? "", HttpContext.Request.Headers.UserAgent.ToString()));
                    }
                }

                // The flag is set before navigating, so any render that happens before the page
                // unloads shows the success alert instead of the form.
                _mfaCompleted = true;
                // The non-empty check must come first because IsLocalReturnUrl indexes the first
                // character and would throw on an empty string. A return address on the LAN domain
                // (the portal page that sent the browser here) is followed as the password step does.
                var redirect = !string.IsNullOrEmpty(_returnUrl) && (IsLocalReturnUrl(_returnUrl)
                    || Program.IsPlatformReturnUrl(_returnUrl, HttpContext!.RequestServices.GetRequiredService<ILanDomainProvider>().CurrentDomain)) ? _returnUrl : "/";
                // On the static page this answers the form post with a redirect, so the next page
                // loads with the Cookies sign-in in place.
                Navigation.NavigateTo(redirect, forceLoad: true);
            }
            else
            {
                // A rejected code leaves both the pending cookie and the entered text in place, so
                // the user can retry.
                _errorMessage = Loc["InvalidCode"];
            }
        }
        // On the static page NavigateTo ends the request with a NavigationException, which the
        // framework turns into the redirect, so it passes through.
        catch (Exception ex) when (ex is not NavigationException)
        {
            // Logs the exception type and message under a fixed prefix, then shows the message to
            // the user in the error alert.
            Logger.LogError(ex, "[Account.LoginMfa] VerifyMfa: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on every outcome, including success, so the buttons re-enable whether or not
            // navigation happens.
            _isProcessing = false;
        }
    }

    /// <summary>
    /// Only reveals the recovery panel. It leaves _code and any error message untouched.
    /// </summary>
    private void ShowRecoveryCode()
    {
        _showRecoveryInput = true;
    }

    /// <summary>
    /// Requires a non-empty url. A single "/" or a path such as "/users" is accepted, while
    /// "//host" and "/\host" are rejected because their second character is a slash or a backslash.
    /// Other strings pass only when they start with the app's BaseUri, compared case-insensitively.
    /// </summary>
    private bool IsLocalReturnUrl(string url)
    {
        if (url[0] == '/')
        {
            return url.Length == 1 || (url[1] != '/' && url[1] != '\\');
        }

        return url.StartsWith(Navigation.BaseUri, StringComparison.OrdinalIgnoreCase);
    }
}
