/*
 * Renders a dialog that collects a database name and an owner, then asks the agent client to
 * create that PostgreSQL database on the instance given by InstanceId. Both text fields write into
 * private fields, and the name field also decides whether the Create button is enabled. Create
 * reports the outcome in a snackbar and closes the dialog with Ok(true) only on success, while
 * Cancel closes it with no result. The dialog instance arrives as a cascading parameter, so the
 * component must be opened through the MudBlazor dialog service.
 */
using BradeTro.Web.Services.Agent;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

public class CreateDatabaseDialog : ComponentBase
{
    [CascadingParameter] public MudBlazor.IMudDialogInstance? MudDialog { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IAgentClient Agent { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    /// <summary>
    /// Passed unchanged to the agent call; nothing here checks it for empty.
    /// </summary>
    [Parameter] public string InstanceId { get; set; } = "";

    private string _dbName = "";
    /// <summary>
    /// Starts prefilled, but if the operator clears the field an empty string is sent, because only
    /// the name gates the button.
    /// </summary>
    private string _owner = "postgres";

    /// <summary>
    /// The sequence numbers are fixed literals that Blazor uses to match elements between renders,
    /// so each must stay unique and stable when elements are added or moved.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddComponentParameter(3, "Typo", Typo.h6);
            content.AddComponentParameter(4, "Class", "mb-4");
            content.AddAttribute(5, "ChildContent", (RenderFragment)(title => title.AddContent(6, Loc["CreateDatabase"])));
            content.CloseComponent();
            content.AddMarkupContent(7, "\n        ");
            content.OpenComponent<MudStack>(8);
            content.AddComponentParameter(9, "Spacing", 3);
            content.AddAttribute(10, "ChildContent", (RenderFragment)(fields =>
            {
                fields.OpenComponent<MudTextField<string>>(11);
                fields.AddComponentParameter(12, "Label", Loc["Name"]);
                fields.AddComponentParameter(13, "Placeholder", "my_database");
                fields.AddComponentParameter(14, "Variant", Variant.Outlined);
                fields.AddComponentParameter(15, "HelperText", Loc["DatabaseNameHint"]);
                fields.AddComponentParameter(16, "Value", _dbName);
                // Without Immediate, MudTextField reports the value on blur or Enter, so the
                // Create button enables only after the name field loses focus.
                fields.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _dbName = value));
                fields.CloseComponent();
                fields.AddMarkupContent(18, "\n            ");
                fields.OpenComponent<MudTextField<string>>(19);
                fields.AddComponentParameter(20, "Label", Loc["Owner"]);
                fields.AddComponentParameter(21, "Placeholder", "postgres");
                fields.AddComponentParameter(22, "Variant", Variant.Outlined);
                fields.AddComponentParameter(23, "Value", _owner);
                fields.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _owner = value));
                fields.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(25, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(26);
            actions.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, Loc["Cancel"])));
            actions.CloseComponent();
            actions.AddMarkupContent(30, "\n        ");
            actions.OpenComponent<MudButton>(31);
            actions.AddComponentParameter(32, "Color", Color.Primary);
            actions.AddComponentParameter(33, "Variant", Variant.Filled);
            actions.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
            // Only an empty name disables the button, so a name made of spaces still reaches the
            // agent.
            actions.AddComponentParameter(35, "Disabled", string.IsNullOrEmpty(_dbName));
            actions.AddAttribute(36, "ChildContent", (RenderFragment)(text => text.AddContent(37, Loc["CreateDatabase"])));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected void Cancel() => MudDialog!.Cancel();

    protected async Task Create()
    {
        try
        {
            await Agent.CreatePostgresDatabaseAsync(InstanceId, _dbName, _owner);
            Snackbar.Add(Loc["DatabaseCreated"], Severity.Success);
            // This runs only after the await has succeeded, so a caller can treat a non-cancelled
            // result as a created database.
            MudDialog!.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            // On any failure the dialog stays open with the entered values, so the operator can
            // correct them and try again.
            Snackbar.Add($"{Loc["CreateFailed"]}: {ex.Message}", Severity.Error);
        }
    }
}
