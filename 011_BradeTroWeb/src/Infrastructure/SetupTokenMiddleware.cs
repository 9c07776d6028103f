/*
 * Gates the first-run setup pages and endpoints with the one-time setup token while setup is not
 * complete, because the setup page shows the first admin's password. The token is the content of
 * {MelneVex:DataPath}/.setup-token (SetupTokenService creates it at start and logs the install URL
 * /setup?key=...); it is presented once as ?key=... on /setup, which stores it in an HttpOnly
 * cookie for the rest of the wizard, or in the X-Setup-Token header by API clients. Once setup is complete the middleware passes
 * everything through.
 */
using BradeTro.Web.Services.Setup;

namespace BradeTro.Web.Infrastructure;

/// <summary>
/// Setup-token gate for /setup, /api/setup and the database setup endpoints.
/// </summary>
public sealed class SetupTokenMiddleware
{
    public const string CookieName = "melnevex_setup_token";
    public const string HeaderName = "X-Setup-Token";
    public const string QueryName = "key";

    private static readonly string[] GatedPrefixes =
        ["/setup", "/api/setup", "/init-database", "/apply-database", "/install-database"];

    private readonly RequestDelegate _next;
    private readonly SetupTokenService _tokens;
    private readonly ILogger<SetupTokenMiddleware> _logger;

    public SetupTokenMiddleware(RequestDelegate next, SetupTokenService tokens, ILogger<SetupTokenMiddleware> logger)
    {
        _next = next;
        _tokens = tokens;
        _logger = logger;
        // Creates (and logs) the token now, so the operator has the install URL before opening
        // /setup.
        if (!tokens.IsSetupComplete)
            tokens.GetToken();
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (_tokens.IsSetupComplete || !IsGated(context.Request.Path))
        {
            await _next(context);
            return;
        }

        var fromQuery = context.Request.Query[QueryName].FirstOrDefault();
        if (_tokens.IsValid(fromQuery))
        {
            context.Response.Cookies.Append(CookieName, fromQuery!, new CookieOptions
            {
                Path = "/",
                HttpOnly = true,
                Secure = context.Request.IsHttps,
                SameSite = SameSiteMode.Strict,
                IsEssential = true,
            });
            await _next(context);
            return;
        }

        if (_tokens.IsValid(context.Request.Headers[HeaderName].FirstOrDefault())
            || _tokens.IsValid(context.Request.Cookies[CookieName]))
        {
            await _next(context);
            return;
        }

        _logger.LogWarning("[Setup] Refused {Path} from {Ip}: missing or wrong setup token.",
            context.Request.Path, context.Connection.RemoteIpAddress);
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync(
            "Setup token required. Open /setup?key=<token>, where <token> is the content of the .setup-token file in the server's data folder.");
    }

    private static bool IsGated(PathString path)
        => GatedPrefixes.Any(p => path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase));
}
