/*
 * Renders the whole HTML document by building the render tree by hand rather than through Razor
 * markup. Static head content, an inline stylesheet and the script tags are held as string
 * constants and emitted verbatim. The dynamic parts are components: a HeadOutlet in the head and,
 * in the body, the diagnostic error boundary wrapping the router, both in interactive server mode
 * unless the routed page is excluded from interactive routing.
 * A localized error banner follows them. The scripts come last in the body, and the inline script
 * defines browser globals that .NET components call through JS interop by name.
 */
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Http;

namespace BradeTro.Web.Components;

/// <summary>
/// Root component whose only parameter is the cascaded request; its only injected dependency is the
/// localization service that supplies the error banner text.
/// </summary>
public class App : ComponentBase
{
    /// <summary>
    /// Emitted at the top of head. The base href of / makes the relative css/ and _content/ paths
    /// resolve from the site root even on a nested route such as /a/b, where they would otherwise
    /// resolve under /a/.
    /// </summary>
    private const string HeadMarkup =
        "<meta charset=\"utf-8\">\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n    <base href=\"/\">\n    <link href=\"css/melnevex-fonts.css\" rel=\"stylesheet\">\n    <link href=\"_content/MudBlazor/MudBlazor.min.css\" rel=\"stylesheet\">\n    <link rel=\"stylesheet\" href=\"css/site.css\">\n    <link rel=\"icon\" type=\"image/svg+xml\" href=\"apphubcc.svg\">\n    <link rel=\"icon\" type=\"image/x-icon\" href=\"favicon.png\">\n    ";

