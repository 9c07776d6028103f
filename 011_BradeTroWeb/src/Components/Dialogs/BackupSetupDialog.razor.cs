/*
 * Renders a three-step wizard inside a MudDialog directly through RenderTreeBuilder, with no
 * markup. `_step` (0 storage, 1 schedule, 2 confirm) decides which section RenderContent draws and
 * which header chips are highlighted. Each input writes back into a private field through an
 * EventCallback setter, and the callback re-renders the dialog from the updated fields. The Back
 * and Next buttons move `_step`. On the last step NextStep packs every field into a BackupSetupDto
 * and awaits the agent client. It closes the dialog with Ok(true) only when that call succeeds; a
 * failure shows an error snackbar and leaves the dialog open.
 */
using BradeTro.Web.Services.Agent;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

public class BackupSetupDialog : ComponentBase
{
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IAgentClient Agent { get; set; } = default!;
    [CascadingParameter] private MudBlazor.IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>
    /// Current wizard step, kept between 0 and 2 by Previous and NextStep.
    /// </summary>
    private int _step = 0;
    /// <summary>
    /// True while the agent call is pending; it disables the primary button so another save cannot
    /// start during the await.
    /// </summary>
    private bool _saving = false;

    // Step 1 — Repositorio
    private string _type = "local";
    /// <summary>
    /// The path field is shown and sent for both repository types, so this default also applies
    /// when "s3" is chosen.
    /// </summary>
    private string _path = "/data/backups/restic";
    private string _s3Endpoint = "";
    private string _s3AccessKey = "";
    private string _s3SecretKey = "";
    private string _s3Region = "";
    /// <summary>
    /// Only editable when the type is "s3", but it is always copied into the DTO.
    /// </summary>
    private bool _usePathStyle = true;
    private string _caCertPath = "";

    // Step 2 — Programación
    private TimeSpan _scheduleTime = TimeSpan.FromHours(2);
    /// <summary>
    /// Defaults sit inside the numeric field ranges set in RenderScheduleStep: 1–365 daily, 0–52
    /// weekly, 0–24 monthly.
    /// </summary>
    private int _keepDaily = 7;
    private int _keepWeekly = 4;
    private int _keepMonthly = 6;

