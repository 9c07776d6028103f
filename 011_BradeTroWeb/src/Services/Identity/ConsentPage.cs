/*
 * Builds, as one HTML string, the page that asks a signed-in user to allow or deny an
 * application's requested scopes. RenderHtml encodes the application name, the request trace id
 * and every scope before placing them in markup, and it turns each scope into a readable line
 * through DescribeScope. It also replays the incoming query string as hidden inputs. Two forms
 * post back to /connect/authorize carrying the same replayed parameters and differing only in the
 * consent value, yes or no, so the authorize endpoint receives the original request plus the
 * user's choice.
 */
using System.Text;
using System.Text.Encodings.Web;

namespace BradeTro.Web.Services.Identity;

/// <summary>
/// Renders the OAuth 2.0 consent page HTML as a minimal Bootstrap page.
/// </summary>
public class ConsentPage
{
    /// <summary>
    /// scopes may be null, which renders an empty permission list.
    /// </summary>
    public string RenderHtml(
        Microsoft.AspNetCore.Http.HttpRequest request,
        string applicationName,
        IEnumerable<string> scopes)
    {
        var enc = HtmlEncoder.Default;
        var safeAppName = enc.Encode(applicationName);
        // The request's TraceIdentifier is printed at the foot of the card as the request id,
        // encoded like every other value.
        var safeRequestId = enc.Encode(request.HttpContext.TraceIdentifier);
        var scopeList = scopes?.ToList() ?? [];

        // Build the scope list HTML
        var scopeItems = string.Join("", scopeList.Select(scope =>
        {
            // Examples of DescribeScope: "email" becomes "View your email address", "orders.read"
            // becomes "Read access to orders", and "sales-report.write" becomes "Write access to
            // sales report". Suffix checks are case-sensitive, and an unknown scope is shown as
            // itself. The description is encoded separately from the raw scope because it embeds
            // scope text.
            var description = enc.Encode(DescribeScope(scope));
            var safeScope = enc.Encode(scope);
            return "<div class=\"scope-item d-flex align-items-center\">"
                + "<i class=\"bi bi-check-circle-fill text-success me-2\"></i>"
                + "<span>" + description + "</span>"
                + "<span class=\"ms-auto small text-muted\"><code>" + safeScope + "</code></span>"
                + "</div>";
        }));

        // Build hidden fields for the original query parameters
        var hiddenFields = string.Concat(request.Query
            .Where(kv => !string.Equals(kv.Key, "consent", StringComparison.OrdinalIgnoreCase))
            .SelectMany(kv => kv.Value.Select(v =>
                $"        <input type=\"hidden\" name=\"{enc.Encode(kv.Key)}\"" +
                $" value=\"{enc.Encode(v ?? string.Empty)}\" />\n")));

        // 4096 is only the starting capacity; the builder grows past it when many scopes or query
        // values are rendered.
        var sb = new StringBuilder(4096);
        sb.Append("<!DOCTYPE html>\n");
        sb.Append("<html lang=\"en\">\n");
        sb.Append("<head>\n");
        sb.Append("    <meta charset=\"utf-8\" />\n");
        sb.Append("    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" />\n");
        sb.Append("    <title>Authorize Application - SSO Server</title>\n");
        // Styles and icons come from Bootstrap and Bootstrap Icons, while the scope-item and
        // app-icon classes used in the markup are defined in the style block below.
        sb.Append("    <link href=\"https://cdn.jsdelivr.net/npm/bootstrap@5.3.2/dist/css/bootstrap.min.css\" rel=\"stylesheet\">\n");
        sb.Append("    <link href=\"https://cdn.jsdelivr.net/npm/bootstrap-icons@1.11.1/font/bootstrap-icons.css\" rel=\"stylesheet\">\n");
        sb.Append("    <style>\n");
        sb.Append("        body {\n");
        sb.Append("            background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);\n");
        sb.Append("            min-height: 100vh;\n");
        sb.Append("            display: flex;\n");
        sb.Append("            align-items: center;\n");
        sb.Append("            justify-content: center;\n");
        sb.Append("            padding: 20px;\n");
        sb.Append("        }\n");
        sb.Append("        .consent-card {\n");
        sb.Append("            max-width: 540px;\n");
        sb.Append("            width: 100%;\n");
        sb.Append("            border-radius: 1rem;\n");
        sb.Append("            box-shadow: 0 10px 40px rgba(0,0,0,0.2);\n");
        sb.Append("        }\n");
        sb.Append("        .app-icon {\n");
        sb.Append("            width: 80px;\n");
        sb.Append("            height: 80px;\n");
        sb.Append("            background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);\n");
        sb.Append("            border-radius: 50%;\n");
        sb.Append("            display: flex;\n");
        sb.Append("            align-items: center;\n");
        sb.Append("            justify-content: center;\n");
        // The -40px top margin is half the 80px icon height, so the circle straddles the card's
        // top edge.
        sb.Append("            margin: -40px auto 20px;\n");
        sb.Append("            box-shadow: 0 4px 15px rgba(102, 126, 234, 0.4);\n");
        sb.Append("        }\n");
        sb.Append("        .app-icon i {\n");
        sb.Append("            font-size: 2.5rem;\n");
        sb.Append("            color: white;\n");
        sb.Append("        }\n");
        sb.Append("        .scope-item {\n");
        sb.Append("            padding: 0.5rem 0;\n");
        sb.Append("            border-bottom: 1px solid #eee;\n");
        sb.Append("        }\n");
        // Drops the divider under the last permission so the list has no trailing rule.
        sb.Append("        .scope-item:last-child {\n");
        sb.Append("            border-bottom: none;\n");
        sb.Append("        }\n");
        sb.Append("    </style>\n");
        sb.Append("</head>\n");
        sb.Append("<body>\n");
        sb.Append("    <div class=\"consent-card card\">\n");
        sb.Append("        <div class=\"card-body p-4\">\n");
        sb.Append("            <div class=\"app-icon\">\n");
        sb.Append("                <i class=\"bi bi-app\"></i>\n");
        sb.Append("            </div>\n");
        sb.Append("            <div class=\"text-center mb-4\">\n");
        sb.Append("                <h4 class=\"mb-2\">Authorize Application</h4>\n");
        sb.Append("                <p class=\"text-muted mb-0\">\n");
        // The encoded application name is placed as text inside strong, the only place the name
        // appears on the page.
        sb.Append("                    <strong>").Append(safeAppName).Append("</strong> is requesting access to your account\n");
        sb.Append("                </p>\n");
        sb.Append("            </div>\n");
        sb.Append("            <div class=\"bg-light rounded p-3 mb-4\">\n");
        sb.Append("                <h6 class=\"mb-3\"><i class=\"bi bi-key me-2\"></i>Requested Permissions</h6>\n");
        sb.Append(scopeItems);
        sb.Append("            </div>\n");
        sb.Append("            <div class=\"alert alert-info small mb-4\">\n");
        sb.Append("                <i class=\"bi bi-info-circle me-2\"></i>\n");
        sb.Append("                By clicking \"Allow\", you grant this application access to the listed\n");
        sb.Append("                permissions. You can revoke this access at any time from your account settings.\n");
        sb.Append("            </div>\n");
        sb.Append("            <form method=\"post\" action=\"/connect/authorize\">\n");
        // Replays the original query. Any incoming consent parameter was filtered out, so the
        // hard-coded consent field below is the only one, and a repeated key such as ?x=1&x=2
        // becomes two hidden inputs named x.
        sb.Append(hiddenFields);
        sb.Append("                <input type=\"hidden\" name=\"consent\" value=\"yes\" />\n");
        sb.Append("                <div class=\"d-grid gap-2 mb-2\">\n");
        sb.Append("                    <button type=\"submit\" class=\"btn btn-primary btn-lg\">\n");
        sb.Append("                        <i class=\"bi bi-check-lg me-2\"></i>Allow\n");
        sb.Append("                    </button>\n");
        sb.Append("                </div>\n");
        sb.Append("            </form>\n");
        sb.Append("            <form method=\"post\" action=\"/connect/authorize\">\n");
        // The Deny form gets the same replayed parameters, so both choices post an identical
        // request that differs only in consent=no.
        sb.Append(hiddenFields);
        sb.Append("                <input type=\"hidden\" name=\"consent\" value=\"no\" />\n");
        sb.Append("                <div class=\"d-grid\">\n");
        sb.Append("                    <button type=\"submit\" class=\"btn btn-outline-secondary btn-lg\">\n");
        sb.Append("                        <i class=\"bi bi-x-lg me-2\"></i>Deny\n");
        sb.Append("                    </button>\n");
        sb.Append("                </div>\n");
        sb.Append("            </form>\n");
        sb.Append("            <div class=\"text-center text-muted small mt-3\">\n");
        sb.Append("                <p class=\"mb-0\">Request ").Append(safeRequestId).Append("</p>\n");
        sb.Append("            </div>\n");
        sb.Append("        </div>\n");
        sb.Append("    </div>\n");
        sb.Append("    <script src=\"https://cdn.jsdelivr.net/npm/bootstrap@5.3.2/dist/js/bootstrap.bundle.min.js\"></script>\n");
        sb.Append("</body>\n");
        sb.Append("</html>\n");

        // The result is a complete HTML document; nothing here sets headers or a status code.
        return sb.ToString();
    }

    /// <summary>
    /// Maps a single OIDC scope to a human-readable description shown to the user.
    /// </summary>
    public static string DescribeScope(string scope) => scope switch
    {
        "openid" => "View your user ID",
        "profile" => "View your profile information (name, etc.)",
        "email" => "View your email address",
        "roles" => "View your assigned roles",
        "offline_access" => "Access your data when you're not using the app",
        _ when scope.EndsWith(".read", StringComparison.Ordinal) =>
            $"Read access to {scope[..^".read".Length].Replace("-", " ")}",
        _ when scope.EndsWith(".write", StringComparison.Ordinal) =>
            $"Write access to {scope[..^".write".Length].Replace("-", " ")}",
        _ => scope
    };
}