    /// <summary>
    /// The :root custom properties for fonts, radii, shadows and easing apply under every theme.
    /// Everything after them sits inside a nested .mud-theme-dark block, so those rules match only
    /// descendants of an element with that class, and light themes keep MudBlazor's own palette.
    /// The !important flags make these rules win over non-important declarations from MudBlazor's
    /// stylesheet whatever their specificity. The melnevex-pro.css link comes after the style
    /// element, so at equal specificity and importance its rules take precedence.
    /// </summary>
    private const string StyleMarkup =
        "<style>\n        /* ==================== Font Smoothing ==================== */\n        body {\n            font-family: var(--ah-font-ui);\n            -webkit-font-smoothing: antialiased;\n            -moz-osx-font-smoothing: grayscale;\n            text-rendering: optimizeLegibility;\n        }\n\n        /* ==================== Design tokens (theme-independent) ==================== */\n        /* Shared across every theme so surfaces, radii, shadows and typography stay\n           coherent whether the user picks a dark or light theme. Mirrors the wiki\n           app's token scale. */\n        :root {\n            --ah-font-ui: 'Instrument Sans', -apple-system, BlinkMacSystemFont, 'Segoe UI', 'PingFang SC', 'Microsoft YaHei', Roboto, Helvetica, Arial, sans-serif;\n            --ah-font-display: 'Instrument Serif', Georgia, 'Songti SC', 'SimSun', serif;\n            --ah-font-mono: 'Fira Code', ui-monospace, SFMono-Regular, Menlo, Consolas, monospace;\n\n            --ah-radius-sm: 6px;\n            --ah-radius-md: 10px;\n            --ah-radius-lg: 14px;\n            --ah-radius-full: 999px;\n\n            --ah-shadow-1: 0 1px 2px rgba(0, 0, 0, 0.18);\n            --ah-shadow-2: 0 2px 8px rgba(0, 0, 0, 0.22), 0 8px 24px rgba(0, 0, 0, 0.18);\n            --ah-shadow-3: 0 12px 32px rgba(0, 0, 0, 0.28);\n\n            --ah-ease: cubic-bezier(0.2, 0.8, 0.2, 1);\n        }\n\n        /* MudBlazor palette (--mud-palette-*) is now driven entirely by the active\n           theme via MudThemeProvider (ThemeService.ToMudTheme). Removed the hardcoded\n           :root override so each theme — including light themes — renders with its own\n           palette instead of being forced into the melnevex-dark palette. */\n\n        /* The rules below are dark-mode-only treatments (glass surfaces, white text,\n           dark popovers/dialogs). They are scoped to .mud-theme-dark so that light\n           themes fall back to MudBlazor's light palette instead of being forced dark. */\n        .mud-theme-dark {\n\n        /* ==================== Typography ==================== */\n\n        .mud-typography {\n            color: #ffffff !important;\n        }\n\n        .mud-typography-body1,\n        .mud-typography-body2,\n        .mud-typography-h1,\n        .mud-typography-h2,\n        .mud-typography-h3,\n        .mud-typography-h4,\n        .mud-typography-h5,\n        .mud-typography-h6,\n        .mud-typography-subtitle1,\n        .mud-typography-subtitle2,\n        .mud-typography-button,\n        .mud-typography-caption,\n        .mud-typography-overline {\n            color: #ffffff !important;\n        }\n\n        /* ==================== Paper / Cards ==================== */\n\n        .mud-paper {\n            background-color: rgba(255, 255, 255, 0.05) !important;\n            border: 1px solid rgba(255, 255, 255, 0.08) !important;\n            box-shadow: none !important;\n        }\n\n        /* Popovers (dropdown popups, select lists, menus) MUST have a\n           solid background so text is readable. The .mud-paper rule above\n           makes paper nearly transparent, which is fine for cards on a\n           page but makes dropdown lists unreadable. This rule overrides\n           the transparency for popover content. */\n        .mud-popover .mud-paper,\n        .mud-popover .mud-list,\n        .mud-popover .mud-list-item {\n            background-color: rgb(30, 30, 32) !important;\n            backdrop-filter: none !important;\n        }\n\n        .mud-popover {\n            background-color: rgb(30, 30, 32) !important;\n        }\n\n        .mud-card {\n            background-color: rgba(255, 255, 255, 0.05) !important;\n            border: 1px solid rgba(255, 255, 255, 0.08) !important;\n            box-shadow: none !important;\n        }\n\n        /* ==================== Tables ==================== */\n\n        .mud-table {\n            background-color: transparent !important;\n        }\n\n        .mud-table-head th {\n            background-color: rgba(255, 255, 255, 0.03) !important;\n            color: rgba(255, 255, 255, 0.9) !important;\n        }\n\n        .mud-table tbody tr {\n            background-color: transparent !important;\n        }\n\n        .mud-table tbody tr:hover {\n            background-color: rgba(255, 255, 255, 0.04) !important;\n        }\n\n        .mud-table td {\n            color: #ffffff !important;\n            border-bottom: 1px solid rgba(255, 255, 255, 0.05) !important;\n        }\n\n        /* ==================== Buttons ==================== */\n\n        .mud-button-filled {\n            background-color: var(--mud-palette-primary) !important;\n            color: #ffffff !important;\n        }\n\n        .mud-button-filled:hover {\n            background-color: var(--mud-palette-primary-lighten) !important;\n        }\n\n        .mud-button-outlined {\n            border-color: rgba(255, 255, 255, 0.3) !important;\n            color: #ffffff !important;\n        }\n\n        .mud-button-text {\n            color: #ffffff !important;\n        }\n\n        /* ==================== Progress ==================== */\n\n        .mud-progress-linear {\n            background-color: rgba(255, 255, 255, 0.1) !important;\n        }\n\n        .mud-progress-linear-bar {\n            background-color: var(--mud-palette-primary) !important;\n        }\n\n        /* ==================== Chips ==================== */\n\n        .mud-chip {\n            background-color: rgba(255, 255, 255, 0.1) !important;\n            color: #ffffff !important;\n        }\n\n        /* ==================== Alerts ==================== */\n\n        .mud-alert {\n            background-color: rgba(255, 255, 255, 0.05) !important;\n            color: #ffffff !important;\n        }\n\n        /* ==================== Inputs ==================== */\n\n        .mud-input {\n            color: #ffffff !important;\n        }\n\n        .mud-input-field label {\n            color: rgba(255, 255, 255, 0.7) !important;\n        }\n\n        .mud-input input {\n            color: #ffffff !important;\n            background-color: rgba(255, 255, 255, 0.05) !important;\n        }\n\n        /* ==================== Select ==================== */\n\n        .mud-select {\n            color: #ffffff !important;\n        }\n\n        .mud-select .mud-select-input {\n            color: #ffffff !important;\n        }\n\n        /* ==================== Dialog ==================== */\n\n        .mud-dialog {\n            background-color: rgba(28, 28, 30, 0.95) !important;\n            backdrop-filter: blur(25px);\n            color: #ffffff !important;\n        }\n\n        /* ==================== Tabs ==================== */\n\n        .mud-tabs {\n            color: #ffffff !important;\n        }\n\n        .mud-tab {\n            color: rgba(255, 255, 255, 0.7) !important;\n        }\n\n        .mud-tab.mud-tab-active {\n            color: #ffffff !important;\n        }\n\n        /* ==================== Tooltips ==================== */\n\n        .mud-tooltip {\n            color: #ffffff !important;\n        }\n\n        /* ==================== Switch ==================== */\n\n        .mud-switch span {\n            color: #ffffff !important;\n        }\n\n        /* ==================== List ==================== */\n\n        .mud-list {\n            color: #ffffff !important;\n        }\n\n        .mud-list-item {\n            color: #ffffff !important;\n        }\n\n        /* ==================== Glass Effect for MudPaper ==================== */\n\n        .mud-paper-root {\n            backdrop-filter: blur(20px) saturate(180%) !important;\n            -webkit-backdrop-filter: blur(20px) saturate(180%) !important;\n        }\n        } /* end .mud-theme-dark */\n    </style>\n    <link href=\"css/melnevex-pro.css\" rel=\"stylesheet\">";

