/*
 * Shows, inside the app install wizard, whether the shared services enabled by the selected
 * package's manifest are healthy, and reports a ready verdict to the parent. ReloadAsync fetches a
 * status-by-key snapshot from the catalog service. RecomputeVerdict then reads the manifest's four
 * Enabled flags, stores them in fields and sets IsReady, and SetReady forwards that value to
 * ReadyChanged only when it flips. BuildRenderTree reads this shared state on every render: a
 * header with a refresh control, then a help, success or warning alert, then one card per service.
 * A parameter change recomputes the verdict against the existing snapshot without fetching again.
 */
namespace BradeTro.Web.Components.Pages.Apps;

using MudBlazor;
using MelneVex.Platform.Services.Services;
using MelneVex.Platform.Services.AppStore;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;


/// <summary>
/// Banner del wizard de instalación con el estado de la infra compartida
/// (postgres / redis / minio / nats) que requiere el manifest del paquete.
///
/// Muestra una card por servicio con su status y si es requerido, y un
/// aviso general: OK si todos los requeridos están healthy, o bloqueo con
/// enlace a /admin/infra si alguno no lo está.
///
/// Errores humanizados vía <see cref="UserErrorHandler"/>. Todo el copy vive
/// en tabla `i18n_PortalStrings` (cluster `InstallWizard*`).
/// </summary>
public class SharedInfraStatusBanner : ComponentBase
{
    /// <summary>
    /// Icon constants hold inline SVG markup that is passed as-is to the Icon or StartIcon
    /// parameters of MudIcon, MudIconButton, MudAlert and MudButton; HubIcon heads the section
    /// title.
    /// </summary>
    private const string HubIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M8.4,18.2C8.78,18.7,9,19.32,9,20c0,1.66-1.34,3-3,3s-3-1.34-3-3s1.34-3,3-3c0.44,0,0.85,0.09,1.23,0.26l1.41-1.77 c-0.92-1.03-1.29-2.39-1.09-3.69l-2.03-0.68C4.98,11.950,4.06,12.5,3,12.5c-1.66,0-3-1.34-3-3s1.34-3,3-3s3,1.34,3,3 c0,0.07,0,0.14-0.01,0.21l2.03,0.68c0.64-1.21,1.82-2.09,3.22-2.32l0-2.16C9.96,5.57,9,4.4,9,3c0-1.66,1.34-3,3-3s3,1.34,3,3 c0,1.4-0.96,2.57-2.25,2.91v2.16c1.4,0.23,2.58,1.11,3.22,2.32l2.03-0.68C18,9.64,18,9.57,18,9.5c0-1.66,1.34-3,3-3s3,1.34,3,3 s-1.34,3-3,3c-1.06,0-1.98-0.55-2.52-1.37l-2.03,0.68c0.2,1.29-0.16,2.65-1.09,3.69l1.41,1.77C17.15,17.09,17.56,17,18,17 c1.66,0,3,1.34,3,3s-1.34,3-3,3s-3-1.34-3-3c0-0.68,0.22-1.3,0.6-1.8l-1.41-1.77c-1.35,0.75-3.01,0.76-4.37,0L8.4,18.2z\"/>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string InfoIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>";
    private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string WarningIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>";
    private const string OpenInNewIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z\"/>";
    /// <summary>
    /// The four service icons are paired with their service keys in the tuple array built in
    /// BuildRenderTree, and each card shows its icon next to the display name.
    /// </summary>
    private const string PostgresIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>";
    private const string RedisIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 9H9v6h6V9zm-2 4h-2v-2h2v2zm8-2V9h-2V7c0-1.1-.9-2-2-2h-2V3h-2v2h-2V3H9v2H7c-1.1 0-2 .9-2 2v2H3v2h2v2H3v2h2v2c0 1.1.9 2 2 2h2v2h2v-2h2v2h2v-2h2c1.1 0 2-.9 2-2v-2h2v-2h-2v-2h2zm-4 6H7V7h10v10z\"/>";
    private const string MinioIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.640 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96z\"/>";
    private const string NatsIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 2H4c-1.1 0-1.99.9-1.99 2L2 22l4-4h14c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-2 12H6v-2h12v2zm0-3H6V9h12v2zm0-3H6V6h12v2z\"/>";

    // -------- Parameters --------

