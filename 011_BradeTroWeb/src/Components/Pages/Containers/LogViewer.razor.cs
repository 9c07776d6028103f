/*
 * Shows one container's log output on an admin-only page, rendering the whole UI by hand through a
 * render tree instead of markup. Initialization resolves a display name; the first render then
 * starts a background task that loads up to 200 history lines and then reads a live stream,
 * appending each line to a shared buffer capped at 10,000 entries. Every change to the buffer,
 * level filter or search text sets a dirty flag, so the filtered view is rebuilt lazily on the
 * next render. Disposing the component cancels the token that the streaming loop reads from.
 */
namespace BradeTro.Web.Components.Pages.Containers;

using System.Linq;
using BradeTro.Web.Services.Portal;
using MelneVex.Platform.Domain.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

[Authorize(Policy = "AdminOnly")]
[Route("/containers/{containerId}/logs")]
public class LogViewer : ComponentBase, IDisposable
{
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ILogger<LogViewer> Logger { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IContainerService ContainerService { get; set; } = default!;

    /// <summary>
    /// Route value from the URL; the lookup at startup accepts either a container ID or a container
    /// name here.
    /// </summary>
    [Parameter] public string ContainerId { get; set; } = "";

    private string _containerName = "";
    /// <summary>
    /// The token from this source is passed to the live stream, and Dispose cancels it so the
    /// streaming loop ends with OperationCanceledException.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// True from the start of StreamLogsAsync until its finally block runs; it drives the
    /// connection dot and suppresses the empty-state message while loading.
    /// </summary>
    private bool _streaming = false;
    private bool _paused = false;
    private bool _autoScroll = true;
    private string _searchText = "";
    /// <summary>
    /// "ALL" disables level filtering; any other value must match LogEntry.Level exactly, so lines
    /// whose level was detected as "" only appear under "ALL".
    /// </summary>
    private string _levelFilter = "ALL";
    private readonly List<LogEntry> _lines = new();

    // Cached filtered list — rebuilt only when lines/filter/search changes
    private List<LogEntry> _filteredLinesCache = new();
    private bool _filterDirty = true;
    private ElementReference _logContainer;
    /// <summary>
    /// Buffer ceiling; older lines are trimmed from the front once the live stream pushes the count
    /// past it.
    /// </summary>
    private const int MaxBufferLines = 10000;

    /// <summary>
    /// SVG path markup handed straight to MudIcon as its Icon value; the other Icon constants work
    /// the same way.
    /// </summary>
    private const string IconArrowBack = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string IconPlay = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>";
    private const string IconPause = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19h4V5H6v14zm8-14v14h4V5h-4z\"/>";
    private const string IconDownload = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>";
    private const string IconCircle = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2z\"/>";

    /// <summary>
    /// Returns the cached list while _filterDirty is false, so repeated renders without a change
    /// cost no filtering; every mutation of _lines, _levelFilter or _searchText must set
    /// _filterDirty or the view goes stale.
    /// </summary>
    private List<LogEntry> _filteredLines
    {
        get
        {
            if (_filterDirty)
            {
                // Both conditions must hold: the level matches (or "ALL"), and the search text is
                // empty or occurs anywhere in the line, ignoring case.
                _filteredLinesCache = _lines.Where(l =>
                    (_levelFilter == "ALL" || l.Level == _levelFilter) &&
                    (string.IsNullOrEmpty(_searchText) || l.Text.Contains(_searchText, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                _filterDirty = false;
            }
            return _filteredLinesCache;
        }
    }

    /// <summary>
    /// IsHistory marks lines from the initial fetch, which the log area draws at reduced opacity.
    /// </summary>
    private record LogEntry(string Text, string Level, bool IsHistory);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // Loc values are used here as the page's title text.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, Loc["LogViewerPageTitle"])));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(2);
        builder.AddComponentParameter(3, "Row", true);
        builder.AddComponentParameter(4, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(5, "Class", "mb-3");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderBackLink);
        builder.CloseComponent();

        builder.OpenElement(7, "div");
        // Fixed-height column so that only the log area between toolbar and status bar scrolls.
        builder.AddAttribute(8, "style", "display:flex; flex-direction:column; height:calc(100vh - 160px);");
        RenderToolbar(builder);
        RenderLogArea(builder);
        RenderStatusBar(builder);
        builder.CloseElement();

        // Defines the classes chosen per level in RenderLogArea and the highlight span produced by
        // HighlightSearch.
        builder.AddMarkupContent(9,
            "<style>\n" +
            "    .log-error { color: #f44747; }\n" +
            "    .log-warn { color: #cca700; }\n" +
            "    .log-info { color: #608b4e; }\n" +
            "    .search-highlight { background-color: #613214; color: #f44747; border-radius: 2px; padding: 0 2px; }\n" +
            "</style>");
    }

    private void RenderBackLink(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudLink>(0);
        builder.AddComponentParameter(1, "Href", "/admin/apps");
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "Underline", Underline.Hover);
        builder.AddComponentParameter(4, "Class", "d-inline-flex align-items-center");
        builder.AddComponentParameter(5, "Style", "font-size:14px;");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(link =>
        {
            link.OpenComponent<MudIcon>(0);
            link.AddComponentParameter(1, "Icon", IconArrowBack);
            link.AddComponentParameter(2, "Size", Size.Small);
            link.AddComponentParameter(3, "Class", "mr-1");
            link.CloseComponent();
            link.AddContent(4, Loc["BackToInstalledApps"]);
        }));
        builder.CloseComponent();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex; align-items:center; gap:8px; padding:8px 0; flex-wrap:wrap;");

        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.h6);
        builder.AddComponentParameter(4, "Style", "margin-right:8px;");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, Loc["LogViewerContainer", _containerName])));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(6);
        builder.AddComponentParameter(7, "Variant", Variant.Outlined);
        builder.AddComponentParameter(8, "Size", Size.Small);
        // Warning colour signals that incoming lines are currently being dropped.
        builder.AddComponentParameter(9, "Color", _paused ? Color.Warning : Color.Primary);
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePause));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(button =>
        {
            button.OpenComponent<MudIcon>(0);
            button.AddComponentParameter(1, "Icon", _paused ? IconPlay : IconPause);
            button.AddComponentParameter(2, "Size", Size.Small);
            button.CloseComponent();
            button.OpenElement(3, "span");
            button.AddContent(4, _paused ? Loc["LogViewerResume"] : Loc["LogViewerPause"]);
            button.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(12);
        builder.AddComponentParameter(13, "Variant", Variant.Outlined);
        builder.AddComponentParameter(14, "Size", Size.Small);
        builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearLines));
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(button => button.AddContent(0, Loc["LogViewerClear"])));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(17);
        builder.AddComponentParameter(18, "Variant", Variant.Outlined);
        builder.AddComponentParameter(19, "Size", Size.Small);
        builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadLogs));
        // Enabled by the total buffer, not by the filtered view, matching what DownloadLogs
        // writes.
        builder.AddComponentParameter(21, "Disabled", _lines.Count == 0);
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(button =>
        {
            button.OpenComponent<MudIcon>(0);
            button.AddComponentParameter(1, "Icon", IconDownload);
            button.AddComponentParameter(2, "Size", Size.Small);
            button.CloseComponent();
            button.AddContent(3, Loc["LogViewerDownload"]);
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(23, "<div style=\"flex-grow:1;\"></div>");

        builder.OpenComponent<MudTextField<string>>(24);
        builder.AddComponentParameter(25, "Label", Loc["Search"]);
        builder.AddComponentParameter(26, "Variant", Variant.Outlined);
        builder.AddComponentParameter(27, "Size", Size.Small);
        builder.AddComponentParameter(28, "Style", "width:200px;");
        builder.AddComponentParameter(29, "Clearable", true);
        builder.AddComponentParameter(30, "Value", _searchText);
        // Each change replaces _searchText and marks the filter dirty; the event callback then
        // re-renders with the new matches.
        builder.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSearchChanged));
        builder.CloseComponent();

        builder.OpenComponent<MudButtonGroup>(32);
        builder.AddComponentParameter(33, "Variant", Variant.Outlined);
        builder.AddComponentParameter(34, "Size", Size.Small);
        builder.AddComponentParameter(35, "Style", "margin-left:8px;");
        builder.AddAttribute(36, "ChildContent", (RenderFragment)(group =>
        {
            RenderLevelButton(group, 0, "ALL", Loc["All"], Color.Primary, SetLevelAll);
            RenderLevelButton(group, 1, "INFO", "INFO", Color.Info, SetLevelInfo);
            RenderLevelButton(group, 2, "WARN", "WARN", Color.Warning, SetLevelWarn);
            RenderLevelButton(group, 3, "ERROR", "ERROR", Color.Error, SetLevelError);
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws one filter button, coloured with activeColor only while it is the selected level.
    /// </summary>
    private void RenderLevelButton(RenderTreeBuilder builder, int sequence, string level, string label, Color activeColor, Action onClick)
    {
        // A region gives each button its own sequence-number space, so the fixed numbers 0–3
        // inside it don't clash across the four calls, which differ only by the outer sequence.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Color", _levelFilter == level ? activeColor : Color.Default);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(button => button.AddContent(0, label)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderLogArea(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "log-viewer-container");
        builder.AddAttribute(2, "style",
            "flex:1; overflow-y:auto; background-color:#1e1e1e; color:#d4d4d4; " +
            "font-family:'Cascadia Code','Fira Code','Consolas',monospace; font-size:13px; line-height:1.5; " +
            "padding:8px 12px; border-radius:4px; margin:0; white-space:pre-wrap; word-break:break-all;");
        builder.AddElementReferenceCapture(3, reference => _logContainer = reference);

        // The "no logs" message shows only when idle and empty; while the stream is running an
        // empty buffer just renders an empty area.
        if (_lines.Count == 0 && !_streaming)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "color:gray; text-align:center; padding:20px;");
            builder.AddContent(6, Loc["LogViewerNoLogs"]);
            builder.CloseElement();
        }
        else
        {
            // Enumerating _filteredLines rebuilds the cache here if anything changed since the
            // last render.
            foreach (var entry in _filteredLines)
            {
                // Maps detected levels to the CSS classes defined in BuildRenderTree; lines with
                // no level get no colour class.
                var cssClass = entry.Level switch
                {
                    "ERROR" => "log-error",
                    "WARN" => "log-warn",
                    "INFO" => "log-info",
                    _ => ""
                };

                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", cssClass);
                builder.AddAttribute(9, "style", entry.IsHistory ? "opacity:0.6;" : "");
                // The match test uses the raw text, while HighlightSearch searches the
                // HTML-encoded text, so a match there can still come back unhighlighted.
                if (!string.IsNullOrEmpty(_searchText) && entry.Text.Contains(_searchText, StringComparison.OrdinalIgnoreCase))
                {
                    // Different sequence numbers for the markup and plain-text branches let the
                    // diff tell the two content kinds apart.
                    builder.AddContent(10, HighlightSearch(entry.Text));
                }
                else
                {
                    builder.AddContent(11, entry.Text);
                }
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void RenderStatusBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex; align-items:center; gap:16px; padding:4px 0; font-size:12px; color:gray;");

        builder.OpenElement(2, "span");
        // Counts every buffered line, not just the filtered ones; "N0" adds group separators, for
        // example 10000 shows as "10,000" in an English culture.
        builder.AddContent(3, Loc["LogViewerLines", _lines.Count.ToString("N0")]);
        builder.CloseElement();
        builder.AddMarkupContent(4, "<span>|</span>");

        builder.OpenComponent<MudCheckBox<bool>>(5);
        builder.AddComponentParameter(6, "Label", Loc["LogViewerAutoScroll"]);
        builder.AddComponentParameter(7, "Size", Size.Small);
        builder.AddComponentParameter(8, "Value", _autoScroll);
        // Only the flag changes; it is read after each render and after each streamed line.
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _autoScroll = value));
        builder.CloseComponent();

        builder.OpenComponent<MudIcon>(10);
        builder.AddComponentParameter(11, "Icon", IconCircle);
        builder.AddComponentParameter(12, "Size", Size.Small);
        // Green while the stream task is active, default colour once it has ended for any reason.
        builder.AddComponentParameter(13, "Color", _streaming ? Color.Success : Color.Default);
        builder.AddComponentParameter(14, "Title", _streaming ? Loc["LogViewerConnected"] : Loc["LogViewerDisconnected"]);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void OnSearchChanged(string value)
    {
        _searchText = value;
        _filterDirty = true;
    }

    private void SetLevelFilter(string level)
    {
        _levelFilter = level;
        _filterDirty = true;
    }

    private void SetLevelAll() => SetLevelFilter("ALL");
    private void SetLevelInfo() => SetLevelFilter("INFO");
    private void SetLevelWarn() => SetLevelFilter("WARN");
    private void SetLevelError() => SetLevelFilter("ERROR");

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Get container name from ID
            var containers = await ContainerService.GetContainersAsync(all: true);
            // Matches on either ID or name so both URL forms work; the first match wins.
            var container = containers.FirstOrDefault(c => c.ContainerId == ContainerId || c.Name == ContainerId);
            // Falls back to the raw route value when nothing matches, so the toolbar heading and
            // download file name always have text.
            _containerName = container?.Name ?? ContainerId;
        }
        catch (Exception ex)
        {
            // A failed lookup is only logged; the page still streams logs using the ID as the
            // name.
            Logger?.LogWarning(ex, "[LogViewer] Failed to resolve container name for {ContainerId}, using ID as fallback", ContainerId);
            _containerName = ContainerId;
        }
    }

    /// <summary>
    /// Runs after every render, so with auto-scroll on, each re-render (including filter and search
    /// changes) also scrolls to the bottom.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Don't await — let StreamLogsAsync run independently so the
            // render pipeline can flush first and display the loading UI.
            _ = StreamLogsAsync();
        }
        // On the first render this scroll may run before the page's script is available;
        // ScrollToBottom swallows that failure.
        if (_autoScroll)
        {
            await ScrollToBottom();
        }
    }

    private async Task StreamLogsAsync()
    {
        // Set before the first await so the connection indicator shows as connected on the next
        // render.
        _streaming = true;
        // Initial render complete — show loading UI immediately
        await InvokeAsync(StateHasChanged);

        try
        {
            // Fetch recent logs (non-streaming)
            var recentLogs = await ContainerService.GetContainerLogsListAsync(ContainerId, 200);

            foreach (var line in recentLogs)
            {
                // Level is detected once per line at intake and stored, so filtering never
                // re-parses text.
                var level = DetectLevel(line);
                _lines.Add(new LogEntry(line, level, IsHistory: true));
            }

            _filterDirty = true;
            // History is rendered before waiting on the live stream, which may not yield a line
            // for a long time.
            await InvokeAsync(StateHasChanged);

            // Stream new logs continuously
            await foreach (var line in ContainerService.StreamContainerLogsAsync(ContainerId, _cts.Token))
            {
                // While paused, incoming lines are read and discarded, not queued; resuming does
                // not bring them back.
                if (_paused) continue;

                var level = DetectLevel(line);
                _lines.Add(new LogEntry(line, level, IsHistory: false));

                // Cap buffer
                if (_lines.Count > MaxBufferLines)
                {
                    // Trims from the oldest end; for example at 10,001 lines one line is removed,
                    // leaving exactly 10,000, which can drop history lines first.
                    _lines.RemoveRange(0, _lines.Count - MaxBufferLines);
                }

                _filterDirty = true;
                // One re-render per received line, so a fast stream triggers many renders and
                // filter rebuilds.
                await InvokeAsync(StateHasChanged);

                if (_autoScroll)
                {
                    await ScrollToBottom();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal — user navigated away or disposed
        }
        catch (Exception ex)
        {
            // The failure is shown inline as an ERROR entry, so it stays visible under the ERROR
            // filter and is included in downloads.
            _lines.Add(new LogEntry($"[error] {ex.Message}", "ERROR", IsHistory: false));
            _filterDirty = true;
            await InvokeAsync(StateHasChanged);
        }
        finally
        {
            // Runs on every exit, including cancellation, switching the indicator to disconnected
            // and allowing the empty-state message again.
            _streaming = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Classifies a line by substring after upper-casing, checked in order ERROR, WARN, INFO; the
    /// first hit wins. For example, "Warning: retry after error" contains both WARN and ERROR and
    /// becomes "ERROR". Substrings also match inside words, so "INFORMATION" counts as INFO.
    /// </summary>
    private static string DetectLevel(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var upper = text.ToUpperInvariant();
        if (upper.Contains("[ERR]") || upper.Contains("ERROR") || upper.Contains("FATAL") || upper.Contains("CRITICAL"))
            return "ERROR";
        if (upper.Contains("[WRN]") || upper.Contains("WARN"))
            return "WARN";
        if (upper.Contains("[INF]") || upper.Contains("INFO") || upper.Contains("[INFO]"))
            return "INFO";
        // Lines with no keyword get "", which renders uncoloured and is hidden by every level
        // filter except "ALL".
        return "";
    }

    private void TogglePause()
    {
        // Only gates intake in the streaming loop; the stream itself stays open while paused.
        _paused = !_paused;
    }

    private void ClearLines()
    {
        // Removes history and live lines alike; the stream keeps appending afterwards.
        _lines.Clear();
        _filterDirty = true;
    }

    private async Task DownloadLogs()
    {
        // Writes every buffered line regardless of the current filter or search, joined with "\n"
        // and without a trailing newline.
        var content = string.Join("\n", _lines.Select(l => l.Text));
        // Name is the container name plus a UTC timestamp in yyyyMMdd-HHmmss form with a .log
        // extension.
        var fileName = $"{_containerName}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.log";
        // Calls a page-level JavaScript function by name with the file name, MIME type and text
        // content.
        await JS.InvokeVoidAsync("downloadFile", fileName, "text/plain", content);
    }

    /// <summary>
    /// Called both after renders and after each streamed line; interop failures are logged at debug
    /// level and ignored so they never break streaming.
    /// </summary>
    private async Task ScrollToBottom()
    {
        try
        {
            await JS.InvokeVoidAsync("logViewer.scrollToBottom");
        }
        catch (Exception ex)
        {
            // JS may not be ready yet
            Logger?.LogDebug(ex, "[LogViewer] JS interop not ready yet");
        }
    }

    /// <summary>
    /// Returns the line as HTML-encoded markup with only the first case-insensitive match wrapped
    /// in a highlight span. Both text and search term are encoded before searching, so indices
    /// refer to the encoded string; for example, searching "a&amp;b" looks for "a&amp;amp;b".
    /// </summary>
    private MarkupString HighlightSearch(string text)
    {
        if (string.IsNullOrEmpty(_searchText))
            return new MarkupString(System.Net.WebUtility.HtmlEncode(text));

        var encoded = System.Net.WebUtility.HtmlEncode(text);
        var encodedSearch = System.Net.WebUtility.HtmlEncode(_searchText);
        var idx = encoded.IndexOf(encodedSearch, StringComparison.OrdinalIgnoreCase);
        // If the encoded term is not found, the encoded text is returned without a highlight.
        if (idx < 0)
            return new MarkupString(encoded);

        // Splits around the match; the slice at idx keeps the line's original casing rather than
        // the search term's.
        var result = encoded.Substring(0, idx)
            + "<span class=\"search-highlight\">"
            + encoded.Substring(idx, encodedSearch.Length)
            + "</span>"
            + encoded.Substring(idx + encodedSearch.Length);
        return new MarkupString(result);
    }

    public void Dispose()
    {
        // Cancelling ends the awaited stream enumeration; the loop's catch then treats the
        // resulting OperationCanceledException as a normal stop.
        _cts.Cancel();
        _cts.Dispose();
    }
}
