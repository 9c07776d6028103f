/*
 * Renders an admin page with two panels: one exports all identity data as a SQL script download,
 * and the other imports such a script after a typed code check. BuildRenderTree builds the markup
 * by hand on every render, calling the panel builders and the confirmation dialog builder, which
 * read private state fields that the event handlers change. Export runs in one handler: the export
 * service returns the script text, which is passed as base64 to a browser function called by name.
 * Import takes three steps in order. HandleFileSelected checks and stores the file,
 * ShowImportConfirmation gets a fresh code from the import service and opens the dialog, and
 * ConfirmImport reads the file and passes its text with the code to the service. Every handler
 * runs as a Blazor event callback, so the page re-renders when it yields and when it finishes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using MudBlazor;
using BradeTro.Web.Services.Portal;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BradeTro.Web.Pages.Identity.DataManagement;

/// <summary>
/// Only users who meet the authorization policy named AdminOnly can open the page, which is served
/// at /admin/data-management.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/data-management")]
public class Index : ComponentBase
{
    /// <summary>
    /// These constants hold SVG inner markup that is passed as the Icon or StartIcon parameter of
    /// MudBlazor components; the panel headers, buttons, list items and alerts below share them.
    /// </summary>
    private const string DownloadIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>";
    private const string UploadIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M5,10h4v6h6v-6h4l-7-7L5,10z\"/></g>";
    private const string ChevronRightIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z\"/>";
    private const string InfoIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>";
    private const string WarningIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>";
    private const string CloudUploadIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM14 13v4h-4v-4H7l5-5 5 5h-3z\"/>";

    /// <summary>
    /// Display text only, shown as bullets in the export panel; nothing here decides what the
    /// export service writes.
    /// </summary>
    private static readonly string[] ExportedItems =
    [
        "Users (including passwords, roles, and client assignments)",
        "Roles and Permissions",
        "API Resources and Scopes",
        "OAuth Clients (OpenIddict Applications)",
        "Tenants and Settings"
    ];

    // State
    private bool _isExporting;
    /// <summary>
    /// True while ConfirmImport runs; it disables both import buttons and swaps their start icon
    /// for a spinner, and it is reset in a finally block so a failure does not leave the buttons
    /// disabled.
    /// </summary>
    private bool _isImporting;
    /// <summary>
    /// Bound two ways to the dialog's Visible parameter. ShowImportConfirmation sets it; Cancel, a
    /// successful import, or the dialog itself through VisibleChanged clears it.
    /// </summary>
    private bool _showConfirmationModal;
    /// <summary>
    /// The accepted file, or null when nothing was picked or the last pick failed validation; it
    /// gates both the file info box and the Import button.
    /// </summary>
    private IBrowserFile? _importSqlScript;
    /// <summary>
    /// Set before validation, so it still holds a rejected file's name, but it is shown only while
    /// _importSqlScript is non-null.
    /// </summary>
    private string? _selectedFileName;
    /// <summary>
    /// Every handler that touches these clears both before setting at most one, so the panel shows
    /// either an error alert or a success alert, never both.
    /// </summary>
    private string? _importError;
    private string? _importSuccess;

    // Confirmation
    private string _confirmationCode = "";
    /// <summary>
    /// ShowImportConfirmation replaces _confirmationCode each time it runs, and the typed text
    /// lands here; the dialog's Import button stays disabled until the two strings are exactly
    /// equal.
    /// </summary>
    private string _enteredCode = "";

    /// <summary>
    /// The framework fills injected properties before the first render, so default! only silences
    /// the nullable warning; they cannot be used from a constructor.
    /// </summary>
    [Inject] 
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private IDataImportService ImportService { get; set; } = default!;

    [Inject]
    private IDataExportService ExportService { get; set; } = default!;

    /// <summary>
    /// Indexed by resource key for the page title, the Home crumb and a few labels; the other texts
    /// on the page are literal English.
    /// </summary>
    [Inject]
    private ILocalizationService Loc { get; set; } = default!;

    [Inject]
    private UserErrorHandler ErrorHandler { get; set; } = default!;

    [Inject]
    private ILogger<Index> Logger { get; set; } = default!;

    /// <summary>
    /// Builds the page with RenderTreeBuilder calls in place of Razor markup; every Open call must
    /// be matched by its Close call in nesting order, or the render tree is invalid.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the document title from the localized DataManagementTitle text.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["DataManagementTitle"])));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "window-page");

        builder.OpenComponent<MudStack>(5);
        builder.AddComponentParameter(6, "Spacing", 0);
        builder.AddComponentParameter(7, "Class", "mb-4");
        // The header stack puts a small caption breadcrumb above the page heading, with no spacing
        // between them.
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(0);
            header.AddComponentParameter(1, "Typo", Typo.caption);
            header.AddComponentParameter(2, "Color", Color.Default);
            header.AddAttribute(3, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(0, Loc["Home"]);
                text.AddContent(1, " / Admin");
            }));
            header.CloseComponent();

            header.OpenComponent<MudText>(4);
            header.AddComponentParameter(5, "Typo", Typo.h4);
            header.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Data Management")));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // MudGrid uses a 12-column layout. With xs 12 and lg 6, the two panels stack full width on
        // small screens and sit side by side from the large breakpoint up.
        builder.OpenComponent<MudGrid>(9);
        builder.AddComponentParameter(10, "Spacing", 3);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(0);
            grid.AddComponentParameter(1, "xs", 12);
            grid.AddComponentParameter(2, "lg", 6);
            // The method group is cast to RenderFragment, so BuildExportPanel runs whenever the
            // grid item renders its content and reads the state fields as they are at that moment.
            grid.AddAttribute(3, "ChildContent", (RenderFragment)BuildExportPanel);
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(4);
            grid.AddComponentParameter(5, "xs", 12);
            grid.AddComponentParameter(6, "lg", 6);
            grid.AddAttribute(7, "ChildContent", (RenderFragment)BuildImportPanel);
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();

        // The dialog is added after the page div closes, as a sibling of the page content; only
        // its Visible parameter decides whether it shows.
        BuildConfirmationDialog(builder);
    }

    /// <summary>
    /// Writes a dense toolbar with an icon and a title, followed by a divider. The title is typed
    /// object so it accepts either the localizer's value or a literal string, and AddContent
    /// renders it as text.
    /// </summary>
    private void BuildPanelHeader(RenderTreeBuilder builder, string icon, object title)
    {
        builder.OpenComponent<MudToolBar>(0);
        builder.AddComponentParameter(1, "Dense", true);
        builder.AddComponentParameter(2, "DisableGutters", "true");
        builder.AddComponentParameter(3, "Class", "px-4");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudIcon>(0);
            toolbar.AddComponentParameter(1, "Icon", icon);
            toolbar.AddComponentParameter(2, "Class", "mr-2");
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudText>(3);
            toolbar.AddComponentParameter(4, "Typo", Typo.subtitle1);
            toolbar.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, title)));
            toolbar.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(5);
        builder.CloseComponent();
    }

    /// <summary>
    /// A small indeterminate spinner shared by the export, import and dialog buttons; cssClass sets
    /// the gap before the label text.
    /// </summary>
    private static void BuildProgress(RenderTreeBuilder builder, string cssClass)
    {
        builder.OpenComponent<MudProgressCircular>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Indeterminate", true);
        builder.AddComponentParameter(3, "Class", cssClass);
        builder.CloseComponent();
    }

    /// <summary>
    /// The export panel holds an explanation, the ExportedItems bullets, an info note and the
    /// export button, all inside one elevated paper.
    /// </summary>
    private void BuildExportPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(paper =>
        {
            BuildPanelHeader(paper, DownloadIcon, Loc["ExportData"]);

            paper.OpenElement(0, "div");
            paper.AddAttribute(1, "class", "pa-4");

            paper.OpenComponent<MudText>(2);
            paper.AddComponentParameter(3, "Typo", Typo.body2);
            paper.AddComponentParameter(4, "Color", Color.Default);
            paper.AddComponentParameter(5, "Class", "mb-2");
            paper.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Export all SSO data to a SQL script file. This includes:")));
            paper.CloseComponent();

            paper.OpenComponent<MudList<string>>(7);
            paper.AddComponentParameter(8, "Dense", true);
            paper.AddComponentParameter(9, "DisableGutters", "true");
            paper.AddComponentParameter(10, "DisablePadding", "true");
            paper.AddComponentParameter(11, "Class", "mb-3");
            paper.AddAttribute(12, "ChildContent", (RenderFragment)(list =>
            {
                // Each iteration gets its own item variable, so every text lambda renders its own
                // entry rather than the last one.
                foreach (var item in ExportedItems)
                {
                    list.OpenComponent<MudListItem<string>>(0);
                    list.AddComponentParameter(1, "Icon", ChevronRightIcon);
                    list.AddComponentParameter(2, "IconSize", Size.Small);
                    list.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, item)));
                    list.CloseComponent();
                }
            }));
            paper.CloseComponent();

            paper.OpenComponent<MudAlert>(13);
            paper.AddComponentParameter(14, "Severity", Severity.Info);
            paper.AddComponentParameter(15, "Class", "mb-3");
            paper.AddComponentParameter(16, "Icon", InfoIcon);
            paper.AddAttribute(17, "ChildContent", (RenderFragment)(alert =>
            {
                // AddMarkupContent inserts raw HTML, and only fixed literals go through it on this
                // page; file names and result messages use AddContent, which encodes them as text.
                alert.AddMarkupContent(0, "<strong>Note:</strong> The exported SQL script uses ");
                alert.AddMarkupContent(1, "<code>INSERT ... ON CONFLICT DO UPDATE</code> syntax,\n so it can be used for both backup and restore operations.");
            }));
            paper.CloseComponent();

            paper.OpenComponent<MudButton>(18);
            paper.AddComponentParameter(19, "Variant", Variant.Filled);
            paper.AddComponentParameter(20, "Color", Color.Primary);
            // The click is bound to ExportData with this component as receiver, so the page
            // re-renders after the handler's first await and again when it finishes.
            paper.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportData));
            // Blocks a second export while one is running; with the start icon removed, the
            // spinner built below takes its place.
            paper.AddComponentParameter(22, "Disabled", _isExporting);
            paper.AddComponentParameter(23, "StartIcon", _isExporting ? null : DownloadIcon);
            paper.AddAttribute(24, "ChildContent", (RenderFragment)(button =>
            {
                if (_isExporting)
                {
                    BuildProgress(button, "mr-2");
                }
                button.AddContent(0, "Export to SQL Script");
            }));
            paper.CloseComponent();

            paper.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void BuildImportPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(paper =>
        {
            // The import header passes a literal title, while the export header uses a localized
            // one.
            BuildPanelHeader(paper, UploadIcon, "Import Data");

            paper.OpenElement(0, "div");
            paper.AddAttribute(1, "class", "pa-4");

            paper.OpenComponent<MudText>(2);
            paper.AddComponentParameter(3, "Typo", Typo.body2);
            paper.AddComponentParameter(4, "Color", Color.Default);
            paper.AddComponentParameter(5, "Class", "mb-3");
            paper.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Import SSO data from a previously exported SQL script file.")));
            paper.CloseComponent();

            paper.OpenComponent<MudAlert>(7);
            paper.AddComponentParameter(8, "Severity", Severity.Warning);
            paper.AddComponentParameter(9, "Class", "mb-3");
            paper.AddComponentParameter(10, "Icon", WarningIcon);
            paper.AddAttribute(11, "ChildContent", (RenderFragment)(alert =>
                alert.AddMarkupContent(0, "<strong>Warning:</strong> This will modify existing data. Make sure to backup first!")));
            paper.CloseComponent();

            // Only one .sql file can be chosen. The Accept filter only narrows the browser's
            // picker, so HandleFileSelected checks the extension again.
            paper.OpenComponent<MudFileUpload<IBrowserFile>>(12);
            paper.AddComponentParameter(13, "FilesChanged", EventCallback.Factory.Create<IBrowserFile>(this, HandleFileSelected));
            paper.AddComponentParameter(14, "Accept", ".sql");
            paper.AddComponentParameter(15, "MaximumFileCount", 1);
            paper.AddAttribute(16, "ActivatorContent", (RenderFragment)(upload =>
            {
                upload.OpenComponent<MudButton>(1);
                upload.AddComponentParameter(2, "Variant", Variant.Outlined);
                upload.AddComponentParameter(3, "Color", Color.Primary);
                upload.AddComponentParameter(4, "StartIcon", CloudUploadIcon);
                upload.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, Loc["SelectSqlFile"])));
                upload.CloseComponent();
            }));
            paper.CloseComponent();

            // The info box appears only for an accepted file.
            if (_importSqlScript != null)
            {
                // The local keeps the reference that the null check just proved non-null, for the
                // lambda below.
                var selectedFile = _importSqlScript;
                paper.OpenComponent<MudPaper>(17);
                paper.AddComponentParameter(18, "Class", "mt-3 pa-3");
                paper.AddComponentParameter(19, "Elevation", 0);
                paper.AddComponentParameter(20, "Style", "background-color: var(--mud-palette-background-grey);");
                paper.AddAttribute(21, "ChildContent", (RenderFragment)(info =>
                {
                    info.OpenComponent<MudText>(0);
                    info.AddComponentParameter(1, "Typo", Typo.button);
                    info.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(0, "<strong>File selected:</strong> ");
                        text.AddContent(1, _selectedFileName);
                    }));
                    info.CloseComponent();

                    info.OpenComponent<MudText>(3);
                    info.AddComponentParameter(4, "Typo", Typo.button);
                    info.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(0, "Size: ");
                        // Size is the byte count the browser reports, formatted by FormatFileSize,
                        // so 1536 bytes shows as "1.5 KB".
                        text.AddContent(1, FormatFileSize(selectedFile.Size));
                    }));
                    info.CloseComponent();
                }));
                paper.CloseComponent();
            }

            // Shown only while the message field is non-empty; HandleFileSelected,
            // ShowImportConfirmation and ConfirmImport each clear it before a new attempt.
            if (!string.IsNullOrEmpty(_importError))
            {
                paper.OpenComponent<MudAlert>(22);
                paper.AddComponentParameter(23, "Severity", Severity.Error);
                paper.AddComponentParameter(24, "Class", "mt-3");
                paper.AddAttribute(25, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, _importError)));
                paper.CloseComponent();
            }

            if (!string.IsNullOrEmpty(_importSuccess))
            {
                paper.OpenComponent<MudAlert>(26);
                paper.AddComponentParameter(27, "Severity", Severity.Success);
                paper.AddComponentParameter(28, "Class", "mt-3");
                paper.AddAttribute(29, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, _importSuccess)));
                paper.CloseComponent();
            }

            // This button does not import anything itself. It opens the confirmation dialog, and
            // it stays disabled until a file is accepted and while an import runs.
            paper.OpenComponent<MudButton>(30);
            paper.AddComponentParameter(31, "Variant", Variant.Filled);
            paper.AddComponentParameter(32, "Color", Color.Warning);
            paper.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowImportConfirmation));
            paper.AddComponentParameter(34, "Disabled", _importSqlScript == null || _isImporting);
            paper.AddComponentParameter(35, "StartIcon", _isImporting ? null : UploadIcon);
            paper.AddComponentParameter(36, "Class", "mt-3");
            paper.AddAttribute(37, "ChildContent", (RenderFragment)(button =>
            {
                if (_isImporting)
                {
                    BuildProgress(button, "mr-2");
                }
                button.AddContent(0, "Import Data");
            }));
            paper.CloseComponent();

            paper.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The dialog holds a red title bar, the warning text, the code to copy, an input for it, and
    /// the Cancel and Import actions.
    /// </summary>
    private void BuildConfirmationDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Visible", _showConfirmationModal);
        // Writes the dialog's own visibility changes back into _showConfirmationModal, so closing
        // it from the dialog does not leave the field stale on the next render.
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { _showConfirmationModal = value; }));
        builder.AddAttribute(3, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudStack>(0);
            title.AddComponentParameter(1, "Row", true);
            title.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
            title.AddComponentParameter(3, "Spacing", 2);
            title.AddComponentParameter(4, "Style", "background-color: var(--mud-palette-error); color: white; padding: 12px 16px;");
            title.AddAttribute(5, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudIcon>(0);
                stack.AddComponentParameter(1, "Icon", WarningIcon);
                stack.CloseComponent();

                stack.OpenComponent<MudText>(2);
                stack.AddComponentParameter(3, "Typo", Typo.h6);
                stack.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, Loc["ConfirmImport"])));
                stack.CloseComponent();
            }));
            title.CloseComponent();
        }));
        builder.AddAttribute(4, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(0);
            content.AddComponentParameter(1, "Spacing", 3);
            content.AddComponentParameter(2, "Class", "pa-4");
            content.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(0);
                stack.AddAttribute(1, "ChildContent", (RenderFragment)(text => text.AddContent(0, "This operation will modify existing data in the database.")));
                stack.CloseComponent();

                stack.OpenComponent<MudText>(2);
                stack.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, "To confirm, enter the verification code shown below:")));
                stack.CloseComponent();

                stack.OpenComponent<MudAlert>(4);
                stack.AddComponentParameter(5, "Severity", Severity.Info);
                stack.AddComponentParameter(6, "Style", "text-align: center;");
                stack.AddAttribute(7, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenComponent<MudText>(0);
                    alert.AddComponentParameter(1, "Typo", Typo.h4);
                    alert.AddComponentParameter(2, "Style", "font-family: monospace; letter-spacing: 0.3em;");
                    // The field is read at render time, so the dialog always shows the code that
                    // ShowImportConfirmation made most recently.
                    alert.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, _confirmationCode)));
                    alert.CloseComponent();
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudTextField<string>>(8);
                stack.AddComponentParameter(9, "Label", "Enter Code");
                stack.AddComponentParameter(10, "Variant", Variant.Outlined);
                stack.AddComponentParameter(11, "Margin", Margin.Dense);
                stack.AddComponentParameter(12, "Placeholder", "Enter 6-digit code");
                // MaxLength caps input at six characters, matching the placeholder wording; the
                // import service decides the length of the generated code.
                stack.AddComponentParameter(13, "MaxLength", 6);
                stack.AddComponentParameter(14, "Value", _enteredCode);
                // Each value the text field reports is stored here, and the re-render that follows
                // updates whether the Import button below is enabled.
                stack.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _enteredCode = value; }));
                stack.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(5, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            // Cancel closes the dialog and clears the typed code; the file stays selected, so the
            // user can reopen the dialog and get a new code.
            actions.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseConfirmationModal));
            actions.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(3);
            actions.AddComponentParameter(4, "Color", Color.Error);
            actions.AddComponentParameter(5, "Variant", Variant.Filled);
            actions.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmImport));
            // Enabled only when the typed text equals the shown code and no import is running;
            // ConfirmImport checks the match again itself.
            actions.AddComponentParameter(7, "Disabled", _enteredCode != _confirmationCode || _isImporting);
            actions.AddAttribute(8, "ChildContent", (RenderFragment)(button =>
            {
                if (_isImporting)
                {
                    BuildProgress(button, "mr-1");
                }
                button.AddContent(0, "Import Data");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    // File handling
    private async Task HandleFileSelected(IBrowserFile file)
    {
        // The fields are set before validation, so every new pick clears the previous result
        // messages even when the new file is rejected.
        _importSqlScript = file;
        _selectedFileName = file.Name;
        _importError = null;
        _importSuccess = null;

        // The check ignores case, so "BACKUP.SQL" passes and "backup.sql.txt" fails.
        if (!file.Name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
        {
            _importError = "Please select a .sql file.";
            _importSqlScript = null;
            return;
        }

        // 10 * 1024 * 1024 is 10,485,760 bytes. A file of exactly that size passes and one byte
        // more is rejected, the same limit ConfirmImport passes as maxAllowedSize.
        if (file.Size > 10 * 1024 * 1024)
        {
            _importError = "File size exceeds 10MB limit.";
            _importSqlScript = null;
            return;
        }

        // There is no real asynchronous work here; this await only lets the method keep the async
        // Task form that the upload callback is created with.
        await Task.CompletedTask;
    }

    // Export - send SQL script
    private async Task ExportData()
    {
        // The flag is set before the first await, so the render after the handler yields shows the
        // disabled button with a spinner. The script then goes to the browser as UTF-8 bytes in a
        // base64 string, under a name stamped with the UTC time in yyyyMMdd_HHmmss form.
        _isExporting = true;
        try
        {
            // Get SQL script from export service
            var sqlScript = await ExportService.ExportToSqlScriptAsync();
            
            // Convert to bytes for download
            var fileBytes = Encoding.UTF8.GetBytes(sqlScript);
            
            // Download immediately
            await JS.InvokeVoidAsync("downloadFileFromStream", 
                $"sso_backup_{DateTime.UtcNow:yyyyMMdd_HHmmss}.sql", 
                Convert.ToBase64String(fileBytes));
            
            // Reached only when both the service call and the browser download call returned
            // without throwing.
            Snackbar.Add("Export complete", Severity.Success);
        }
        catch (Exception ex)
        {
            // Failures from the export service and from the JS interop call both land in this one
            // catch; the full exception goes to the log, while the user sees only its message.
            Logger.LogError(ex, "[Identity.DataManagement] ExportData: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            Snackbar.Add($"Export failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs in finally, so the button is re-enabled after both success and failure.
            _isExporting = false;
        }
    }

    // Import - show confirmation modal with code
    private void ShowImportConfirmation()
    {
        // Returns without effect when no file is accepted; the button is disabled then, but the
        // handler checks for itself.
        if (_importSqlScript == null) return;
        
        // Generate confirmation code using the service
        _confirmationCode = ImportService.GenerateConfirmationCode();
        // A new code is made each time the dialog opens, and earlier input is cleared, so text
        // typed for an older code cannot enable the Import button.
        _enteredCode = "";
        _showConfirmationModal = true;
        // Old result messages are cleared so that the panel does not show the outcome of an
        // earlier attempt.
        _importError = null;
        _importSuccess = null;
    }

    /// <summary>
    /// Leaves _confirmationCode in place; the next ShowImportConfirmation replaces it.
    /// </summary>
    private void CloseConfirmationModal()
    {
        _showConfirmationModal = false;
        _enteredCode = "";
    }

    private async Task ConfirmImport()
    {
        // Repeats the dialog button's enable condition, so the import does not start without a
        // file and a matching code.
        if (_importSqlScript == null || _enteredCode != _confirmationCode)
            return;

        // Sets the busy flag and clears earlier messages; the dialog stays open while the import
        // runs.
        _isImporting = true;
        _importError = null;
        _importSuccess = null;

        try
        {
            // Read the SQL script
            using var stream = _importSqlScript.OpenReadStream(maxAllowedSize: 10 * 1024 * 1024);
            // StreamReader reads the whole file into one string. With no encoding given it reads
            // UTF-8 and honors a byte order mark, which matches the UTF-8 bytes that ExportData
            // produces.
            using var reader = new StreamReader(stream);
            // The whole script is held in memory, up to the 10 MB limit that maxAllowedSize
            // enforces when the stream is opened; a larger file makes opening or reading throw,
            // and the catch below reports it.
            var sqlScript = await reader.ReadToEndAsync();

            // Import with service
            var result = await ImportService.ImportFromSqlScriptAsync(
                sqlScript, 
                _confirmationCode);

            // On success the service's message becomes the success text and the dialog closes; the
            // file stays selected.
            if (result.Success)
            {
                _importSuccess = result.Message;
                _showConfirmationModal = false;
                Snackbar.Add(_importSuccess, Severity.Success);
            }
            else
            {
                // On failure the dialog stays open with the same code, so the user can press
                // Import again without retyping.
                _importError = result.Message;
                if (result.Errors.Any())
                {
                    // Only the first five errors are appended, one per line. With eight errors,
                    // for example, the text is the message, a blank line, "Errors:", then errors
                    // one to five.
                    _importError += $"\n\nErrors:\n{string.Join("\n", result.Errors.Take(5))}";
                }
                Snackbar.Add(_importError, Severity.Error);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from reading the file or from the service end up here and are shown as
            // the import error, and the dialog stays open.
            Logger.LogError(ex, "[Identity.DataManagement] ConfirmImport: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _importError = $"Import failed: {ex.Message}";
            Snackbar.Add(_importError, Severity.Error);
        }
        finally
        {
            // Cleared in every case, so both Import buttons can be used again.
            _isImporting = false;
        }
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches GB, then prints it with
    /// at most two decimals. For example, 10,485,760 bytes becomes 10240 KB and then "10 MB", 500
    /// stays "500 B", and 0 gives "0 B".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB"];
        var order = 0;
        double len = bytes;
        // order stops at the last index, so values of 1024 GB or more stay in GB; 2 TiB of bytes
        // prints as "2048 GB".
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        // The 0.## format drops trailing zeros and rounds to two places: 1.5 prints as "1.5", 2.0
        // as "2", and 1.234 as "1.23".
        return $"{len:0.##} {sizes[order]}";
    }
}