    /// <summary>
    /// Manifest seleccionado. Lee `Package.Schema.Infra` para decidir qué
    /// servicios marca como requeridos. El banner recomputa <see cref="IsReady"/>
    /// en cada cambio de parámetros.
    /// </summary>
    [Parameter, EditorRequired] public PlatformAppDefinition? Package { get; set; }

    /// <summary>
    /// Notifica al parent cuando cambia el veredicto de "ready" (true = wizard
    /// desbloqueado).
    /// </summary>
    [Parameter] public EventCallback<bool> ReadyChanged { get; set; }

    // -------- Injected services --------

    [Inject] private ILogger<SharedInfraStatusBanner> Logger { get; set; } = default!;
    /// <summary>
    /// Used only in ReloadAsync, where RunAsync receives the fetch delegate, a localized message
    /// and an operation label.
    /// </summary>
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    /// <summary>
    /// Source of the status snapshot; only GetAllStatusAsync is called, and only from ReloadAsync.
    /// </summary>
    [Inject] private ISharedInfraCatalogService SharedInfra { get; set; } = default!;

    // -------- State --------

    private bool _infraPostgresRequired;
    private bool _infraRedisRequired;
    private bool _infraMinioRequired;
    private bool _infraNatsRequired;

    /// <summary>
    /// Snapshot del catálogo de status por serviceKey (postgres / redis / minio
    /// / nats). Cargado en <see cref="OnInitializedAsync"/> y refrescado por el
    /// botón manual en el header de la sección.
    /// </summary>
    private IReadOnlyDictionary<string, SharedInfraStatus>? _status;

    /// <summary>
    /// Flag de carga del refresh — controla si el header muestra el spinner
    /// en lugar del botón refresh.
    /// </summary>
    private bool _loadingStatus;

    // -------- Derived state / Ready computation --------

    /// <summary>
    /// `true` si el wizard tiene todos los servicios requeridos por el manifest
    /// healthy. Lo recomputa <see cref="RecomputeVerdict"/> tras cada
    /// <c>ReloadAsync</c> y cuando cambia <see cref="Package"/>.
    /// </summary>
    public bool IsReady { get; private set; }

    /// <summary>
    /// `true` si al menos UN servicio compartido está marcado como
    /// <c>Enabled</c> en el manifest. Si está a `false`, el banner muestra
    /// el aviso de que la app no requiere infra.
    /// </summary>
    public bool HasAnyInfraRequired { get; private set; }

