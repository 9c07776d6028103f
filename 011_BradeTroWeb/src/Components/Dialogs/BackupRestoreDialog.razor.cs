/*
 * Builds a three-step restore wizard inside a MudDialog by writing the Blazor render tree by hand.
 * The steps are scope, then snapshot, then confirmation. On initialization it fetches the backup
 * snapshots and then the deployed apps from the agent client, and preselects a snapshot and the
 * alphabetically first app. The private fields hold all wizard state: each render reads them, and
 * the event callbacks write them, after which Blazor re-renders. _activeStep decides which action
 * buttons appear, and CanProceedToNextStep decides whether Next is enabled. ExecuteRestore builds
 * a request from the mode, the snapshot and the value for that mode, sends it to the agent, and
 * closes the dialog only when the agent reports success.
 */
using BradeTro.Web.Services.Agent;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

/// <summary>
/// A plain C# class deriving from ComponentBase, so all markup comes from the BuildRenderTree
/// override below, and every handler runs on the component's render dispatcher.
/// </summary>
public class BackupRestoreDialog : ComponentBase
{
    /// <summary>
    /// Each icon constant is SVG inner markup passed to a MudBlazor Icon parameter. CheckIcon alone
    /// goes to the stepper's CompletedIcon, and HistoryIcon is shared by the first two steps.
    /// </summary>
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";
    private const string HistoryIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M13 3c-4.97 0-9 4.03-9 9H1l3.89 3.89.07.14L9 12H6c0-3.87 3.13-7 7-7s7 3.13 7 7-3.13 7-7 7c-1.93 0-3.68-.79-4.94-2.06l-1.42 1.42C8.27 19.99 10.51 21 13 21c4.97 0 9-4.03 9-9s-4.03-9-9-9zm-1 5v5l4.28 2.54.72-1.21-3.5-2.08V8H12z\"/>";
    private const string StorageIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>";
    private const string AppsIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M4 8h4V4H4v4zm6 12h4v-4h-4v4zm-6 0h4v-4H4v4zm0-6h4v-4H4v4zm6 0h4v-4h-4v4zm6-10v4h4V4h-4zm-6 4h4V4h-4v4zm6 6h4v-4h-4v4zm0 6h4v-4h-4v4z\"/>";
    private const string FolderIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z\"/>";
    private const string InfoIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>";
    private const string ShieldIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm-2 16l-4-4 1.41-1.41L10 14.17l6.59-6.59L18 9l-8 8z\"/>";
    private const string WarningIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>";
    private const string ChevronRightIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z\"/>";