    /// <summary>
    /// Both fragments read the current fields when they run, so every re-render after a callback
    /// reflects the latest step and values.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(stack =>
        {
            RenderStepHeader(stack);

            // Any step other than 0 or 1 falls through to the confirmation view.
            if (_step == 0)
            {
                RenderStorageStep(stack);
            }
            else if (_step == 1)
            {
                RenderScheduleStep(stack);
            }
            else
            {
                RenderConfirmStep(stack);
            }
        }));
        builder.CloseComponent();
    }

    private void RenderStepHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 2);
        builder.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(4, "Class", "mb-2");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(row =>
        {
            // Each helper opens its own region at sequences 10–14, so the inner sequence numbers
            // starting at 0 never collide between chips and arrows.
            AddStepChip(row, 10, 0, Loc["BackupSetupStepStorage"]);
            AddStepArrow(row, 11);
            AddStepChip(row, 12, 1, Loc["BackupSetupStepSchedule"]);
            AddStepArrow(row, 13);
            AddStepChip(row, 14, 2, Loc["BackupSetupStepConfirm"]);
        }));
        builder.CloseComponent();
    }

    private void AddStepChip(RenderTreeBuilder builder, int sequence, int stepIndex, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudChip<string>>(0);
        // A chip is highlighted when its step is at or before the current one; on step 1, chips 0
        // and 1 are Primary and chip 2 is Default.
        builder.AddComponentParameter(1, "Color", (Color?)(_step >= stepIndex ? Color.Primary : Color.Default));
        builder.AddComponentParameter(2, "Size", (Size?)Size.Small);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddStepArrow(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudIcon>(0);
        builder.AddComponentParameter(1, "Icon", Icons.Material.Filled.ChevronRight);
        builder.AddComponentParameter(2, "Size", Size.Small);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderStorageStep(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<string>>(20);
        builder.AddComponentParameter(21, "Label", Loc["BackupSetupRepositoryType"]);
        builder.AddComponentParameter(22, "Value", _type);
        // Switching back from "s3" hides the S3 fields but keeps their values, which NextStep
        // still sends.
        builder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, t => _type = t));
        builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(items =>
        {
            AddSelectItem(items, 30, "local", Loc["BackupSetupLocalPath"]);
            AddSelectItem(items, 31, "s3", Loc["BackupSetupS3Minio"]);
        }));
        builder.CloseComponent();

        AddTextField(builder, 40, Loc["BackupSetupRepositoryPath"], _path, v => _path = v, Loc["BackupSetupRepositoryPathHelp"]);

        // The S3 controls use fixed sequence numbers 41–48, so the diff stays stable whether or
        // not this block is rendered.
        if (_type == "s3")
        {
            AddTextField(builder, 41, Loc["BackupSetupS3Endpoint"], _s3Endpoint, v => _s3Endpoint = v, Loc["BackupSetupS3EndpointHelp"]);
            AddTextField(builder, 42, Loc["AccessKey"], _s3AccessKey, v => _s3AccessKey = v);
            // Password input type masks the secret key on screen.
            AddTextField(builder, 43, Loc["SecretKey"], _s3SecretKey, v => _s3SecretKey = v, inputType: InputType.Password);
            AddTextField(builder, 44, Loc["Region"], _s3Region, v => _s3Region = v);

            builder.OpenComponent<MudSwitch<bool>>(45);
            builder.AddComponentParameter(46, "Label", Loc["BackupSetupUsePathStyle"]);
            builder.AddComponentParameter(47, "Value", _usePathStyle);
            builder.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _usePathStyle = v));
            builder.CloseComponent();
        }

        AddTextField(builder, 50, Loc["BackupSetupCaCertPath"], _caCertPath, v => _caCertPath = v, Loc["BackupSetupCaCertPathHelp"]);
    }

    private static void AddSelectItem(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<string>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(item => item.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps each text field in a region at the caller's sequence. Immediate makes the setter run
    /// on every keystroke rather than on blur.
    /// </summary>
    private void AddTextField(RenderTreeBuilder builder, int sequence, string label, string value, Action<string> setter,
        string? helperText = null, InputType inputType = InputType.Text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Value", value);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, setter));
        builder.AddComponentParameter(4, "Immediate", true);
        // Optional parameters are only added when they differ from the defaults, each with its own
        // fixed sequence number.
        if (helperText != null)
        {
            builder.AddComponentParameter(5, "HelperText", helperText);
        }
        if (inputType != InputType.Text)
        {
            builder.AddComponentParameter(6, "InputType", inputType);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderScheduleStep(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTimePicker>(60);
        builder.AddComponentParameter(61, "Label", Loc["BackupTimeUtc"]);
        builder.AddComponentParameter(62, "AmPm", false);
        builder.AddComponentParameter(63, "Time", (TimeSpan?)_scheduleTime);
        // Clearing the picker yields null, and the previous time is kept, so `_scheduleTime` is
        // never null.
        builder.AddComponentParameter(64, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, t => _scheduleTime = t ?? _scheduleTime));
        builder.CloseComponent();

        AddNumericField(builder, 70, Loc["KeepDaily"], _keepDaily, v => _keepDaily = v, 1, 365);
        AddNumericField(builder, 71, Loc["KeepWeekly"], _keepWeekly, v => _keepWeekly = v, 0, 52);
        AddNumericField(builder, 72, Loc["KeepMonthly"], _keepMonthly, v => _keepMonthly = v, 0, 24);
    }

    /// <summary>
    /// Min and Max bound what the numeric input accepts; the setter receives the value the field
    /// reports.
    /// </summary>
    private void AddNumericField(RenderTreeBuilder builder, int sequence, string label, int value, Action<int> setter, int min, int max)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudNumericField<int>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Value", value);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<int>(this, setter));
        builder.AddComponentParameter(4, "Min", min);
        builder.AddComponentParameter(5, "Max", max);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Read-only summary built from the current fields. The S3 endpoint line appears only for "s3",
    /// and the keys are never shown.
    /// </summary>
    private void RenderConfirmStep(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(80);
        builder.AddComponentParameter(81, "Typo", Typo.h6);
        builder.AddComponentParameter(82, "ChildContent", (RenderFragment)(text => text.AddContent(0, Loc["BackupSetupConfigSummary"])));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(83);
        builder.AddComponentParameter(84, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(0, Loc["BackupSetupRepositoryLabel"]);
            text.AddContent(1, " ");
            text.AddContent(2, _type);
            text.AddContent(3, " - ");
            text.AddContent(4, _path);
        }));
        builder.CloseComponent();

        if (_type == "s3")
        {
            builder.OpenComponent<MudText>(85);
            builder.AddComponentParameter(86, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(0, Loc["BackupSetupEndpointLabel"]);
                text.AddContent(1, " ");
                text.AddContent(2, _s3Endpoint);
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudText>(87);
        builder.AddComponentParameter(88, "ChildContent", (RenderFragment)(text =>
            text.AddContent(0, Loc["BackupSetupScheduleSummary", _scheduleTime.ToString("hh\\:mm")])));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(89);
        builder.AddComponentParameter(90, "ChildContent", (RenderFragment)(text =>
            text.AddContent(0, Loc["BackupSetupRetentionSummary", _keepDaily, _keepWeekly, _keepMonthly])));
        builder.CloseComponent();

        builder.OpenComponent<MudAlert>(91);
        builder.AddComponentParameter(92, "Severity", Severity.Info);
        builder.AddComponentParameter(93, "Class", "mt-2");
        builder.AddComponentParameter(94, "ChildContent", (RenderFragment)(text => text.AddContent(0, Loc["BackupSetupEncryptionNotice"])));
        builder.CloseComponent();
    }

    /// <summary>
    /// Back is disabled on step 0. Next is disabled while saving, and its label becomes the save
    /// text on step 2.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, Loc["Cancel"])));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(3);
        builder.AddComponentParameter(4, "Color", Color.Primary);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Previous));
        builder.AddComponentParameter(6, "Disabled", _step == 0);
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, Loc["Back"])));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(8);
        builder.AddComponentParameter(9, "Color", Color.Primary);
        builder.AddComponentParameter(10, "Variant", Variant.Filled);
        builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NextStep));
        builder.AddComponentParameter(12, "Disabled", _saving);
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "span");
            content.AddContent(1, _step == 2 ? Loc["SaveConfiguration"] : Loc["Next"]);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void Previous()
    {
        // Guard keeps `_step` from dropping below 0 even if the handler runs while the button is
        // disabled.
        if (_step > 0)
        {
            _step--;
        }
    }

    /// <summary>
    /// On steps 0 and 1 this only advances the step. On step 2 it performs the save and closes the
    /// dialog only on success.
    /// </summary>
    private async Task NextStep()
    {
        if (_step < 2)
        {
            _step++;
        }
        else
        {
            // Set before the await so the re-render that Blazor runs when the handler yields shows
            // the button disabled.
            _saving = true;
            try
            {
                // Only the hour and minute of the picked time are sent; 02:30 becomes ScheduleHour
                // 2 and ScheduleMinute 30.
                var dto = new BackupSetupDto
                {
                    Type = _type,
                    Path = _path,
                    S3Endpoint = _s3Endpoint,
                    S3AccessKey = _s3AccessKey,
                    S3SecretKey = _s3SecretKey,
                    S3Region = _s3Region,
                    UsePathStyle = _usePathStyle,
                    CaCertPath = _caCertPath,
                    ScheduleHour = _scheduleTime.Hours,
                    ScheduleMinute = _scheduleTime.Minutes,
                    KeepDaily = _keepDaily,
                    KeepWeekly = _keepWeekly,
                    KeepMonthly = _keepMonthly
                };

                // Any exception from this call skips the success snackbar and the close. The
                // dialog stays open with all values intact.
                await Agent.SetupBackupAsync(dto);
                Snackbar.Add(Loc["BackupSetupConfiguredSuccess"], Severity.Success);
                // The Ok(true) result tells the caller the configuration was applied.
                MudDialog.Close(DialogResult.Ok(true));
            }
            catch (Exception ex)
            {
                // The exception message is inserted into the localized failure text.
                Snackbar.Add(Loc["BackupSetupConfiguredFailed", ex.Message], Severity.Error);
            }
            finally
            {
                // Reset in finally so the button becomes usable again after either outcome,
                // including a failed call.
                _saving = false;
            }
        }
    }

    /// <summary>
    /// Closes with a cancelled result and never contacts the agent.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
