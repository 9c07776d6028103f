/*
 * Lets an admin add or edit a backup destination in a dialog whose markup is built by hand with
 * RenderTreeBuilder instead of Razor markup. OnInitialized copies an existing Target into private
 * fields, the rendered inputs write user edits back into those fields, and SaveAsync copies them
 * onto a target object. SaveAsync then clears the settings that belong to other destination kinds,
 * validates, writes any new repository password as a secret file, and creates or updates the
 * record before closing the dialog with it. The form's validity flag, passed back through
 * IsValidChanged, controls whether Save is enabled.
 */
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.AppBackup;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.AppBackup;

public class TargetEditDialog : ComponentBase
{
    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    [Parameter]
    public AppBackupTarget? Target { get; set; }

    [Inject]
    private UserErrorHandler ErrorHandler { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private IConfiguration Configuration { get; set; } = default!;

    [Inject]
    private IAppBackupTargetStore TargetStore { get; set; } = default!;

    private MudForm? _form;
    private bool _valid;
    /// <summary>
    /// Holds the local or SMB folder, the restic local directory, and the S3 bucket path, so text
    /// typed for one of these kinds stays when the user switches to another.
    /// </summary>
    private string? _path;
    private string? _restUrl;
    private string? _restUsername;
    private string? _s3Endpoint;
    private string? _s3AccessKey;
    private string? _s3SecretKey;
    private string? _s3Region;
    private string? _password;
    private int? _keepLast;
    private bool _existingPassword;

    // Mutable bindings
    private string _name = "";
    private string _type = "local";
    private string _restFlavor = "local";
    private bool _usePathStyle = true;
    /// <summary>
    /// These defaults only matter for a new target, because OnInitialized overwrites all four
    /// retention values from Target when one is given.
    /// </summary>
    private int? _keepDaily = 7;
    private int? _keepWeekly = 4;
    private int? _keepMonthly = 3;

    /// <summary>
    /// This label is only rendered in the local/smb branch, where smb asks for a UNC share path and
    /// local asks for a plain directory.
    /// </summary>
    private string PathLabel => _type == "smb"
        ? "UNC path (\\\\server\\share)"
        : "Directory path";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudForm>(0);
        // IsValid and IsValidChanged together give a two-way binding, so _valid follows the form's
        // validation state and the Save button below re-renders disabled or enabled.
        builder.AddComponentParameter(1, "IsValid", _valid);
        builder.AddComponentParameter(2, "IsValidChanged", EventCallback.Factory.Create<bool>(this, v => _valid = v));
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildFormContent);
        // _form is assigned after the component is rendered, so it stays null during the first
        // BuildRenderTree call.
        builder.AddComponentReferenceCapture(4, reference => _form = (MudForm)reference);
        builder.CloseComponent();