    /// <summary>
    /// Order matters here: blazor.web.js starts the framework before the other scripts load, and
    /// loader.js is placed before editor.main.js, which expects the loader to be present.
    /// </summary>
    private const string ScriptIncludesMarkup =
        "\n\n    <script src=\"_framework/blazor.web.js\"></script>\n    <script src=\"_content/MudBlazor/MudBlazor.min.js\"></script>\n    <script src=\"js/audit-export.js\"></script>\n    <script src=\"js/log-viewer.js\"></script>\n    <script src=\"js/dns-check.js\"></script>\n    <script src=\"_content/BlazorMonaco/jsInterop.js\"></script>\n    <script src=\"_content/BlazorMonaco/lib/monaco-editor/min/vs/loader.js\"></script>\n    <script src=\"_content/BlazorMonaco/lib/monaco-editor/min/vs/editor/editor.main.js\"></script>\n    ";

    /// <summary>
    /// Defines three globals that .NET code reaches through JS interop by name. Renaming any of
    /// them, or the OnSystemDarkChanged and OnCommandPaletteHotkey methods they invoke on the
    /// passed .NET reference, makes those calls fail at run time. submitLoginForm builds a hidden
    /// form and submits it, turning a login from the circuit into a real POST to /account/login
    /// carrying the token and a returnUrl that falls back to /. persistTheme writes localStorage,
    /// ignoring failures, and also a cookie with max-age 31536000 seconds, one year.
    /// </summary>
    private const string InlineScriptMarkup =
        "<script>\n        window.submitLoginForm = function(token, returnUrl) {\n            const form = document.createElement('form');\n            form.method = 'POST';\n            form.action = '/account/login';\n\n            const tokenInput = document.createElement('input');\n            tokenInput.type = 'hidden';\n            tokenInput.name = 'token';\n            tokenInput.value = token;\n            form.appendChild(tokenInput);\n\n            const returnUrlInput = document.createElement('input');\n            returnUrlInput.type = 'hidden';\n            returnUrlInput.name = 'returnUrl';\n            returnUrlInput.value = returnUrl || '/';\n            form.appendChild(returnUrlInput);\n\n            document.body.appendChild(form);\n            form.submit();\n        };\n\n        // Theme \"system\" preference support (AdminLayout): read the OS\n        // dark preference once, then keep the circuit informed when it\n        // changes so the console follows without a reload.\n        //\n        // persistTheme / readPersistedTheme implement the ecosystem\n        // theme-sync contract (docs/apps/THEME_SYNC_CONTRACT.md): the\n        // melnevex_theme cookie on the parent domain is the single source\n        // of truth shared with every installed app; localStorage stays\n        // as the same-origin instant cache. Values: dark | light |\n        // system (absent = system).\n        window.melnevexTheme = {\n            systemDark: function () {\n                return !!(window.matchMedia &&\n                    window.matchMedia('(prefers-color-scheme: dark)').matches);\n            },\n            watchSystemDark: function (dotnetRef) {\n                if (!window.matchMedia) return;\n                var mq = window.matchMedia('(prefers-color-scheme: dark)');\n                var handler = function (e) {\n                    dotnetRef.invokeMethodAsync('OnSystemDarkChanged', e.matches);\n                };\n                if (mq.addEventListener) {\n                    mq.addEventListener('change', handler);\n                } else if (mq.addListener) {\n                    mq.addListener(handler); // older Safari/Edge\n                }\n            },\n            persistTheme: function (value) {\n                try { localStorage.setItem('melnevex_theme', value); } catch (e) { /* private mode */ }\n                var cookie = 'melnevex_theme=' + encodeURIComponent(value) +\n                    '; path=/; max-age=31536000; SameSite=Lax';\n                var parts = location.hostname.split('.');\n                if (parts.length > 2) {\n                    // admin.{baseDomain} -> .{baseDomain}, so every app\n                    // subdomain of the same ecosystem reads it.\n                    cookie += '; domain=.' + parts.slice(-2).join('.');\n                }\n                document.cookie = cookie;\n            },\n            readPersistedTheme: function () {\n                // Cookie first — it is the ecosystem-wide source of\n                // truth (another app may have changed the theme).\n                var m = document.cookie.match(/(?:^|;\\s*)melnevex_theme=([^;]+)/);\n                if (m) return decodeURIComponent(m[1]);\n                try { return localStorage.getItem('melnevex_theme'); } catch (e) { return null; }\n            }\n        };\n\n        // Command palette hotkey (Ctrl+K / Cmd+K) — AdminLayout arms\n        // this with the same dotnet ref the theme watcher uses.\n        window.melnevexPalette = {\n            init: function (dotnetRef) {\n                document.addEventListener('keydown', function (e) {\n                    if ((e.ctrlKey || e.metaKey) && (e.key === 'k' || e.key === 'K')) {\n                        e.preventDefault();\n                        dotnetRef.invokeMethodAsync('OnCommandPaletteHotkey');\n                    }\n                });\n            }\n        };\n    </script>";

