/*
 * Renders an admin form for the reverse proxy's object-store endpoint and saves it as a single
 * system-config row. The render tree reads four pieces of component state: the editable field
 * value, a saving flag that disables both buttons, an effective-value snapshot and a restart flag.
 * LoadCurrent fills the field and the snapshot from the stored row when the page initialises and
 * again after every save, so the snapshot and the flag change only at those two points. Saving
 * trims the input, writes it (a blank value clears the row), reloads, records an audit entry whose
 * failure is only logged, and reports the outcome in a snackbar. The reset button only clears the
 * field.
 */
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.Infra;

/// <summary>
/// Backs <c>/admin/infra/storage</c> — lets operators change the object
/// store endpoint used by the reverse proxy.
///
/// Stores the <c>ReverseProxy:Storage:Endpoint</c> SystemConfig row.
/// A restart is required before a change takes effect.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/infra/storage")]
public class Storage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ILogger<Storage> Logger { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private IAuditLogService AuditLog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private SystemConfigService SystemConfig { get; set; } = default!;

    /// <summary>
    /// Serves as the field's placeholder and as the effective value whenever the stored row is
    /// missing, empty or whitespace-only.
    /// </summary>
    private const string _defaultEndpoint = "http://melnevex-minio:9000";
    /// <summary>
    /// The same key is used to read the row, to write it and as the audit entry's entity id, so
    /// renaming it changes all three together.
    /// </summary>
    private const string ConfigKey = "ReverseProxy:Storage:Endpoint";

    // Form state and the "currently effective" snapshot used by the
    // restart-required warning. No scheme normalisation is performed on
    // the endpoint.
    private bool _needsRestart;
    /// <summary>
    /// While true, both the Save and Reset buttons are disabled and the Save label switches to the
    /// saving text; OnSaveClick clears it in a finally block.
    /// </summary>
    private bool _saving;
    private string _endpoint = "";
    /// <summary>
    /// The snapshot starts at the default so the page has a value to render before LoadCurrent
    /// runs; the first LoadCurrent since the program started sets it and _bootValue to the same
    /// value, later ones (after a save, or on another visit) move only the snapshot.
    /// </summary>
    private string _currentEffective = _defaultEndpoint;
    private static string? _bootValue;