        builder.OpenComponent<MudDialog>(5);
        builder.AddComponentParameter(7, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(8);
            actions.AddComponentParameter(9, "Variant", Variant.Text);
            actions.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddComponentParameter(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(13);
            actions.AddComponentParameter(14, "Variant", Variant.Filled);
            actions.AddComponentParameter(15, "Color", Color.Primary);
            // Save stays disabled while any required field is empty or otherwise invalid, as
            // reported through _valid.
            actions.AddComponentParameter(16, "Disabled", !_valid);
            actions.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddComponentParameter(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, "Save")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        AddTextField(builder, 0, "Name", _name, v => _name = v, required: true);

        builder.OpenComponent<MudSelect<string>>(1);
        builder.AddComponentParameter(2, "Label", "Type");
        builder.AddComponentParameter(3, "Class", "mb-2");
        builder.AddComponentParameter(4, "Required", true);
        builder.AddComponentParameter(5, "Value", _type);
        // Each EventCallback is created with this component as its receiver, so a change
        // re-renders the component and the branches below show the fields for the new type.
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _type = v));
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(items =>
        {
            AddSelectItem(items, 8, "local", "local folder");
            AddSelectItem(items, 9, "smb", "SMB / UNC share");
            AddSelectItem(items, 10, "restic", "restic repository");
        }));
        builder.CloseComponent();

        if (_type is "local" or "smb")
        {
            AddTextField(builder, 11, PathLabel, _path, v => _path = v, required: true);
        }

        if (_type == "restic")
        {
            builder.OpenComponent<MudSelect<string>>(12);
            builder.AddComponentParameter(13, "Label", "restic backend");
            builder.AddComponentParameter(14, "Class", "mb-2");
            builder.AddComponentParameter(15, "Value", _restFlavor);
            builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _restFlavor = v));
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(items =>
            {
                AddSelectItem(items, 18, "local", "local directory");
                AddSelectItem(items, 19, "rest", "REST server");
                AddSelectItem(items, 20, "s3", "S3 / MinIO");
            }));
            builder.CloseComponent();

            if (_restFlavor == "local")
            {
                // Restic local and S3 both bind to _path, so a value entered under one flavor
                // still appears after switching to the other.
                AddTextField(builder, 21, "Local directory path", _path, v => _path = v, required: true);
            }

            if (_restFlavor == "rest")
            {
                AddTextField(builder, 22, "REST server URL", _restUrl, v => _restUrl = v, required: true);
                AddTextField(builder, 23, "HTTP username (optional)", _restUsername, v => _restUsername = v);
            }

            if (_restFlavor == "s3")
            {
                AddTextField(builder, 24, "S3 bucket path (e.g. melnevex-backups)", _path, v => _path = v, required: true);
                AddTextField(builder, 25, "S3 endpoint (e.g. http://nas:9000)", _s3Endpoint, v => _s3Endpoint = v, required: true);
                AddTextField(builder, 26, "Access key", _s3AccessKey, v => _s3AccessKey = v);
                AddTextField(builder, 27, "Secret key", _s3SecretKey, v => _s3SecretKey = v, password: true);
                AddTextField(builder, 28, "Region (optional)", _s3Region, v => _s3Region = v);

                builder.OpenComponent<MudCheckBox<bool>>(29);
                builder.AddComponentParameter(30, "Label", "Path-style addressing (required for MinIO)");
                builder.AddComponentParameter(31, "Class", "mb-2");
                builder.AddComponentParameter(32, "Value", _usePathStyle);
                builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _usePathStyle = v));
                builder.CloseComponent();
            }

            // A blank or whitespace value leaves the stored password alone, because SaveAsync only
            // writes a secret when this field has non-whitespace text.
            AddTextField(builder, 34, "Repository password (blank keeps existing)", _password, v => _password = v,
                password: true,
                helperText: "Client-side encryption key for the restic repo. Generated on first use when left blank.");
        }

        builder.OpenComponent<MudText>(35);
        builder.AddComponentParameter(36, "Typo", Typo.caption);
        builder.AddComponentParameter(37, "Class", "mb-1");
        builder.AddComponentParameter(38, "ChildContent", (RenderFragment)(text =>
            text.AddContent(39, "Retention (restic: forget+prune; local/smb: keep last N)")));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(40);
        builder.AddComponentParameter(41, "Class", "mb-2");
        builder.AddComponentParameter(42, "ChildContent", (RenderFragment)(grid =>
        {
            AddRetentionField(grid, 43, "Keep last", _keepLast, v => _keepLast = v);
            AddRetentionField(grid, 44, "Daily", _keepDaily, v => _keepDaily = v);
            AddRetentionField(grid, 45, "Weekly", _keepWeekly, v => _keepWeekly = v);
            AddRetentionField(grid, 46, "Monthly", _keepMonthly, v => _keepMonthly = v);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each call opens its own region, so the inner sequence numbers 0 to 7 are scoped to that
    /// region and every field can reuse them; sequence numbers for optional parameters are simply
    /// skipped when those parameters are left out.
    /// </summary>
    private void AddTextField(RenderTreeBuilder builder, int sequence, string label, string? value, Action<string> setValue,
        bool required = false, bool password = false, string? helperText = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", label);
        if (password)
        {
            builder.AddComponentParameter(2, "InputType", InputType.Password);
        }
        builder.AddComponentParameter(3, "Class", "mb-2");
        if (required)
        {
            builder.AddComponentParameter(4, "Required", true);
        }
        if (helperText != null)
        {
            builder.AddComponentParameter(5, "HelperText", helperText);
        }
        builder.AddComponentParameter(6, "Value", value);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void AddRetentionField(RenderTreeBuilder builder, int sequence, string label, int? value, Action<int?> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "sm", 3);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            // Min 0 stops negative counts in the field; an empty field gives null, and that null
            // is stored unchanged on the target.
            content.OpenComponent<MudNumericField<int?>>(3);
            content.AddComponentParameter(4, "Label", label);
            content.AddComponentParameter(5, "Min", (int?)0);
            content.AddComponentParameter(6, "Value", value);
            content.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int?>(this, setValue));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddSelectItem(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<string>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content => content.AddContent(3, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Without a Target the field defaults are left as they are, which is the create case.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Target == null)
        {
            return;
        }

        _name = Target.Name;
        _type = Target.Type;
        _path = Target.Path;

        _keepLast = Target.KeepLast;
        _keepDaily = Target.KeepDaily;
        _keepWeekly = Target.KeepWeekly;
        _keepMonthly = Target.KeepMonthly;
        _existingPassword = Target.HasPassword;

        if (Target.Type == "restic")
        {
            if (!string.IsNullOrEmpty(Target.RestUrl))
            {
                _restFlavor = "rest";
                _restUrl = Target.RestUrl;
                _restUsername = Target.RestUsername;
            }
            else if (!string.IsNullOrEmpty(Target.S3Endpoint))
            {
                _restFlavor = "s3";
                _s3Endpoint = Target.S3Endpoint;
                _s3AccessKey = Target.S3AccessKey;
                _s3SecretKey = Target.S3SecretKey;
                _s3Region = Target.S3Region;
                _usePathStyle = Target.UsePathStyle;
            }
            else
            {
                _restFlavor = "local";
            }
        }
    }

    /// <summary>
    /// When the component is not hosted in a dialog, MudDialog is null and Cancel does nothing.
    /// </summary>
    private void Cancel() => MudDialog?.Cancel();

    private async Task SaveAsync()
    {
        // When editing, t is the Target instance itself, so the assignments below change the
        // caller's object directly.
        var t = Target ?? new AppBackupTarget();
        t.Name = _name;
        t.Type = _type;
        t.KeepLast = _keepLast;
        t.KeepDaily = _keepDaily;
        t.KeepWeekly = _keepWeekly;
        t.KeepMonthly = _keepMonthly;

        // Local and smb targets drop all REST and S3 settings. UsePathStyle is not touched in this
        // branch, so it keeps whatever value t already had.
        if (_type is "local" or "smb")
        {
            t.Path = _path;
            t.RestUrl = null;
            t.RestUsername = null;
            t.S3Endpoint = null;
            t.S3AccessKey = null;
            t.S3SecretKey = null;
            t.S3Region = null;
        }
        else
        {
            // Path is kept for the local and s3 flavors, where it is the directory or bucket path,
            // and cleared for rest. For example, flavor "s3" with _path "melnevex-backups" saves
            // that path together with the S3 fields, while RestUrl and RestUsername become null.
            t.Path = _restFlavor == "rest" ? null : _path;
            t.RestUrl = _restFlavor == "rest" ? _restUrl : null;
            t.RestUsername = _restFlavor == "rest" ? _restUsername : null;
            t.S3Endpoint = _restFlavor == "s3" ? _s3Endpoint : null;
            t.S3AccessKey = _restFlavor == "s3" ? _s3AccessKey : null;
            t.S3SecretKey = _restFlavor == "s3" ? _s3SecretKey : null;
            t.S3Region = _restFlavor == "s3" ? _s3Region : null;
            // UsePathStyle is true only when the flavor is s3 and the checkbox is ticked; every
            // other restic flavor saves false.
            t.UsePathStyle = _restFlavor == "s3" && _usePathStyle;
        }

        try
        {
            // Only ArgumentException from Validate is caught here. Its message is shown as an
            // error snackbar and the method returns before any secret or record is written.
            t.Validate();
        }
        catch (ArgumentException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
            return;
        }

        await ErrorHandler.RunAsync(async () =>
        {
            // Persist first so an error doesn't leave the DB
            // with a "HasPassword=true" pointing at nothing.
            if (!string.IsNullOrWhiteSpace(_password))
            {
                // The file name is derived from t.Id, so the secret is tied to the target's
                // identifier at the time it is written.
                PlatformSecrets.PersistSecretToCanonicalFile(
                    Configuration,
                    AppBackupTargetSecrets.PasswordFileNameFor(t.Id),
                    _password,
                    null);
                // HasPassword is only ever set to true here and never reset to false, so leaving
                // the field blank keeps the earlier flag.
                t.HasPassword = true;
            }

            // Whether a Target parameter was given decides between creating a new record and
            // updating the existing one.
            if (Target == null)
            {
                await TargetStore.CreateAsync(t);
            }
            else
            {
                await TargetStore.UpdateAsync(t);
            }

            // This line is only reached when the store call returns without throwing, and the
            // saved target is passed back as the dialog result.
            MudDialog?.Close(DialogResult.Ok(t));
        }, userMessage: "Backup target editor", logContext: "AppBackupTargetEdit.SaveAsync");
    }
}