    /// <summary>
    /// First load of the snapshot. Until it completes, _status stays null and any render shows only
    /// the header and the help alert.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await ReloadAsync();
    }

    // -------- Render --------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Header row: icon, title, a spacer that pushes the last element to the right, then either
        // a spinner or the refresh button. Sequence numbers are fixed literals so the renderer's
        // diff can match frames between renders.
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 2);
        builder.AddComponentParameter(4, "Class", "mb-2");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudIcon>(6);
            header.AddComponentParameter(7, "Icon", HubIcon);
            header.AddComponentParameter(8, "Color", Color.Primary);
            header.AddComponentParameter(9, "Size", Size.Small);
            header.CloseComponent();

            header.OpenComponent<MudText>(10);
            header.AddComponentParameter(11, "Typo", Typo.subtitle1);
            header.AddComponentParameter(12, "Style", "font-weight: 600;");
            header.AddAttribute(13, "ChildContent", (RenderFragment)(title =>
                title.AddContent(14, Loc["InstallWizardInfraStatusTitle"])));
            header.CloseComponent();

            header.OpenComponent<MudSpacer>(15);
            header.CloseComponent();

            // While a reload runs, the spinner replaces the button, so the button cannot be
            // clicked again until ReloadAsync clears the flag. The guard inside ReloadAsync covers
            // any other caller.
            if (_loadingStatus)
            {
                header.OpenComponent<MudProgressCircular>(16);
                header.AddComponentParameter(17, "Indeterminate", true);
                header.AddComponentParameter(18, "Size", Size.Small);
                header.CloseComponent();
            }
            else
            {
                header.OpenComponent<MudIconButton>(19);
                header.AddComponentParameter(20, "Icon", RefreshIcon);
                header.AddComponentParameter(21, "Size", Size.Small);
                header.AddComponentParameter(22, "Title", Loc["Refresh"]);
                // Creating the callback with this as receiver makes the component re-render once
                // the handler's task finishes, on top of the StateHasChanged calls inside
                // ReloadAsync.
                header.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
                header.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Copying the field into a local lets the null check below carry into the grid lambda.
        // That lambda runs later, when MudGrid renders, and still uses the snapshot this render
        // saw.
        var statusByKey = _status;
        if (statusByKey is null)
        {
            builder.OpenComponent<MudAlert>(24);
            builder.AddComponentParameter(25, "Severity", Severity.Info);
            builder.AddComponentParameter(26, "Dense", true);
            builder.AddComponentParameter(27, "Class", "mb-3");
            builder.AddComponentParameter(28, "Icon", InfoIcon);
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(help =>
                help.AddContent(30, Loc["InstallWizardInfraStatusHelp"])));
            builder.CloseComponent();
            // Returning here skips both the verdict alert and the cards, so no status is shown
            // before any snapshot exists.
            return;
        }

        // IsReady comes from the last RecomputeVerdict. With a snapshot loaded, it is true when
        // every required service is Healthy or when the manifest requires nothing.
        if (IsReady)
        {
            builder.OpenComponent<MudAlert>(31);
            builder.AddComponentParameter(32, "Severity", Severity.Success);
            builder.AddComponentParameter(33, "Class", "mb-3");
            builder.AddComponentParameter(34, "Icon", CheckCircleIcon);
            builder.AddComponentParameter(35, "Variant", Variant.Outlined);
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<MudStack>(37);
                alert.AddComponentParameter(38, "Row", true);
                alert.AddComponentParameter(39, "AlignItems", (AlignItems?)AlignItems.Center);
                alert.AddComponentParameter(40, "Spacing", 2);
                alert.AddAttribute(41, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudText>(42);
                    row.AddAttribute(43, "ChildContent", (RenderFragment)(text =>
                    {
                        // Separates the two ways of being ready: all required services healthy, or
                        // a manifest that enables none of them.
                        if (HasAnyInfraRequired)
                        {
                            text.AddContent(44, Loc["InstallWizardInfraStatusHealthy"]);
                            // The separator is a fixed literal added as markup between the two
                            // localized fragments.
                            text.AddMarkupContent(45, "<span> · </span>");
                            text.AddContent(46, Loc["InstallWizardInfraStatusRequired"]);
                        }
                        else
                        {
                            text.AddContent(47, Loc["InstallWizardInfraNotRequiredForApp"]);
                        }
                    }));
                    row.CloseComponent();
                }));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            // Blocked path: a bold header, help text, and a small outlined button that links to
            // the infra catalog.
            builder.OpenComponent<MudAlert>(48);
            builder.AddComponentParameter(49, "Severity", Severity.Warning);
            builder.AddComponentParameter(50, "Class", "mb-3");
            builder.AddComponentParameter(51, "Icon", WarningIcon);
            builder.AddComponentParameter(52, "Variant", Variant.Outlined);
            builder.AddAttribute(53, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<MudStack>(54);
                alert.AddComponentParameter(55, "Spacing", 1);
                alert.AddAttribute(56, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(57);
                    stack.AddComponentParameter(58, "Typo", Typo.subtitle2);
                    stack.AddComponentParameter(59, "Style", "font-weight: 600;");
                    stack.AddAttribute(60, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(61, Loc["InstallWizardInfraBlockedHeader"])));
                    stack.CloseComponent();

                    stack.OpenComponent<MudText>(62);
                    stack.AddComponentParameter(63, "Typo", Typo.body2);
                    stack.AddAttribute(64, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(65, (MarkupString)Loc["InstallWizardInfraBlockedHelp"])));
                    stack.CloseComponent();

                    stack.OpenComponent<MudStack>(66);
                    stack.AddComponentParameter(67, "Row", true);
                    stack.AddComponentParameter(68, "Spacing", 2);
                    stack.AddComponentParameter(69, "Class", "mt-1");
                    stack.AddAttribute(70, "ChildContent", (RenderFragment)(actions =>
                    {
                        actions.OpenComponent<MudButton>(71);
                        actions.AddComponentParameter(72, "Variant", Variant.Outlined);
                        actions.AddComponentParameter(73, "Color", Color.Warning);
                        actions.AddComponentParameter(74, "Size", Size.Small);
                        actions.AddComponentParameter(75, "StartIcon", OpenInNewIcon);
                        // Plain navigation link; clicking it does not touch the component's state
                        // or the verdict.
                        actions.AddComponentParameter(76, "Href", "/admin/infra");
                        actions.AddAttribute(77, "ChildContent", (RenderFragment)(text =>
                            text.AddContent(78, Loc["InstallWizardInfraGoToCatalog"])));
                        actions.CloseComponent();
                    }));
                    stack.CloseComponent();
                }));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudGrid>(79);
        builder.AddComponentParameter(80, "Spacing", 2);
        builder.AddComponentParameter(81, "Class", "mb-3");
        builder.AddAttribute(82, "ChildContent", (RenderFragment)(grid =>
        {
            // Array order sets card order. Each Required value is read from the flags that
            // RecomputeVerdict last wrote.
            var services = new (string Key, string Display, string Icon, Color Color, bool Required)[]
            {
                ("postgres", "PostgreSQL", PostgresIcon, Color.Info, _infraPostgresRequired),
                ("redis", "Redis", RedisIcon, Color.Warning, _infraRedisRequired),
                ("minio", "MinIO", MinioIcon, Color.Secondary, _infraMinioRequired),
                ("nats", "NATS", NatsIcon, Color.Tertiary, _infraNatsRequired),
            };

            foreach (var service in services)
            {
                // A key missing from the snapshot is shown as Unknown. For example, a snapshot
                // holding only postgres renders the redis, minio and nats cards with the Unknown
                // label and the warning color.
                var status = statusByKey.GetValueOrDefault(service.Key, SharedInfraStatus.Unknown);

                // Widths are a full row on extra-small screens, two per row from sm and four per
                // row from md. Every item reuses the same sequence numbers, and the fixed array
                // order keeps the diff stable.
                grid.OpenComponent<MudItem>(83);
                grid.AddComponentParameter(84, "xs", 12);
                grid.AddComponentParameter(85, "sm", 6);
                grid.AddComponentParameter(86, "md", 3);
                grid.AddAttribute(87, "ChildContent", ServiceCard(
                    service.Display,
                    service.Icon,
                    service.Color,
                    service.Required,
                    StatusToColor(status),
                    StatusToLabel(status),
                    StatusToTooltip(status)));
                grid.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one card as a RenderFragment from values worked out by the caller: icon and name, a
    /// status chip whose Title holds the tooltip, and a required or not-required chip. Sequence
    /// numbers restart at 0 because the fragment renders into the MudItem's own child content.
    /// </summary>
    private RenderFragment ServiceCard(
        string display,
        string icon,
        Color color,
        bool required,
        Color statusColor,
        string statusLabel,
        string statusTooltip) => card =>
    {
        card.OpenComponent<MudPaper>(0);
        card.AddComponentParameter(1, "Outlined", true);
        card.AddComponentParameter(2, "Class", "pa-2");
        card.AddComponentParameter(3, "Style", "height: 100%;");
        card.AddAttribute(4, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(5);
            paper.AddComponentParameter(6, "Spacing", 1);
            paper.AddAttribute(7, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudStack>(8);
                stack.AddComponentParameter(9, "Row", true);
                stack.AddComponentParameter(10, "AlignItems", (AlignItems?)AlignItems.Center);
                stack.AddComponentParameter(11, "Spacing", 1);
                stack.AddAttribute(12, "ChildContent", (RenderFragment)(title =>
                {
                    title.OpenComponent<MudIcon>(13);
                    title.AddComponentParameter(14, "Icon", icon);
                    title.AddComponentParameter(15, "Color", color);
                    title.AddComponentParameter(16, "Size", Size.Small);
                    title.CloseComponent();

                    title.OpenComponent<MudText>(17);
                    title.AddComponentParameter(18, "Typo", Typo.subtitle2);
                    title.AddComponentParameter(19, "Style", "font-weight: 600;");
                    title.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, display)));
                    title.CloseComponent();
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudStack>(22);
                stack.AddComponentParameter(23, "Row", true);
                stack.AddComponentParameter(24, "Spacing", 1);
                stack.AddComponentParameter(25, "AlignItems", (AlignItems?)AlignItems.Center);
                stack.AddAttribute(26, "ChildContent", (RenderFragment)(chips =>
                {
                    chips.OpenComponent<MudChip<string>>(27);
                    chips.AddComponentParameter(28, "Size", (Size?)Size.Small);
                    chips.AddComponentParameter(29, "Color", (Color?)statusColor);
                    chips.AddComponentParameter(30, "Variant", (Variant?)Variant.Outlined);
                    chips.AddComponentParameter(31, "Title", statusTooltip);
                    chips.AddAttribute(32, "ChildContent", (RenderFragment)(text => text.AddContent(33, statusLabel)));
                    chips.CloseComponent();

                    // Only the chip text and color differ between the two branches. Each branch
                    // has its own sequence numbers, so switching a card between required and not
                    // required replaces the chip instead of patching it.
                    if (required)
                    {
                        chips.OpenComponent<MudChip<string>>(34);
                        chips.AddComponentParameter(35, "Size", (Size?)Size.Small);
                        chips.AddComponentParameter(36, "Color", (Color?)Color.Info);
                        chips.AddComponentParameter(37, "Variant", (Variant?)Variant.Text);
                        chips.AddAttribute(38, "ChildContent", (RenderFragment)(text =>
                            text.AddContent(39, Loc["InstallWizardInfraStatusRequired"])));
                        chips.CloseComponent();
                    }
                    else
                    {
                        chips.OpenComponent<MudChip<string>>(40);
                        chips.AddComponentParameter(41, "Size", (Size?)Size.Small);
                        chips.AddComponentParameter(42, "Color", (Color?)Color.Default);
                        chips.AddComponentParameter(43, "Variant", (Variant?)Variant.Text);
                        chips.AddAttribute(44, "ChildContent", (RenderFragment)(text =>
                            text.AddContent(45, Loc["InstallWizardInfraStatusNotRequired"])));
                        chips.CloseComponent();
                    }
                }));
                stack.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        card.CloseComponent();
    };

    // -------- Refresh manual --------

    /// <summary>
    /// Refresca el status del catálogo. Idempotente — múltiples clicks rápidos
    /// se descartan si una recarga ya está en curso.
    /// </summary>
    public async Task ReloadAsync()
    {
        // A call made while a reload is in flight returns at once. It neither waits for that
        // reload nor starts a new one.
        if (_loadingStatus) return;

        _loadingStatus = true;
        // Renders before the await so the spinner appears while the catalog call is pending.
        StateHasChanged();

        try
        {
            // The fetch runs through the error handler. A null result leaves the previous snapshot
            // in place, so a refresh that returns nothing keeps showing the last known statuses.
            var status = await ErrorHandler.RunAsync(
                () => SharedInfra.GetAllStatusAsync(),
                Loc["InstallWizardInfraStatusNotProvisioned"],
                "SharedInfraStatusBanner.Reload.GetAllStatus");

            if (status is not null)
            {
                _status = status;
            }
        }
        finally
        {
            // Runs even if the call throws, so the flag is always cleared, the refresh button
            // comes back, and the verdict is recomputed against whatever snapshot is now held.
            _loadingStatus = false;
            RecomputeVerdict();
            StateHasChanged();
        }
    }

    // -------- Verdict computation --------

    /// <summary>
    /// Calcula <see cref="IsReady"/> en base al manifest y el status. Notifica
    /// al parent vía <see cref="ReadyChanged"/> SOLO si el valor cambió
    /// (no spam en cada refresh).
    /// </summary>
    private void RecomputeVerdict()
    {
        // Package, Schema and Infra may each be null. Any null link leaves all four flags false,
        // which counts as a manifest with nothing required.
        var infra = Package?.Schema?.Infra;
        _infraPostgresRequired = infra?.Postgres.Enabled ?? false;
        _infraRedisRequired = infra?.Redis.Enabled ?? false;
        _infraMinioRequired = infra?.Minio.Enabled ?? false;
        _infraNatsRequired = infra?.Nats.Enabled ?? false;

        // This value picks the wording of the success alert and drives the early ready-true exit
        // below.
        HasAnyInfraRequired = _infraPostgresRequired
            || _infraRedisRequired
            || _infraMinioRequired
            || _infraNatsRequired;

        // Caso "no infra": manifest sin requirements → wizard siempre OK.
        if (!HasAnyInfraRequired)
        {
            SetReady(true);
            return;
        }

        // Status no cargado todavía: deshabilitar Instalar hasta que el snapshot
        // llegue. Mientras tanto el banner sólo muestra el aviso de ayuda.
        if (_status is null)
        {
            SetReady(false);
            return;
        }

        // Cada servicio requerido debe estar Healthy. Unknown / Unhealthy / NotProvisioned
        // bloquea el wizard — el operador aterriza en /admin/infra para arreglarlo.
        if (_infraPostgresRequired && _status.GetValueOrDefault("postgres") != SharedInfraStatus.Healthy)
        {
            SetReady(false);
            return;
        }

        // Example: postgres and redis are enabled, and the snapshot has postgres Healthy and redis
        // Unhealthy. The postgres check passes, this check sets false and returns, and minio and
        // nats are never examined.
        if (_infraRedisRequired && _status.GetValueOrDefault("redis") != SharedInfraStatus.Healthy)
        {
            SetReady(false);
            return;
        }

        if (_infraMinioRequired && _status.GetValueOrDefault("minio") != SharedInfraStatus.Healthy)
        {
            SetReady(false);
            return;
        }

        if (_infraNatsRequired && _status.GetValueOrDefault("nats") != SharedInfraStatus.Healthy)
        {
            SetReady(false);
            return;
        }

        // Reached only when every enabled service reads Healthy in the snapshot.
        SetReady(true);
    }

    /// <summary>
    /// Setter interno que dispara <see cref="ReadyChanged"/> sólo cuando
    /// el valor cambia. Estructurado así para que el parent no reciba un
    /// callback en cada render.
    /// </summary>
    private void SetReady(bool ready)
    {
        // IsReady starts false, so a first verdict of false fires no callback. The parent hears
        // only about a change to true and any later flips.
        if (IsReady == ready) return;
        IsReady = ready;

        // Fire-and-forget del EventCallback — no queremos bloquear RecomputeVerdict.
        _ = InvokeAsync(async () =>
        {
            try
            {
                // InvokeAsync queues the callback on the renderer's dispatcher, and the discarded
                // task lets RecomputeVerdict continue at once. IsReady is already updated before
                // the parent's handler runs.
                await ReadyChanged.InvokeAsync(ready);
            }
            catch (Exception ex)
            {
                // Exceptions from the parent's handler are logged as warnings and not rethrown, so
                // nothing propagates out of the discarded task.
                Logger.LogWarning(ex, "ReadyChanged callback threw");
            }
        });
    }

    protected override void OnParametersSet()
    {
        // Cambio de paquete -> recomputar verdict (los flags de infra cambian
        // con el manifest). NO refrescamos el catálogo aquí; el snapshot se
        // refresca con el botón refresh del banner.
        base.OnParametersSet();
        // Runs on every parameter set, including ones where Package is unchanged. SetReady's
        // equality check keeps those runs from notifying the parent.
        RecomputeVerdict();
    }

    /// <summary>
    /// NotProvisioned and any unlisted status fall through to the default color.
    /// </summary>
    private Color StatusToColor(SharedInfraStatus s) => s switch
    {
        SharedInfraStatus.Healthy => Color.Success,
        SharedInfraStatus.Unhealthy => Color.Error,
        SharedInfraStatus.Unknown => Color.Warning,
        _ => Color.Default,
    };

    /// <summary>
    /// Any enum member not listed here is shown by its enum name rather than a localized string.
    /// </summary>
    private string StatusToLabel(SharedInfraStatus s) => s switch
    {
        SharedInfraStatus.Healthy => Loc["InstallWizardInfraStatusHealthy"],
        SharedInfraStatus.Unhealthy => Loc["InstallWizardInfraStatusUnhealthy"],
        SharedInfraStatus.Unknown => Loc["InstallWizardInfraStatusUnknown"],
        SharedInfraStatus.NotProvisioned => Loc["InstallWizardInfraStatusNotProvisioned"],
        _ => s.ToString(),
    };

    /// <summary>
    /// Healthy shows just its label. Every other status appends the catalog hint; for example,
    /// Unhealthy gives the Unhealthy label, a dash, then the go-to-catalog text.
    /// </summary>
    private string StatusToTooltip(SharedInfraStatus s) => s switch
    {
        SharedInfraStatus.Healthy => Loc["InstallWizardInfraStatusHealthy"],
        _ => $"{StatusToLabel(s)} — {Loc["InstallWizardInfraGoToCatalog"]}",
    };
}