    /// <summary>
    /// Sequence numbers are hard-coded and unique within the method so the renderer can match
    /// frames between renders; a new element needs its own unused number, and existing numbers
    /// should not be reused or shifted.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab title to the localized page name followed by " - MelneVex".
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Loc["StorageSettings"]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenComponent<MudContainer>(5);
        builder.AddComponentParameter(6, "MaxWidth", MaxWidth.Large);
        builder.AddComponentParameter(7, "Class", "pa-4");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(container =>
        {
            // Header: back button, icon, title and subtitle.
            container.OpenComponent<MudStack>(9);
            container.AddComponentParameter(10, "Row", true);
            container.AddComponentParameter(11, "AlignItems", AlignItems.Center);
            container.AddComponentParameter(12, "Spacing", 2);
            container.AddComponentParameter(13, "Class", "mb-4");
            container.AddAttribute(14, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudIconButton>(15);
                header.AddComponentParameter(16, "Icon", Icons.Material.Filled.ArrowBack);
                // The back arrow is a plain link to the infrastructure index, so it navigates
                // without calling any handler on this page.
                header.AddComponentParameter(17, "Href", "/admin/infra");
                header.AddComponentParameter(18, "Title", Loc["Back"]);
                header.CloseComponent();
                header.AddMarkupContent(19, "\n        ");

                header.OpenComponent<MudIcon>(20);
                header.AddComponentParameter(21, "Icon", Icons.Material.Filled.Storage);
                header.AddComponentParameter(22, "Color", Color.Primary);
                header.AddComponentParameter(23, "Size", Size.Large);
                header.CloseComponent();
                header.AddMarkupContent(24, "\n        ");

                header.OpenElement(25, "div");
                header.OpenComponent<MudText>(26);
                header.AddComponentParameter(27, "Typo", Typo.h5);
                header.AddComponentParameter(28, "Style", "font-weight:600;");
                header.AddAttribute(29, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(30, Loc["StorageSettings"]);
                }));
                header.CloseComponent();
                header.AddMarkupContent(31, "\n            ");
                header.OpenComponent<MudText>(32);
                header.AddComponentParameter(33, "Typo", Typo.body2);
                header.AddComponentParameter(34, "Color", Color.Secondary);
                header.AddAttribute(35, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(36, Loc["StorageSettingsSubtitle"]);
                }));
                header.CloseComponent();
                header.CloseElement();
            }));
            container.CloseComponent();
            container.AddMarkupContent(37, "\n\n    ");

            // Explanation of why the setting exists.
            container.OpenComponent<MudPaper>(38);
            container.AddComponentParameter(39, "Elevation", 2);
            container.AddComponentParameter(40, "Class", "pa-4 mb-4");
            container.AddAttribute(41, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(42);
                paper.AddComponentParameter(43, "Row", true);
                paper.AddComponentParameter(44, "AlignItems", AlignItems.Start);
                paper.AddComponentParameter(45, "Spacing", 2);
                paper.AddAttribute(46, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudIcon>(47);
                    row.AddComponentParameter(48, "Icon", Icons.Material.Filled.Info);
                    row.AddComponentParameter(49, "Color", Color.Info);
                    row.CloseComponent();
                    row.AddMarkupContent(50, "\n            ");

                    row.OpenElement(51, "div");
                    row.OpenComponent<MudText>(52);
                    row.AddComponentParameter(53, "Typo", Typo.subtitle2);
                    row.AddAttribute(54, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(55, Loc["StorageSettingsWhyNeeded"]);
                    }));
                    row.CloseComponent();
                    row.AddMarkupContent(56, "\n                ");
                    row.OpenComponent<MudText>(57);
                    row.AddComponentParameter(58, "Typo", Typo.body2);
                    row.AddComponentParameter(59, "Class", "mt-2");
                    row.AddAttribute(60, "ChildContent", (RenderFragment)(text =>
                    {
                        // The cast to MarkupString makes the localized detail text render as HTML
                        // instead of encoded text, so any tags in that resource string take
                        // effect.
                        text.AddContent(61, (MarkupString)Loc["StorageSettingsWhyNeededDetail"]);
                    }));
                    row.CloseComponent();
                    row.CloseElement();
                }));
                paper.CloseComponent();
            }));
            container.CloseComponent();
            container.AddMarkupContent(62, "\n\n    ");

            // Edit form.
            container.OpenComponent<MudPaper>(63);
            container.AddComponentParameter(64, "Elevation", 2);
            container.AddComponentParameter(65, "Class", "pa-4 mb-4");
            container.AddAttribute(66, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(67);
                paper.AddComponentParameter(68, "Spacing", 3);
                paper.AddAttribute(69, "ChildContent", (RenderFragment)(form =>
                {
                    form.OpenComponent<MudTextField<string>>(70);
                    form.AddComponentParameter(71, "Label", Loc["StorageSettingsEndpointLabel"]);
                    form.AddComponentParameter(72, "Variant", Variant.Outlined);
                    form.AddComponentParameter(73, "Margin", Margin.Dense);
                    // When the field is empty the placeholder shows the default endpoint, which is
                    // the same value LoadCurrent falls back to for a blank stored row.
                    form.AddComponentParameter(74, "Placeholder", _defaultEndpoint);
                    form.AddComponentParameter(75, "HelperText", Loc["StorageSettingsEndpointHelp"]);
                    form.AddComponentParameter(76, "Adornment", Adornment.Start);
                    form.AddComponentParameter(77, "AdornmentIcon", Icons.Material.Filled.Link);
                    form.AddComponentParameter(78, "Value", _endpoint);
                    // Typing updates only _endpoint; the restart flag and the effective-value
                    // panel are not recomputed until LoadCurrent runs after a save.
                    form.AddComponentParameter(79, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, (string value) => _endpoint = value));
                    form.CloseComponent();
                    form.AddMarkupContent(80, "\n\n            ");

                    form.OpenComponent<MudStack>(81);
                    form.AddComponentParameter(82, "Row", true);
                    form.AddComponentParameter(83, "AlignItems", AlignItems.Center);
                    form.AddComponentParameter(84, "Spacing", 2);
                    form.AddAttribute(85, "ChildContent", (RenderFragment)(buttons =>
                    {
                        buttons.OpenComponent<MudButton>(86);
                        buttons.AddComponentParameter(87, "Variant", Variant.Filled);
                        buttons.AddComponentParameter(88, "Color", Color.Primary);
                        buttons.AddComponentParameter(89, "StartIcon", Icons.Material.Filled.Save);
                        buttons.AddComponentParameter(90, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(OnSaveClick)));
                        buttons.AddComponentParameter(91, "Disabled", _saving);
                        buttons.AddAttribute(92, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(93, _saving ? Loc["Saving"] : Loc["Save"]);
                        }));
                        buttons.CloseComponent();
                        buttons.AddMarkupContent(94, "\n                ");

                        buttons.OpenComponent<MudButton>(95);
                        buttons.AddComponentParameter(96, "Variant", Variant.Outlined);
                        buttons.AddComponentParameter(97, "Color", Color.Default);
                        buttons.AddComponentParameter(98, "StartIcon", Icons.Material.Filled.RestartAlt);
                        buttons.AddComponentParameter(99, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, new Action(OnResetToDefaultClick)));
                        // Reset is disabled during a save as well, so the field cannot be cleared
                        // while OnSaveClick is between writing the row and reloading it.
                        buttons.AddComponentParameter(100, "Disabled", _saving);
                        buttons.AddAttribute(101, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(102, Loc["StorageSettingsResetToDefault"]);
                        }));
                        buttons.CloseComponent();
                    }));
                    form.CloseComponent();

                    // Chooses between the warning and the dense success alert purely from
                    // _needsRestart as last computed by LoadCurrent, not from the live field
                    // value.
                    if (_needsRestart)
                    {
                        form.OpenComponent<MudAlert>(103);
                        form.AddComponentParameter(104, "Severity", Severity.Warning);
                        form.AddComponentParameter(105, "Icon", Icons.Material.Filled.RestartAlt);
                        form.AddComponentParameter(106, "Class", "mt-2");
                        form.AddAttribute(107, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(108, Loc["StorageSettingsRestartRequired"]);
                        }));
                        form.CloseComponent();
                    }
                    else
                    {
                        form.OpenComponent<MudAlert>(109);
                        form.AddComponentParameter(110, "Severity", Severity.Success);
                        form.AddComponentParameter(111, "Icon", Icons.Material.Filled.CheckCircle);
                        form.AddComponentParameter(112, "Class", "mt-2");
                        form.AddComponentParameter(113, "Dense", true);
                        form.AddAttribute(114, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(115, Loc["StorageSettingsRestartNotRequired"]);
                        }));
                        form.CloseComponent();
                    }
                }));
                paper.CloseComponent();
            }));
            container.CloseComponent();
            container.AddMarkupContent(116, "\n\n    ");

            // Currently effective value.
            container.OpenComponent<MudPaper>(117);
            container.AddComponentParameter(118, "Elevation", 2);
            container.AddComponentParameter(119, "Class", "pa-4");
            container.AddAttribute(120, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(121);
                paper.AddComponentParameter(122, "Spacing", 1);
                paper.AddAttribute(123, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudStack>(124);
                    stack.AddComponentParameter(125, "Row", true);
                    stack.AddComponentParameter(126, "AlignItems", AlignItems.Center);
                    stack.AddComponentParameter(127, "Spacing", 2);
                    stack.AddAttribute(128, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenComponent<MudIcon>(129);
                        row.AddComponentParameter(130, "Icon", Icons.Material.Filled.Info);
                        row.AddComponentParameter(131, "Color", Color.Secondary);
                        row.AddComponentParameter(132, "Size", Size.Small);
                        row.CloseComponent();
                        row.AddMarkupContent(133, "\n                ");
                        row.OpenComponent<MudText>(134);
                        row.AddComponentParameter(135, "Typo", Typo.subtitle2);
                        row.AddAttribute(136, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(137, Loc["StorageSettingsCurrentValue"]);
                        }));
                        row.CloseComponent();
                    }));
                    stack.CloseComponent();
                    stack.AddMarkupContent(138, "\n            ");

                    stack.OpenComponent<MudText>(139);
                    stack.AddComponentParameter(140, "Typo", Typo.body2);
                    stack.AddComponentParameter(141, "Style", "font-family: monospace; word-break: break-all;");
                    stack.AddAttribute(142, "ChildContent", (RenderFragment)(text =>
                    {
                        // Shows the snapshot taken by LoadCurrent, so edits in the text field do
                        // not appear here until they are saved.
                        text.AddContent(143, _currentEffective);
                    }));
                    stack.CloseComponent();
                    stack.AddMarkupContent(144, "\n            ");

                    stack.OpenComponent<MudText>(145);
                    stack.AddComponentParameter(146, "Typo", Typo.caption);
                    stack.AddComponentParameter(147, "Color", Color.Secondary);
                    stack.AddAttribute(148, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(149, Loc["StorageSettingsEffectiveNextRestart"]);
                    }));
                    stack.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            container.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The stored value is loaded synchronously once at initialisation; there is no async load, so
    /// the first render already shows it.
    /// </summary>
    protected override void OnInitialized()
    {
        LoadCurrent();
    }

    private void LoadCurrent()
    {
        // A missing row becomes an empty string, so the text field shows blank with the default as
        // placeholder rather than holding a null.
        _endpoint = SystemConfig.GetAsync(ConfigKey) ?? "";
        var stored = SystemConfig.GetAsync(ConfigKey);
        _currentEffective = !string.IsNullOrWhiteSpace(stored) ? stored : _defaultEndpoint;
        // Only the first load since the program started takes the boot value; later loads leave
        // it, because a saved value applies only after a restart.
        _bootValue ??= _currentEffective;
        // The comparison is ordinal, so differences in case or in surrounding whitespace count as
        // differences. The flag is true once a save has changed the effective value from the one
        // in effect since the program started.
        _needsRestart = !string.Equals(
            _bootValue,
            _currentEffective,
            StringComparison.Ordinal);
    }

    private async Task OnSaveClick()
    {
        _saving = true;
        try
        {
            var trimmed = (_endpoint ?? string.Empty).Trim();
            // An empty trimmed value writes an empty string to the row. LoadCurrent then treats
            // that row as blank and shows the default as the effective value.
            if (string.IsNullOrEmpty(trimmed))
            {
                // Empty input clears the override row.
                SystemConfig.SetAsync(ConfigKey, "");
            }
            else
            {
                SystemConfig.SetAsync(ConfigKey, trimmed);
            }

            // Reloading after the write makes the field, the snapshot and the restart flag reflect
            // what the row now holds, not what was typed.
            LoadCurrent();

            // The audit write has its own try so that a failure there is logged as a warning and
            // still lets the success snackbar and the info log run, instead of reaching the outer
            // catch and reporting the save as failed.
            try
            {
                await AuditLog.LogAsync(
                    action: "infra.storageEndpoint",
                    resourceType: "system-config",
                    resourceId: ConfigKey,
                    details: string.IsNullOrEmpty(trimmed) ? "reset to default" : trimmed);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to write storage-endpoint audit entry");
            }

            Snackbar.Add(Loc["StorageSettingsSaved"], Severity.Success);
            // The log uses structured placeholders, so the key and the trimmed value become
            // separate log properties rather than being joined into the message text.
            Logger.LogInformation(
                "Storage endpoint updated via admin UI: key={Key} value={Value} (restart required to take effect)",
                ConfigKey,
                trimmed);
        }
        catch (Exception ex)
        {
            // Reached when the row write or the reload throws; the user gets the localized failure
            // snackbar, and the field keeps whatever was typed because LoadCurrent did not finish.
            Logger.LogError(ex, "StorageSettings.OnSave failed for key={Key}", ConfigKey);
            Snackbar.Add(Loc["StorageSettingsSaveFailed"], Severity.Error);
        }
        finally
        {
            // Runs on both success and failure, so the buttons are always re-enabled once the
            // handler ends.
            _saving = false;
        }
    }

    private void OnResetToDefaultClick()
    {
        // Local reset only — Save is what persists the change. Keeps the
        // mental model in line with the rest of the form (changes are
        // visible before they're committed).
        _endpoint = "";
        // The info snackbar only hints at the next step; the restart flag and the effective-value
        // panel stay as they were until Save reloads them.
        Snackbar.Add(Loc["StorageSettingsResetToDefaultHint"], Severity.Info);
    }
}