    /// <summary>
    /// Cascaded by the hosting MudDialog. The null! initializer assumes it is set before any button
    /// handler calls Close or Cancel.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject]
    private ILocalizationService Loc { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private IAgentClient Agent { get; set; } = null!;

    /// <summary>
    /// Optional preselected snapshot. When it is empty, OnInitializedAsync falls back to the first
    /// snapshot the agent returns.
    /// </summary>
    [Parameter]
    public string SnapshotId { get; set; } = "";

    /// <summary>
    /// Wizard position: 0 is scope, 1 is snapshot, 2 is confirmation. NextStep and BackStep are the
    /// only writers, and they keep it within 0 to 2.
    /// </summary>
    private int _activeStep;
    /// <summary>
    /// True only while the restore request is in flight. It disables Back and Restore and puts a
    /// spinner inside the Restore button.
    /// </summary>
    private bool _restoring;
    private bool _loadingApps;
    private bool _loadingSnapshots;
    /// <summary>
    /// Holds one of the radio values "full", "app" or "files". Any other value makes
    /// CanProceedToNextStep return false and selects the default warning and an empty step list.
    /// </summary>
    private string _restoreMode = "full";
    /// <summary>
    /// Keeps its value across mode switches, but ExecuteRestore sends it only in "app" mode.
    /// </summary>
    private string _selectedAppSlug = "";
    private string _selectedSnapshotId = "";
    /// <summary>
    /// Prefilled so the "files" path passes the non-empty check without typing. It is sent only in
    /// "files" mode.
    /// </summary>
    private string _targetPath = "/data/restored";
    /// <summary>
    /// Must equal the literal "restore" exactly, compared case-sensitively, before the Restore
    /// button enables or ExecuteRestore proceeds.
    /// </summary>
    private string _confirmText = "";
    private List<string> _installedApps = [];
    private List<BackupSnapshotDto> _snapshots = [];
    
    private List<MudStep> _steps => new();

    /// <summary>
    /// Rebuilds the whole tree on each render from the current fields. All three MudStep children
    /// are emitted every time, and _activeStep is handed to the stepper. The sequence numbers are
    /// hard-coded so Blazor's diff can match frames between renders, and the conditional blocks use
    /// their own number ranges.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        // MudDialog takes two render fragments: DialogContent holds the stepper, and
        // DialogActions, added further down, holds the buttons.
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStepper>(2);
            // No ActiveStepChanged callback is wired, so the stepper's position follows only the
            // dialog's own Back and Next buttons.
            content.AddComponentParameter(3, "ActiveIndex", _activeStep);
            content.AddComponentParameter(4, "Steps", _steps);
            content.AddComponentParameter(5, "CompletedIcon", CheckIcon);
            // Linear mode means the stepper does not offer direct jumps between steps.
            content.AddComponentParameter(6, "NonLinear", false);
            content.AddAttribute(7, "ChildContent", (RenderFragment)(stepper =>
            {
                // Step 1: restore scope
                stepper.OpenComponent<MudStep>(8);
                stepper.AddComponentParameter(9, "Title", Loc["BackupRestoreStepWhat"]);
                stepper.AddComponentParameter(10, "Icon", HistoryIcon);
                stepper.AddAttribute(11, "ChildContent", (RenderFragment)(step =>
                {
                    step.OpenComponent<MudStack>(12);
                    step.AddComponentParameter(13, "Spacing", 3);
                    step.AddComponentParameter(14, "Class", "mt-2");
                    step.AddAttribute(15, "ChildContent", (RenderFragment)(stack =>
                    {
                        stack.OpenComponent<MudText>(16);
                        stack.AddComponentParameter(17, "Typo", Typo.h6);
                        stack.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, Loc["BackupRestoreChooseWhat"])));
                        stack.CloseComponent();

                        stack.OpenComponent<MudRadioGroup<string>>(21);
                        stack.AddComponentParameter(22, "Value", _restoreMode);
                        // The callback is created against this component, so after OnModeChanged
                        // stores the new mode Blazor re-renders and the mode-specific controls
                        // below switch.
                        stack.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, OnModeChanged));
                        stack.AddAttribute(24, "ChildContent", (RenderFragment)(group =>
                        {
                            group.OpenComponent<MudStack>(25);
                            group.AddComponentParameter(26, "Spacing", 2);
                            group.AddAttribute(27, "ChildContent", (RenderFragment)(options =>
                            {
                                // Each option's value string is what lands in _restoreMode and
                                // later becomes the request's Mode.
                                RenderRestoreOption(options, "full", StorageIcon, "BackupRestoreFullPlatform", "BackupRestoreFullPlatformDesc");
                                RenderRestoreOption(options, "app", AppsIcon, "BackupRestoreSingleApp", "BackupRestoreSingleAppDesc");
                                RenderRestoreOption(options, "files", FolderIcon, "BackupRestoreIndividualFiles", "BackupRestoreIndividualFilesDesc");
                            }));
                            group.CloseComponent();
                        }));
                        stack.CloseComponent();

                        // The app picker exists only in "app" mode. If the app list failed to
                        // load, it has no items and _selectedAppSlug stays empty, so Next stays
                        // disabled.
                        if (_restoreMode == "app")
                        {
                            stack.OpenComponent<MudSelect<string>>(111);
                            stack.AddComponentParameter(112, "Label", Loc["BackupRestoreSelectApp"]);
                            stack.AddComponentParameter(113, "Value", _selectedAppSlug);
                            // Writes the choice straight into the field. Because the callback
                            // targets this component, the Next button's disabled state is
                            // recomputed on the following render.
                            stack.AddComponentParameter(114, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _selectedAppSlug = v));
                            stack.AddComponentParameter(115, "Variant", Variant.Outlined);
                            stack.AddComponentParameter(116, "Required", true);
                            stack.AddAttribute(117, "ChildContent", (RenderFragment)(select =>
                            {
                                foreach (var app in _installedApps)
                                {
                                    select.OpenComponent<MudSelectItem<string>>(118);
                                    select.AddComponentParameter(119, "Value", app);
                                    select.AddAttribute(120, "ChildContent", (RenderFragment)(item => item.AddContent(121, app)));
                                    select.CloseComponent();
                                }
                            }));
                            stack.CloseComponent();

                            // Shown only while LoadInstalledApps is awaiting the agent.
                            if (_loadingApps)
                            {
                                stack.OpenComponent<MudProgressCircular>(122);
                                stack.AddComponentParameter(123, "Size", Size.Small);
                                stack.AddComponentParameter(124, "Indeterminate", true);
                                stack.CloseComponent();
                            }
                        }

                        // In "files" mode an info notice and a free-text target path are shown.
                        // Clearing the path disables Next, because CanProceedToNextStep requires
                        // it to be non-empty.
                        if (_restoreMode == "files")
                        {
                            stack.OpenComponent<MudAlert>(125);
                            stack.AddComponentParameter(126, "Severity", Severity.Info);
                            stack.AddComponentParameter(127, "Icon", InfoIcon);
                            stack.AddAttribute(128, "ChildContent", (RenderFragment)(alert => alert.AddContent(129, Loc["BackupRestoreFileBrowserNotice"])));
                            stack.CloseComponent();

                            stack.OpenComponent<MudTextField<string>>(131);
                            stack.AddComponentParameter(132, "Label", Loc["BackupRestoreTargetPath"]);
                            stack.AddComponentParameter(133, "Value", _targetPath);
                            stack.AddComponentParameter(134, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _targetPath = v));
                            // Immediate makes each keystroke update _targetPath, so Next enables
                            // or disables while typing rather than on blur.
                            stack.AddComponentParameter(135, "Immediate", true);
                            stack.AddComponentParameter(136, "HelperText", Loc["BackupRestoreTargetPathHelp"]);
                            stack.CloseComponent();
                        }
                    }));
                    step.CloseComponent();
                }));
                stepper.CloseComponent();

                // Step 2: snapshot selection
                stepper.OpenComponent<MudStep>(138);
                stepper.AddComponentParameter(139, "Title", Loc["BackupRestoreStepSnapshot"]);
                stepper.AddComponentParameter(140, "Icon", HistoryIcon);
                stepper.AddAttribute(141, "ChildContent", (RenderFragment)(step =>
                {
                    step.OpenComponent<MudStack>(142);
                    step.AddComponentParameter(143, "Spacing", 3);
                    step.AddComponentParameter(144, "Class", "mt-2");
                    step.AddAttribute(145, "ChildContent", (RenderFragment)(stack =>
                    {
                        stack.OpenComponent<MudText>(146);
                        stack.AddComponentParameter(147, "Typo", Typo.h6);
                        stack.AddAttribute(148, "ChildContent", (RenderFragment)(text => text.AddContent(149, Loc["BackupRestoreSelectSnapshot"])));
                        stack.CloseComponent();

                        // Three outcomes: a spinner while loading, the list when snapshots exist,
                        // or a warning otherwise. The warning also covers a failed fetch, because
                        // _snapshots then stays the initial empty list.
                        if (_loadingSnapshots)
                        {
                            stack.OpenComponent<MudProgressCircular>(150);
                            stack.AddComponentParameter(151, "Indeterminate", true);
                            stack.CloseComponent();
                        }
                        else if (_snapshots.Any())
                        {
                            stack.OpenComponent<MudList<string>>(152);
                            stack.AddComponentParameter(153, "Clickable", "true");
                            // Highlights the id chosen in OnInitializedAsync. Clicking an item
                            // routes through OnSnapshotSelected, which enables Next on step 1.
                            stack.AddComponentParameter(154, "SelectedValue", _selectedSnapshotId);
                            stack.AddComponentParameter(155, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnSnapshotSelected));
                            stack.AddAttribute(156, "ChildContent", (RenderFragment)(list =>
                            {
                                foreach (var snapshot in _snapshots)
                                {
                                    list.OpenComponent<MudListItem<string>>(157);
                                    list.AddComponentParameter(158, "Value", snapshot.Id);
                                    list.AddAttribute(159, "ChildContent", (RenderFragment)(item =>
                                    {
                                        item.OpenComponent<MudStack>(160);
                                        item.AddComponentParameter(161, "Row", true);
                                        item.AddComponentParameter(162, "Justify", Justify.SpaceBetween);
                                        item.AddComponentParameter(163, "AlignItems", AlignItems.Center);
                                        item.AddAttribute(164, "ChildContent", (RenderFragment)(row =>
                                        {
                                            row.OpenComponent<MudStack>(165);
                                            row.AddComponentParameter(166, "Spacing", 0);
                                            row.AddAttribute(167, "ChildContent", (RenderFragment)(info =>
                                            {
                                                info.OpenComponent<MudText>(168);
                                                info.AddComponentParameter(169, "Typo", Typo.body1);
                                                info.AddComponentParameter(170, "Style", "font-weight:500");
                                                info.AddAttribute(171, "ChildContent", (RenderFragment)(text =>
                                                {
                                                    // DateTime.Parse uses the current culture. A value
                                                    // that cannot be parsed is caught and shown exactly
                                                    // as received. ToLocalTime treats a value of
                                                    // unspecified kind as UTC, and "f" renders the
                                                    // culture's long date with short time.
                                                    string timeText;
                                                    try
                                                    {
                                                        timeText = DateTime.Parse(snapshot.Time).ToLocalTime().ToString("f");
                                                    }
                                                    catch
                                                    {
                                                        timeText = snapshot.Time;
                                                    }
                                                    text.AddContent(172, timeText);
                                                }));
                                                info.CloseComponent();

                                                info.OpenComponent<MudText>(174);
                                                info.AddComponentParameter(175, "Typo", Typo.caption);
                                                info.AddComponentParameter(176, "Color", Color.Default);
                                                info.AddAttribute(177, "ChildContent", (RenderFragment)(text =>
                                                {
                                                    text.AddContent(178, Loc["BackupRestoreId"]);
                                                    text.AddContent(179, " ");
                                                    // Shortens long ids for display only; the full id
                                                    // stays as the item value. For example, a
                                                    // 20-character id shows its first 12 characters plus
                                                    // "...", while a 12-character id shows unchanged.
                                                    text.AddContent(180, snapshot.Id.Length > 12 ? snapshot.Id.Substring(0, 12) + "..." : snapshot.Id);
                                                }));
                                                info.CloseComponent();
                                            }));
                                            row.CloseComponent();

                                            row.OpenComponent<MudStack>(182);
                                            row.AddComponentParameter(183, "Row", true);
                                            row.AddComponentParameter(184, "Spacing", 1);
                                            row.AddAttribute(185, "ChildContent", (RenderFragment)(tags =>
                                            {
                                                // A null Tags list is treated as empty, so the
                                                // snapshot simply renders without chips.
                                                foreach (var tag in snapshot.Tags ?? new List<string>())
                                                {
                                                    tags.OpenComponent<MudChip<string>>(186);
                                                    tags.AddComponentParameter(187, "Size", Size.Small);
                                                    tags.AddAttribute(188, "ChildContent", (RenderFragment)(chip => chip.AddContent(189, tag)));
                                                    tags.CloseComponent();
                                                }
                                            }));
                                            row.CloseComponent();
                                        }));
                                        item.CloseComponent();
                                    }));
                                    list.CloseComponent();
                                }
                            }));
                            stack.CloseComponent();
                        }
                        else
                        {
                            stack.OpenComponent<MudAlert>(190);
                            stack.AddComponentParameter(191, "Severity", Severity.Warning);
                            stack.AddAttribute(192, "ChildContent", (RenderFragment)(alert => alert.AddContent(193, Loc["BackupRestoreNoSnapshots"])));
                            stack.CloseComponent();
                        }
                    }));
                    step.CloseComponent();
                }));
                stepper.CloseComponent();

                // Step 3: confirmation
                stepper.OpenComponent<MudStep>(195);
                // The confirmation step summarises the effect of the chosen mode and requires the
                // confirmation word before Restore enables.
                stepper.AddComponentParameter(196, "Title", Loc["Confirm"]);
                stepper.AddComponentParameter(197, "Icon", ShieldIcon);
                stepper.AddAttribute(198, "ChildContent", (RenderFragment)(step =>
                {
                    step.OpenComponent<MudStack>(199);
                    step.AddComponentParameter(200, "Spacing", 3);
                    step.AddComponentParameter(201, "Class", "mt-2");
                    step.AddAttribute(202, "ChildContent", (RenderFragment)(stack =>
                    {
                        stack.OpenComponent<MudText>(203);
                        stack.AddComponentParameter(204, "Typo", Typo.h6);
                        stack.AddAttribute(205, "ChildContent", (RenderFragment)(text => text.AddContent(206, Loc["BackupRestoreConfirmTitle"])));
                        stack.CloseComponent();

                        stack.OpenComponent<MudAlert>(208);
                        stack.AddComponentParameter(209, "Severity", Severity.Warning);
                        stack.AddComponentParameter(210, "Icon", WarningIcon);
                        // The warning is recomputed on every render from the current mode, with
                        // the app slug or target path passed into the localized text.
                        stack.AddAttribute(211, "ChildContent", (RenderFragment)(alert => alert.AddContent(212, GetWarningText())));
                        stack.CloseComponent();

                        stack.OpenComponent<MudText>(214);
                        stack.AddComponentParameter(215, "Typo", Typo.body2);
                        stack.AddComponentParameter(216, "Color", Color.Default);
                        stack.AddAttribute(217, "ChildContent", (RenderFragment)(text => text.AddContent(218, Loc["BackupRestoreStepsLabel"])));
                        stack.CloseComponent();

                        stack.OpenComponent<MudList<string>>(220);
                        stack.AddComponentParameter(221, "Clickable", "false");
                        stack.AddAttribute(222, "ChildContent", (RenderFragment)(list =>
                        {
                            // Lists the planned steps for the current mode. An unrecognised mode
                            // yields an empty list, so nothing is listed.
                            foreach (var stepText in GetStepDescriptions())
                            {
                                list.OpenComponent<MudListItem<string>>(223);
                                list.AddComponentParameter(224, "Icon", ChevronRightIcon);
                                list.AddAttribute(225, "ChildContent", (RenderFragment)(item => item.AddContent(226, stepText)));
                                list.CloseComponent();
                            }
                        }));
                        stack.CloseComponent();

                        stack.OpenComponent<MudTextField<string>>(228);
                        stack.AddComponentParameter(229, "Label", Loc["BackupRestoreTypeToConfirm"]);
                        stack.AddComponentParameter(230, "Value", _confirmText);
                        // Immediate updates _confirmText on each keystroke, so Restore enables as
                        // soon as the exact word is typed.
                        stack.AddComponentParameter(231, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _confirmText = v));
                        stack.AddComponentParameter(232, "Immediate", true);
                        stack.AddComponentParameter(233, "Variant", Variant.Outlined);
                        stack.CloseComponent();
                    }));
                    step.CloseComponent();
                }));
                stepper.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(234, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(235);
            // Cancel has no disabled condition, unlike Back and Restore.
            actions.AddComponentParameter(236, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(237, "ChildContent", (RenderFragment)(text => text.AddContent(238, Loc["Cancel"])));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(240);
            actions.AddComponentParameter(241, "Color", Color.Primary);
            actions.AddComponentParameter(242, "Variant", Variant.Text);
            actions.AddComponentParameter(243, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BackStep));
            // Back is blocked on the first step and while a restore is running.
            actions.AddComponentParameter(244, "Disabled", _activeStep == 0 || _restoring);
            actions.AddAttribute(245, "ChildContent", (RenderFragment)(text => text.AddContent(246, Loc["Back"])));
            actions.CloseComponent();

            // On steps 0 and 1 the third button is Next. On step 2 it is replaced by Restore, so
            // Next can never move past the confirmation step.
            if (_activeStep < 2)
            {
                actions.OpenComponent<MudButton>(247);
                actions.AddComponentParameter(248, "Color", Color.Primary);
                actions.AddComponentParameter(249, "Variant", Variant.Filled);
                actions.AddComponentParameter(250, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NextStep));
                // Mirrors CanProceedToNextStep for the current step. NextStep repeats the same
                // check before advancing.
                actions.AddComponentParameter(251, "Disabled", !CanProceedToNextStep());
                actions.AddAttribute(252, "ChildContent", (RenderFragment)(text => text.AddContent(253, Loc["Next"])));
                actions.CloseComponent();
            }
            else
            {
                actions.OpenComponent<MudButton>(254);
                actions.AddComponentParameter(255, "Color", Color.Warning);
                actions.AddComponentParameter(256, "Variant", Variant.Filled);
                actions.AddComponentParameter(257, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteRestore));
                // The same exact-word test that ExecuteRestore repeats as its own guard, combined
                // with the in-flight flag to prevent a second concurrent request.
                actions.AddComponentParameter(258, "Disabled", _confirmText != "restore" || _restoring);
                actions.AddAttribute(259, "ChildContent", (RenderFragment)(button =>
                {
                    // The spinner is placed before the label inside the button while the request
                    // runs.
                    if (_restoring)
                    {
                        button.OpenComponent<MudProgressCircular>(260);
                        button.AddComponentParameter(261, "Size", Size.Small);
                        button.AddComponentParameter(262, "Indeterminate", true);
                        button.AddComponentParameter(263, "Class", "mr-2");
                        button.CloseComponent();
                    }
                    button.AddContent(264, Loc["Restore"]);
                }));
                actions.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits one radio option: its value, an icon, and localized title and description texts looked
    /// up by key. It is called inside the radio group's fragment, so the group's Value and
    /// ValueChanged govern which option is selected.
    /// </summary>
    private void RenderRestoreOption(RenderTreeBuilder builder, string value, string icon, string titleKey, string descriptionKey)
    {
        builder.OpenComponent<MudRadio<string>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(radio =>
        {
            radio.OpenComponent<MudStack>(4);
            radio.AddComponentParameter(5, "Row", true);
            radio.AddComponentParameter(6, "Spacing", 2);
            radio.AddComponentParameter(7, "AlignItems", AlignItems.Center);
            radio.AddAttribute(8, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudIcon>(9);
                row.AddComponentParameter(10, "Icon", icon);
                row.AddComponentParameter(11, "Size", Size.Small);
                row.CloseComponent();

                row.OpenComponent<MudStack>(12);
                row.AddComponentParameter(13, "Spacing", 0);
                row.AddAttribute(14, "ChildContent", (RenderFragment)(texts =>
                {
                    texts.OpenComponent<MudText>(15);
                    texts.AddComponentParameter(16, "Typo", Typo.body1);
                    texts.AddComponentParameter(17, "Style", "font-weight:500");
                    texts.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, Loc[titleKey])));
                    texts.CloseComponent();

                    texts.OpenComponent<MudText>(20);
                    texts.AddComponentParameter(21, "Typo", Typo.caption);
                    texts.AddComponentParameter(22, "Color", Color.Default);
                    texts.AddAttribute(23, "ChildContent", (RenderFragment)(text => text.AddContent(24, Loc[descriptionKey])));
                    texts.CloseComponent();
                }));
                row.CloseComponent();
            }));
            radio.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads snapshots first and apps second. Blazor renders once when the first await yields,
    /// showing the snapshot spinner, and again when this method completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Assigned before the fetch so that, if the fetch throws, the caller's snapshot id is
        // still selected.
        _selectedSnapshotId = SnapshotId;
        _loadingSnapshots = true;
        try
        {
            // Load snapshots first to determine defaults
            _snapshots = await Agent.GetBackupSnapshotsAsync();
            // A supplied id wins even if it is absent from the fetched list. Otherwise the first
            // entry is used: with an empty SnapshotId and snapshots [a, b], a is selected. With no
            // snapshots and no id, the selection stays empty and step 1 cannot proceed.
            if (!string.IsNullOrEmpty(SnapshotId))
            {
                _selectedSnapshotId = SnapshotId;
            }
            else if (_snapshots.Any())
            {
                _selectedSnapshotId = _snapshots.First().Id;
            }
        }
        catch (Exception ex)
        {
            // The error is reported through the snackbar, and execution continues to the app
            // loading below rather than aborting initialization.
            Snackbar.Add(Loc["BackupRestoreFailedToLoadSnapshots", ex.Message], Severity.Error);
        }
        finally
        {
            _loadingSnapshots = false;
        }

        // Load apps from agent
        await LoadInstalledApps();
    }

    /// <summary>
    /// Fills the app picker with the agent's deployed app ids and clears its loading flag whatever
    /// the outcome.
    /// </summary>
    private async Task LoadInstalledApps()
    {
        _loadingApps = true;
        try
        {
            var apps = await Agent.GetDeployedAppsAsync();
            // Only the AppId of each deployed app is kept, sorted with the default string comparer
            // so the first entry is deterministic.
            _installedApps = apps
                .Select(a => a.AppId)
                .OrderBy(a => a)
                .ToList();
            
            // Select first app if available
            if (_installedApps.Any() && string.IsNullOrEmpty(_selectedAppSlug))
            {
                _selectedAppSlug = _installedApps.First();
            }
        }
        catch
        {
            _installedApps = [];
        }
        finally
        {
            _loadingApps = false;
        }
    }

    private void OnModeChanged(string mode)
    {
        _restoreMode = mode;
    }

    private void OnSnapshotSelected(string snapshotId)
    {
        _selectedSnapshotId = snapshotId;
    }

    /// <summary>
    /// Decides per step whether Next is allowed. For example, step 0 in "files" mode with an empty
    /// path gives false, step 1 needs a snapshot id, and step 2 falls to the default true, although
    /// Next is not rendered there.
    /// </summary>
    private bool CanProceedToNextStep()
    {
        return _activeStep switch
        {
            0 => _restoreMode switch
            {
                "full" => true,
                "app" => !string.IsNullOrEmpty(_selectedAppSlug),
                "files" => !string.IsNullOrEmpty(_targetPath),
                _ => false
            },
            1 => !string.IsNullOrEmpty(_selectedSnapshotId),
            _ => true
        };
    }

    /// <summary>
    /// Checks again because the handler can run with a button state rendered before the last
    /// change. The upper bound keeps _activeStep at 2 or below.
    /// </summary>
    private void NextStep()
    {
        if (CanProceedToNextStep() && _activeStep < 2)
            _activeStep++;
    }

    /// <summary>
    /// Stops at 0, so repeated presses cannot take the step negative.
    /// </summary>
    private void BackStep()
    {
        if (_activeStep > 0)
            _activeStep--;
    }

    /// <summary>
    /// Picks the confirmation warning for the current mode, passing the app slug or target path as
    /// the localized text's argument.
    /// </summary>
    private string GetWarningText()
    {
        return _restoreMode switch
        {
            "full" => Loc["BackupRestoreWarningFull"],
            "app" => Loc["BackupRestoreWarningApp", _selectedAppSlug],
            "files" => Loc["BackupRestoreWarningFiles", _targetPath],
            _ => Loc["BackupRestoreWarningDefault"]
        };
    }

    /// <summary>
    /// Returns six generic lines for "full", four lines each given the app slug for "app", one line
    /// given the target path for "files", and none for any other mode.
    /// </summary>
    private List<string> GetStepDescriptions()
    {
        return _restoreMode switch
        {
            "full" =>
            [
                Loc["BackupRestoreStepFull1"],
                Loc["BackupRestoreStepFull2"],
                Loc["BackupRestoreStepFull3"],
                Loc["BackupRestoreStepFull4"],
                Loc["BackupRestoreStepFull5"],
                Loc["BackupRestoreStepFull6"]
            ],
            "app" =>
            [
                Loc["BackupRestoreStepApp1", _selectedAppSlug],
                Loc["BackupRestoreStepApp2", _selectedAppSlug],
                Loc["BackupRestoreStepApp3", _selectedAppSlug],
                Loc["BackupRestoreStepApp4", _selectedAppSlug]
            ],
            "files" =>
            [
                Loc["BackupRestoreStepFiles1", _targetPath]
            ],
            _ => []
        };
    }

    /// <summary>
    /// Sends the restore job and reports the outcome. It returns without doing anything unless the
    /// confirmation word matches.
    /// </summary>
    private async Task ExecuteRestore()
    {
        if (_confirmText != "restore")
            return;

        // Set before the first await, so the render Blazor performs when the handler yields
        // already shows the spinner and disabled buttons.
        _restoring = true;
        try
        {
            // Fields that do not apply to the mode are sent as null. For example, "app" mode with
            // slug x sends AppSlug x and TargetPath null, even if a path was typed earlier in
            // "files" mode.
            var request = new RestoreJobRequestDto
            {
                Mode = _restoreMode,
                SnapshotId = _selectedSnapshotId,
                AppSlug = _restoreMode == "app" ? _selectedAppSlug : null,
                TargetPath = _restoreMode == "files" ? _targetPath : null
            };

            var result = await Agent.ExecuteRestoreJobAsync(request);

            // On success the dialog closes with DialogResult.Ok(true) for the caller. On failure
            // it stays open with all state kept, so the operator can press Restore again.
            if (result.Success)
            {
                Snackbar.Add(Loc["BackupRestoreCompleted"], Severity.Success);
                MudDialog.Close(DialogResult.Ok(true));
            }
            else
            {
                Snackbar.Add(Loc["BackupRestoreFailed", result.Message], Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add(Loc["BackupRestoreFailed", ex.Message], Severity.Error);
        }
        finally
        {
            // Runs after success, failure or an exception, re-enabling Back and Restore.
            _restoring = false;
        }
    }

    /// <summary>
    /// Closes the dialog as cancelled, without a result value.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
