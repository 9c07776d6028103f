/*
 * Renders a department administration page from a hand-built render tree. It loads a flat
 * department list through MediatR, arranges it into a parent-child tree, and shows either a
 * spinner, an empty state, or three count cards followed by the tree. A single modal dialog serves
 * both create and edit: OpenCreate or OpenEdit fill the shared form fields, the dialog binds to
 * them, and Save sends a create or an update command depending on whether _editingId is set.
 * Deletion goes through a browser confirm prompt before the delete command is sent. Every
 * successful change calls LoadAsync again, which replaces both the flat list and the tree.
 */
using MelneVex.Identity.Application.Departments.Commands.CreateDepartment;
using MelneVex.Identity.Application.Departments.Commands.DeleteDepartment;
using MelneVex.Identity.Application.Departments.Commands.UpdateDepartment;
using MelneVex.Identity.Application.Departments.Queries.ListDepartments;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using MelneVex.Platform.Services.Services;
using BradeTro.Web;

namespace BradeTro.Web.Pages.Identity.Departments;

/// <summary>
/// Access requires the RolesManage authorization policy. The page is mapped to /admin/departments
/// by the Route attribute because this class builds its UI in code rather than in Razor markup.
/// </summary>
[Authorize(Policy = "RolesManage")]
[Route("/admin/departments")]
public class Index : ComponentBase
{
    /// <summary>
    /// The icon constants hold raw SVG path markup that MudIcon and the button StartIcon render
    /// directly. DepartmentIcon is reused in the header, the empty state, the dialog title and the
    /// parent-select adornment.
    /// </summary>
    private const string DepartmentIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22 11V3h-7v3H9V3H2v8h7V8h2v10h4v3h7v-8h-7v3h-2V8h2v3z\"/>";
    private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
    private const string ActiveIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string LevelsIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 18.54l-7.37-5.73L3 14.07l9 7 9-7-1.63-1.27-7.38 5.74zM12 16l7.36-5.73L21 9l-9-7-9 7 1.63 1.27L12 16z\"/>";

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ILoggerFactory LoggerFactory { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Localizer { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISender Sender { get; set; } = default!;

    /// <summary>
    /// Holds the flat list exactly as the query returned it. The stat cards count from it and the
    /// parent picker lists from it, while _rootNodes holds the same departments arranged as a tree.
    /// </summary>
    private List<DepartmentDto> _departments = new();
    private List<DepartmentNode> _rootNodes = new();
    /// <summary>
    /// Starts true so that the first render, which happens before OnInitializedAsync finishes its
    /// query, shows the spinner instead of the empty state.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// The selected id is kept here and passed back down as SelectedId on every render, so the tree
    /// reflects the last id reported through OnSelect.
    /// </summary>
    private Guid? _selectedNodeId;

    /// <summary>
    /// Dialog form state. A null _editingId means create mode; a value means the dialog edits that
    /// department. That value decides the title, which department the parent list leaves out, which
    /// command Save sends and which success message appears.
    /// </summary>
    private bool _dialogOpen;
    private bool _saving;
    private Guid? _editingId;
    private string _name = "";
    private Guid? _parentId;
    private string _description = "";
    /// <summary>
    /// Any non-empty text here makes the dialog show an error alert. It is cleared whenever the
    /// dialog opens or a save starts.
    /// </summary>
    private string _error = "";

    /// <summary>
    /// CloseOnEscapeKey works together with the VisibleChanged callback in BuildRenderTree, which
    /// writes the closed state back into _dialogOpen.
    /// </summary>
    private DialogOptions _dialogOptions = new()
    {
        CloseOnEscapeKey = true,
        MaxWidth = MaxWidth.Medium,
        FullWidth = true
    };

    private ILogger _logger = default!;

    /// <summary>
    /// Sequence numbers are fixed per source position so that Blazor's diff can match frames
    /// between renders. The three state branches use separate ranges (10–13, 14–17 and 18–24), so
    /// switching from loading to loaded replaces the content instead of patching unrelated frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", new RenderFragment(title =>
        {
            title.AddContent(0, Localizer["NavDepartments"]);
            title.AddContent(1, " - MelneVex Control Center");
        }));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "window-page");

        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "Row", true);
        builder.AddComponentParameter(6, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(7, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(8, "Class", "mb-4");
        builder.AddAttribute(9, "ChildContent", new RenderFragment(RenderHeader));
        builder.CloseComponent();

        // Exactly one branch renders: the spinner while loading, the empty-state panel when
        // _rootNodes is empty, and otherwise the stat cards and the tree. Emptiness is judged by
        // _rootNodes, not by _departments.
        if (_loading)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "style", "display: flex; justify-content: center; padding: 60px;");
            builder.OpenComponent<MudProgressCircular>(12);
            builder.AddComponentParameter(13, "Indeterminate", true);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_rootNodes.Count == 0)
        {
            builder.OpenComponent<MudPaper>(14);
            builder.AddComponentParameter(15, "Elevation", 2);
            builder.AddComponentParameter(16, "Class", "pa-8");
            builder.AddAttribute(17, "ChildContent", new RenderFragment(RenderEmptyState));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudGrid>(18);
            builder.AddComponentParameter(19, "Class", "mb-4");
            builder.AddAttribute(20, "ChildContent", new RenderFragment(grid =>
            {
                // The three cards count all departments, those with IsActive set, and tree roots.
                // A department whose parent id is not in the list counts as top-level here,
                // because BuildTree makes it a root.
                RenderStatCard(grid, 0, DepartmentIcon, Color.Primary, Localizer["DepartmentsTotal"], _departments.Count);
                RenderStatCard(grid, 1, ActiveIcon, Color.Success, Localizer["DepartmentsActive"], _departments.Count(d => d.IsActive));
                RenderStatCard(grid, 2, LevelsIcon, Color.Info, Localizer["DepartmentsTopLevel"], _rootNodes.Count);
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudPaper>(21);
            builder.AddComponentParameter(22, "Elevation", 2);
            builder.AddComponentParameter(23, "Class", "pa-2");
            builder.AddAttribute(24, "ChildContent", new RenderFragment(RenderTree));
            builder.CloseComponent();
        }

        builder.CloseElement();

        // The dialog is always in the render tree, and Visible decides whether it shows.
        // VisibleChanged writes the new state back into _dialogOpen, so closing with Escape keeps
        // the field in step with what is on screen.
        builder.OpenComponent<MudDialog>(25);
        builder.AddComponentParameter(26, "Options", _dialogOptions);
        builder.AddComponentParameter(27, "Visible", _dialogOpen);
        builder.AddComponentParameter(28, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _dialogOpen = value));
        builder.AddAttribute(29, "TitleContent", new RenderFragment(RenderDialogTitle));
        builder.AddAttribute(30, "DialogContent", new RenderFragment(RenderDialogContent));
        builder.AddAttribute(31, "DialogActions", new RenderFragment(RenderDialogActions));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the breadcrumb, title row and help text inside one stack. The create button is then
    /// added as a sibling, so the outer row's SpaceBetween justification places it on the opposite
    /// side.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 0);
        builder.AddAttribute(2, "ChildContent", new RenderFragment(stack =>
        {
            stack.OpenComponent<MudText>(0);
            stack.AddComponentParameter(1, "Typo", Typo.caption);
            stack.AddComponentParameter(2, "Color", Color.Default);
            stack.AddAttribute(3, "ChildContent", new RenderFragment(text =>
            {
                text.AddContent(0, Localizer["Home"]);
                text.AddContent(1, " / ");
                text.AddContent(2, Localizer["NavDepartments"]);
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudStack>(4);
            stack.AddComponentParameter(5, "Row", true);
            stack.AddComponentParameter(6, "AlignItems", AlignItems.Center);
            stack.AddComponentParameter(7, "Spacing", 2);
            stack.AddAttribute(8, "ChildContent", new RenderFragment(row =>
            {
                row.OpenComponent<MudIcon>(0);
                row.AddComponentParameter(1, "Icon", DepartmentIcon);
                row.AddComponentParameter(2, "Color", Color.Primary);
                row.CloseComponent();

                row.OpenComponent<MudText>(3);
                row.AddComponentParameter(4, "Typo", Typo.h4);
                row.AddAttribute(5, "ChildContent", Text(Localizer["NavDepartments"]));
                row.CloseComponent();
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudText>(9);
            stack.AddComponentParameter(10, "Typo", Typo.body2);
            stack.AddComponentParameter(11, "Color", Color.Secondary);
            stack.AddAttribute(12, "ChildContent", Text(Localizer["NoDepartmentsHelp"]));
            stack.CloseComponent();
        }));
        builder.CloseComponent();

        RenderCreateButton(builder, 3);
    }

    /// <summary>
    /// The button is wrapped in a region so its inner sequence numbers 0–5 cannot collide with the
    /// caller's. This lets RenderHeader (at 3) and RenderEmptyState (at 11) share the helper. Both
    /// buttons open the dialog in create mode.
    /// </summary>
    private void RenderCreateButton(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Filled);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreate));
        builder.AddComponentParameter(4, "StartIcon", AddIcon);
        builder.AddAttribute(5, "ChildContent", new RenderFragment(content =>
        {
            content.AddContent(0, Localizer["Create"]);
            content.AddContent(1, " ");
            content.AddContent(2, Localizer["Department"]);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderEmptyState(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "text-align: center;");

        builder.OpenComponent<MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", DepartmentIcon);
        builder.AddComponentParameter(4, "Size", Size.Large);
        builder.AddComponentParameter(5, "Color", Color.Default);
        builder.CloseComponent();

        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.body1);
        builder.AddComponentParameter(8, "Color", Color.Default);
        builder.AddComponentParameter(9, "Class", "mt-3 mb-4");
        builder.AddAttribute(10, "ChildContent", Text(Localizer["NoDepartmentsFound"]));
        builder.CloseComponent();

        RenderCreateButton(builder, 11);

        builder.CloseElement();
    }

    /// <summary>
    /// Static and wrapped in a region, so it can be called three times in one fragment with
    /// sequences 0, 1 and 2. Each card is a grid item that takes full width on extra-small screens
    /// and 4 of 12 columns, a third of the row, from sm upward.
    /// </summary>
    private static void RenderStatCard(RenderTreeBuilder builder, int sequence, string icon, Color color, string label, int value)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "sm", 4);
        builder.AddAttribute(3, "ChildContent", new RenderFragment(item =>
        {
            item.OpenComponent<MudPaper>(0);
            item.AddComponentParameter(1, "Elevation", 2);
            item.AddComponentParameter(2, "Class", "pa-3");
            item.AddAttribute(3, "ChildContent", new RenderFragment(paper =>
            {
                paper.OpenComponent<MudStack>(0);
                paper.AddComponentParameter(1, "Row", true);
                paper.AddComponentParameter(2, "AlignItems", AlignItems.Center);
                paper.AddComponentParameter(3, "Spacing", 2);
                paper.AddAttribute(4, "ChildContent", new RenderFragment(row =>
                {
                    row.OpenComponent<MudIcon>(0);
                    row.AddComponentParameter(1, "Icon", icon);
                    row.AddComponentParameter(2, "Color", color);
                    row.CloseComponent();

                    row.OpenComponent<MudStack>(3);
                    row.AddComponentParameter(4, "Spacing", 0);
                    row.AddAttribute(5, "ChildContent", new RenderFragment(stack =>
                    {
                        stack.OpenComponent<MudText>(0);
                        stack.AddComponentParameter(1, "Typo", Typo.button);
                        stack.AddComponentParameter(2, "Color", Color.Secondary);
                        stack.AddAttribute(3, "ChildContent", Text(label));
                        stack.CloseComponent();

                        stack.OpenComponent<MudText>(4);
                        stack.AddComponentParameter(5, "Typo", Typo.h5);
                        // The count is passed to AddContent as an int, and AddContent renders it
                        // as text.
                        stack.AddAttribute(6, "ChildContent", new RenderFragment(text => text.AddContent(0, value)));
                        stack.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Only root nodes are rendered here, each with Level 0 and its whole node object. The edit and
    /// delete callbacks return a DepartmentNode to OpenEdit and ConfirmDelete.
    /// </summary>
    private void RenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dept-tree");
        foreach (var node in _rootNodes)
        {
            builder.OpenComponent<DepartmentTreeNode>(2);
            builder.AddComponentParameter(3, "Node", node);
            builder.AddComponentParameter(4, "Level", 0);
            builder.AddComponentParameter(5, "SelectedId", _selectedNodeId);
            builder.AddComponentParameter(6, "OnSelect", EventCallback.Factory.Create<Guid>(this, OnTreeSelected));
            builder.AddComponentParameter(7, "OnEdit", EventCallback.Factory.Create<DepartmentNode>(this, OpenEdit));
            builder.AddComponentParameter(8, "OnDelete", EventCallback.Factory.Create<DepartmentNode>(this, ConfirmDelete));
            builder.AddComponentParameter(9, "Localizer", Localizer);
            // Keying by department id lets Blazor match each tree component to the same department
            // after a reload, even when sorting or a deletion shifts positions. Without the key,
            // components would be reused by position.
            builder.SetKey(node.Id);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void RenderDialogTitle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 2);
        builder.AddAttribute(4, "ChildContent", new RenderFragment(row =>
        {
            row.OpenComponent<MudIcon>(0);
            row.AddComponentParameter(1, "Icon", DepartmentIcon);
            row.AddComponentParameter(2, "Color", Color.Primary);
            row.CloseComponent();

            row.OpenComponent<MudText>(3);
            row.AddComponentParameter(4, "Typo", Typo.h6);
            row.AddAttribute(5, "ChildContent", new RenderFragment(text =>
            {
                // The title shows Create or Edit based on _editingId, so it follows whichever of
                // OpenCreate or OpenEdit ran last.
                text.AddContent(0, _editingId == null ? Localizer["Create"] : Localizer["Edit"]);
                text.AddContent(1, " ");
                text.AddContent(2, Localizer["Department"]);
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddAttribute(2, "ChildContent", new RenderFragment(stack =>
        {
            stack.OpenComponent<MudTextField<string>>(0);
            // Label and HelperText take .Value so the parameters receive plain strings rather than
            // LocalizedString objects.
            stack.AddComponentParameter(1, "Label", Localizer["DepartmentName"].Value);
            stack.AddComponentParameter(2, "Required", true);
            stack.AddComponentParameter(3, "Variant", Variant.Outlined);
            stack.AddComponentParameter(4, "HelperText", Localizer["DepartmentNameEnglishOrChinese"].Value);
            stack.AddComponentParameter(5, "Value", _name);
            stack.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
            stack.CloseComponent();

            // Using Guid? lets null stand for no parent. The clear button and the explicit
            // no-parent item both produce null, which Save passes on unchanged.
            stack.OpenComponent<MudSelect<Guid?>>(7);
            stack.AddComponentParameter(8, "Label", Localizer["ParentDepartment"].Value);
            stack.AddComponentParameter(9, "Value", _parentId);
            stack.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, OnParentChanged));
            stack.AddComponentParameter(11, "Variant", Variant.Outlined);
            stack.AddComponentParameter(12, "Clearable", true);
            stack.AddComponentParameter(13, "Adornment", Adornment.Start);
            stack.AddComponentParameter(14, "AdornmentIcon", DepartmentIcon);
            stack.AddAttribute(15, "ChildContent", new RenderFragment(select =>
            {
                select.OpenComponent<MudSelectItem<Guid?>>(0);
                select.AddComponentParameter(1, "Value", default(Guid?));
                select.AddAttribute(2, "ChildContent", Text(Localizer["NoParent"]));
                select.CloseComponent();

                // In edit mode the department being edited is left out, so it cannot be chosen as
                // its own parent. Each option is labelled with the department's Path and carries
                // its Id as the value.
                foreach (var dept in _departments.Where(d => _editingId == null || d.Id != _editingId.Value))
                {
                    select.OpenComponent<MudSelectItem<Guid?>>(3);
                    select.AddComponentParameter(4, "Value", (Guid?)dept.Id);
                    select.AddAttribute(5, "ChildContent", Text(dept.Path));
                    select.CloseComponent();
                }
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudTextField<string>>(16);
            stack.AddComponentParameter(17, "Label", Localizer["Description"].Value);
            stack.AddComponentParameter(18, "Variant", Variant.Outlined);
            stack.AddComponentParameter(19, "Lines", 3);
            stack.AddComponentParameter(20, "Value", _description);
            stack.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _description = value));
            stack.CloseComponent();
        }));
        builder.CloseComponent();

        // The alert renders after the form stack at sequence 3. It appears only when Save has set
        // a validation or server error message.
        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenComponent<MudAlert>(3);
            builder.AddComponentParameter(4, "Severity", Severity.Error);
            builder.AddComponentParameter(5, "Class", "mt-3");
            builder.AddAttribute(6, "ChildContent", Text(_error));
            builder.CloseComponent();
        }
    }

    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Text);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        builder.AddAttribute(3, "ChildContent", Text(Localizer["Cancel"]));
        builder.CloseComponent();

        // Disabled while a save is in flight, so a second click cannot send a duplicate command.
        // The small spinner shows inside the button for the same period.
        builder.OpenComponent<MudButton>(4);
        builder.AddComponentParameter(5, "Variant", Variant.Filled);
        builder.AddComponentParameter(6, "Color", Color.Primary);
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddComponentParameter(8, "Disabled", _saving);
        builder.AddAttribute(9, "ChildContent", new RenderFragment(content =>
        {
            if (_saving)
            {
                content.OpenComponent<MudProgressCircular>(0);
                content.AddComponentParameter(1, "Size", Size.Small);
                content.AddComponentParameter(2, "Indeterminate", true);
                content.AddComponentParameter(3, "Class", "mr-2");
                content.CloseComponent();
            }
            content.AddContent(4, Localizer["Save"]);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a string as a RenderFragment for ChildContent parameters, which take a fragment rather
    /// than a string.
    /// </summary>
    private static RenderFragment Text(string text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// The logger has to exist before LoadAsync runs, because LoadAsync's catch block logs through
    /// it.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _logger = LoggerFactory.CreateLogger("BradeTro.Pages.Departments");
        await LoadAsync();
    }

    /// <summary>
    /// Shared by the first load, Save and ConfirmDelete. If the query throws, the error is logged
    /// and not rethrown, so callers continue and the previous lists stay in place. The finally
    /// block still clears _loading, so the spinner is always removed.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            var result = await Sender.Send(new ListDepartmentsQuery());
            _departments = result.ToList();
            // If BuildTree throws, _departments already holds the new list while _rootNodes keeps
            // the previous tree.
            _rootNodes = BuildTree(_departments);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Departments] LoadAsync: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Copies each DTO into a node, indexes the nodes by Id, then attaches each node to its
    /// parent's Children. A node becomes a root when its ParentId is null or names an id that is
    /// not in the list. Example: A (no parent), B (parent A) and C (parent id not present) give
    /// roots A and C, with B under A. Only the root list is sorted by Name; children keep the order
    /// the query returned.
    /// </summary>
    private static List<DepartmentNode> BuildTree(IEnumerable<DepartmentDto> flat)
    {
        var all = flat.ToList();
        var nodes = all.Select(d => new DepartmentNode
        {
            Id = d.Id,
            Name = d.Name,
            ParentId = d.ParentId,
            Description = d.Description,
            IsActive = d.IsActive,
            Path = d.Path
        }).ToList();

        // ToDictionary throws on a repeated Id, and LoadAsync's catch turns that into a logged
        // error.
        var dict = nodes.ToDictionary(n => n.Id);
        var roots = new List<DepartmentNode>();

        foreach (var node in nodes)
        {
            if (node.ParentId.HasValue && dict.TryGetValue(node.ParentId.Value, out var parent))
                parent.Children.Add(node);
            else
                roots.Add(node);
        }

        return roots.OrderBy(r => r.Name).ToList();
    }

    /// <summary>
    /// Only records the id. The re-render that follows this event callback sends it back into the
    /// tree as SelectedId.
    /// </summary>
    private void OnTreeSelected(Guid id)
    {
        _selectedNodeId = id;
    }

    /// <summary>
    /// Clears every form field left over from a previous edit or failed save before showing the
    /// dialog, since CloseDialog only hides it.
    /// </summary>
    private void OpenCreate()
    {
        _editingId = null;
        _name = "";
        _parentId = null;
        _description = "";
        _error = "";
        _dialogOpen = true;
    }

    /// <summary>
    /// Loads the node's current values into the form. A null Description becomes an empty string so
    /// the text field binds to text.
    /// </summary>
    private void OpenEdit(DepartmentNode node)
    {
        _editingId = node.Id;
        _name = node.Name;
        _parentId = node.ParentId;
        _description = node.Description ?? "";
        _error = "";
        _dialogOpen = true;
    }

    private void OnParentChanged(Guid? value)
    {
        _parentId = value;
    }

    private async Task Save()
    {
        // A name that is empty or only whitespace is rejected before anything is sent. The message
        // shows in the dialog alert and the dialog stays open.
        if (string.IsNullOrWhiteSpace(_name))
        {
            _error = Localizer["DepartmentNameRequired"];
            return;
        }

        // Async event callbacks re-render at the first await that does not complete immediately,
        // so setting _saving here shows the button spinner while the command runs.
        _saving = true;
        _error = "";

        try
        {
            if (_editingId == null)
            {
                // The name is trimmed, and a blank description is sent as null rather than as an
                // empty string. For example, name "  Sales " with description "   " is sent as
                // name "Sales" and description null.
                await Sender.Send(new CreateDepartmentCommand(
                    _name.Trim(),
                    _parentId,
                    string.IsNullOrWhiteSpace(_description) ? null : _description.Trim()));
            }
            else
            {
                await Sender.Send(new UpdateDepartmentCommand(
                    _editingId.Value,
                    _name.Trim(),
                    _parentId,
                    string.IsNullOrWhiteSpace(_description) ? null : _description.Trim()));
            }

            // The dialog closes only after the command succeeds; an exception skips this line and
            // leaves the dialog open with the error. The reload then runs, and the success message
            // is chosen from _editingId, which still holds the edited id at this point.
            _dialogOpen = false;
            await LoadAsync();
            Snackbar.Add(_editingId == null
                ? Localizer["DepartmentCreated"]
                : Localizer["DepartmentUpdated"], Severity.Success);
        }
        catch (Exception ex)
        {
            // The exception message is shown in the dialog as it is, so rejections from the
            // command handlers appear next to the form.
            _error = ex.Message;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Prompts through the browser's window.confirm via JS interop, using the localized question
    /// and the quoted department Path. If the user cancels, confirm returns false and nothing is
    /// sent.
    /// </summary>
    private async Task ConfirmDelete(DepartmentNode node)
    {
        var confirmed = await JS.InvokeAsync<bool>("confirm",
            $"{Localizer["ConfirmDeleteDepartment"]} \"{node.Path}\"?");
        if (!confirmed) return;

        try
        {
            await Sender.Send(new DeleteDepartmentCommand(node.Id));
            // The list is reloaded only after a successful delete; on failure the tree stays as it
            // was.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Departments] Delete: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            // Besides the log entry, the failure goes to UserErrorHandler with a localized message
            // that takes the department Name as a format argument, plus the operation tag
            // Departments.Delete.
            ErrorHandler.Report(
                Localizer["DeleteDepartmentFailed", node.Name],
                "Departments.Delete",
                ex: ex);
        }
    }

    /// <summary>
    /// Only hides the dialog. The form fields keep their values until OpenCreate or OpenEdit resets
    /// them.
    /// </summary>
    private void CloseDialog()
    {
        _dialogOpen = false;
    }
}