    /// <summary>
    /// Supplies the two localized strings of the error banner; the sentences that follow them are
    /// fixed English markup.
    /// </summary>
    [Inject] private ILocalizationService Loc { get; set; } = default!;

    /// <summary>
    /// The request being rendered. A page marked [ExcludeFromInteractiveRouting] (the two-factor
    /// step, which signs in with cookies) renders statically, without a circuit.
    /// </summary>
    [CascadingParameter] private HttpContext HttpContext { get; set; } = default!;

    private IComponentRenderMode? PageRenderMode =>
        HttpContext.AcceptsInteractiveRouting() ? RenderMode.InteractiveServer : null;

    /// <summary>
    /// Sequence numbers 0 to 29 are hard-coded literals, one per source position. They must stay
    /// constant and in source order because the renderer diffs successive trees by them, so a new
    /// frame needs its own literal and never a value computed at run time. Every OpenElement and
    /// OpenComponent below has a matching close, nesting head and body inside html.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Markup content is written without HTML encoding, which is how the doctype and the
        // constant blocks pass through as raw tags.
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");

        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4, HeadMarkup);
        // HeadOutlet renders head content that pages supply, such as titles. Giving it interactive
        // server mode lets interactive pages keep updating that content after the first render.
        builder.OpenComponent<HeadOutlet>(5);
        builder.AddComponentRenderMode(PageRenderMode);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n\n    ");
        builder.AddMarkupContent(7, StyleMarkup);
        builder.CloseElement();

        builder.AddMarkupContent(8, "\n");
        // The body holds, in order, the error boundary with the router, the error banner, and then
        // all scripts.
        builder.OpenElement(9, "body");

        // Routes is passed to the boundary as its ChildContent fragment, and the boundary's own
        // BuildRenderTree renders that fragment.
        builder.OpenComponent<BlazorDiagnosticErrorBoundary>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Routes>(12);
            // This render mode makes Routes, and with it every page not excluded from interactive
            // routing, run interactively over a server circuit instead of rendering once as static HTML.
            content.AddComponentRenderMode(PageRenderMode);
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n\n    ");

        // blazor.web.js reveals the element with id blazor-error-ui on an unhandled circuit error
        // and handles clicks on the anchors by their reload and dismiss classes. The id and both
        // class names must stay as they are.
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "id", "blazor-error-ui");

        // Both messages are emitted. Each sits in an environment element whose include attribute
        // names the environments it targets: Staging and Production here, Development below.
        builder.OpenElement(16, "environment");
        builder.AddAttribute(17, "include", "Staging,Production");
        // The localized string is added with AddContent, so unlike the markup around it, it is
        // HTML-encoded.
        builder.AddContent(18, Loc["ErrorOccurred"]);
        builder.AddMarkupContent(19, " This application may no longer respond until reloaded.\n        ");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n        ");

        builder.OpenElement(21, "environment");
        builder.AddAttribute(22, "include", "Development");
        builder.AddContent(23, Loc["UnhandledException"]);
        builder.AddMarkupContent(24, " See browser console for more details.\n        ");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n        ");

        builder.AddMarkupContent(26, "<a href class=\"reload\">Reload</a>\n        ");
        builder.AddMarkupContent(27, "<a class=\"dismiss\">🗙</a>");
        builder.CloseElement();

        // Script includes precede the inline block, and both come after the boundary and banner
        // markup, at the end of body.
        builder.AddMarkupContent(28, ScriptIncludesMarkup);
        // When the host name has more than two labels, persistTheme scopes the cookie to the last
        // two, so x.y.z gets domain .y.z, while a host such as localhost gets a host-only cookie.
        // readPersistedTheme reads the cookie first and URL-decodes it, then falls back to
        // localStorage. It returns null when neither holds a value or storage access throws.
        // watchSystemDark does nothing without matchMedia and otherwise uses addEventListener, or
        // the older addListener. The hotkey fires for Ctrl or Cmd with k in either case, and
        // preventDefault stops the browser's own handling of that shortcut.
        builder.AddMarkupContent(29, InlineScriptMarkup);
        builder.CloseElement();

        // Closes html, balancing the OpenElement at the start of the method.
        builder.CloseElement();
    }
}
