/*
 * Provides a keyboard-driven page picker over every entry in AdminNavRegistry. Each entry is an
 * item paired with its group. _results recomputes the filtered list whenever it is read, so
 * rendering and the Enter key always see the current search text. Typing updates _search on each
 * keystroke and re-renders the list. Enter picks the first match, and Escape cancels. Choosing an
 * entry closes the dialog with that item's Href as the result data, and the caller that opened the
 * dialog receives it.
 */
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

public class CommandPaletteDialog : ComponentBase
{
	[CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
	[Inject] private ILocalizationService Loc { get; set; } = null!;

	private string _search = "";

	/// <summary>
	/// This is a lazy query, not a cached list. It runs once for the Any check, again for the
	/// foreach during render, and again on Enter. A search that is empty or only whitespace returns
	/// every entry. Otherwise it matches a case-insensitive substring of either the item's or the
	/// group's localized name. For example, "user" keeps an item named "Users" and every item in a
	/// group named "User management".
	/// </summary>
	private IEnumerable<(AdminNavItem Item, AdminNavGroup Group)> _results
	{
		get
		{
			if (!string.IsNullOrWhiteSpace(_search))
			{
				return AdminNavRegistry.AllItems().Where(e =>
					e.Item.DisplayName(Loc).Contains(_search, StringComparison.OrdinalIgnoreCase)
					|| e.Group.DisplayName(Loc).Contains(_search, StringComparison.OrdinalIgnoreCase));
			}
			return AdminNavRegistry.AllItems();
		}
	}

	/// <summary>
	/// Keys other than Enter and Escape do nothing here. Normal typing reaches _search through
	/// ValueChanged instead.
	/// </summary>
	private void OnSearchKey(KeyboardEventArgs? args)
	{
		if (args?.Key == "Enter")
		{
			// FirstOrDefault on an empty sequence yields a default tuple whose Item is null, which
			// is why Item is checked before navigating.
			var first = _results.FirstOrDefault();
			if (first.Item != null) Go(first.Item);
		}
		else if (args?.Key == "Escape")
		{
			MudDialog.Cancel();
		}
	}

	/// <summary>
	/// The dialog only reports the chosen Href.
	/// </summary>
	private void Go(AdminNavItem item) => MudDialog.Close(DialogResult.Ok(item.Href));

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MudBlazor.MudDialog>(0);
		builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
		{
			content.OpenElement(2, "div");
			content.AddAttribute(3, "class", "pa-1");

			content.OpenComponent<MudTextField<string>>(4);
			content.AddAttribute(5, "Placeholder", Loc["PaletteSearchHint"]);
			content.AddAttribute(6, "Variant", Variant.Outlined);
			// AutoFocus lets the user type immediately. Immediate updates _search on every
			// keystroke rather than on blur, so the list filters while typing.
			content.AddAttribute(7, "AutoFocus", true);
			content.AddAttribute(8, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKey));
			content.AddAttribute(9, "Immediate", true);
			content.AddAttribute(10, "Value", _search);
			content.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _search = value; }));
			content.CloseComponent();

			content.OpenComponent<MudPaper>(12);
			content.AddAttribute(13, "Elevation", 0);
			content.AddAttribute(14, "Class", "palette-results mt-2 pa-1");
			content.AddAttribute(15, "ChildContent", (RenderFragment)(list =>
			{
				// When nothing matches, a centered localized hint replaces the list.
				if (!_results.Any())
				{
					list.OpenComponent<MudText>(16);
					list.AddAttribute(17, "Typo", Typo.body2);
					list.AddAttribute(18, "Color", Color.Secondary);
					list.AddAttribute(19, "Class", "pa-3 text-center");
					list.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, Loc["PaletteNoMatches"])));
					list.CloseComponent();
				}
				else
				{
					foreach (var (item, group) in _results)
					{
						list.OpenElement(22, "div");
						list.AddAttribute(23, "class", "palette-item");
						// The click lambda captures the per-iteration foreach variable, so each
						// row closes the dialog with its own item.
						list.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(item)));

						list.OpenComponent<MudIcon>(25);
						list.AddAttribute(26, "Icon", item.Icon);
						list.AddAttribute(27, "Size", Size.Small);
						list.AddAttribute(28, "Class", "mr-3");
						list.CloseComponent();

						list.OpenComponent<MudText>(29);
						list.AddAttribute(30, "Typo", Typo.body2);
						list.AddAttribute(31, "Style", "flex:1;");
						list.AddAttribute(32, "ChildContent", (RenderFragment)(text => text.AddContent(33, item.DisplayName(Loc))));
						list.CloseComponent();

						list.OpenComponent<MudText>(34);
						list.AddAttribute(35, "Typo", Typo.caption);
						list.AddAttribute(36, "Color", Color.Secondary);
						list.AddAttribute(37, "ChildContent", (RenderFragment)(text => text.AddContent(38, group.DisplayName(Loc))));
						list.CloseComponent();

						list.CloseElement();
					}
				}
			}));
			content.CloseComponent();

			content.OpenComponent<MudText>(39);
			content.AddAttribute(40, "Typo", Typo.caption);
			content.AddAttribute(41, "Color", Color.Secondary);
			content.AddAttribute(42, "Class", "mt-2");
			content.AddAttribute(43, "ChildContent", (RenderFragment)(text => text.AddContent(44, Loc["PaletteEnterHint"])));
			content.CloseComponent();

			content.CloseElement();
		}));
		builder.CloseComponent();

		// The palette-item styles are emitted after the dialog component, and the hover colour
		// uses a MudBlazor palette CSS variable.
		builder.AddMarkupContent(45, "<style>\n    .palette-item {\n        display: flex;\n        align-items: center;\n        gap: 4px;\n        padding: 8px 12px;\n        border-radius: 8px;\n        cursor: pointer;\n    }\n\n    .palette-item:hover {\n        background: var(--mud-palette-action-default-hover);\n    }\n</style>");
	}
}
