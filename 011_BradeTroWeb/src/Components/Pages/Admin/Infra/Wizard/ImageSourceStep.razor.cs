/*
 * Lets the operator pick a container image for the wizard, either from the tags already on the
 * host or as a typed reference. LoadLocalImagesAsync asks the Docker runtime service for images,
 * builds a sorted tag list and checks whether the recommended image for State.ServiceType is among
 * them. Entering the step, the first render and the refresh button all reload and, when
 * State.ImageRef is empty, preselect that image. ValidateAsync turns a custom choice into the
 * trimmed typed reference.
 */
using MelneVex.Platform.Services.Container;
using BradeTro.Web.Components.Wizard;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.Infra.Wizard;

/// <summary>
/// Step 1: choose the container image. The user picks one of the images
/// available locally, or enters a custom image reference.
/// </summary>
public partial class ImageSourceStep : ComponentBase, IWizardStep
{
    [Parameter, EditorRequired] public ProvisionWizardState State { get; set; } = new();
    [Parameter] public ILocalizationService Loc { get; set; } = default!;

    [Inject] private IDockerRuntimeService Docker { get; set; } = default!;

    private List<string> _localTags = new();
    private bool _loading;
    private string _recommendedTag = "";
    private bool _recommendedPresent;
    private string _customRef = "";
    /// <summary>
    /// Value of the custom entry in the select; while State.ImageRef holds it, the real reference
    /// sits in _customRef until ValidateAsync copies it over.
    /// </summary>
    private const string CustomSentinel = ":__custom__";

    public string Title => Loc["InfraProvisionStepImage"];
    public string Description => Loc["InfraProvisionImageHelp"];
    public bool IsValid
    {
        get
        {
            if (State.ImageRef == CustomSentinel)
            {
                return !string.IsNullOrWhiteSpace(_customRef);
            }
            return !string.IsNullOrWhiteSpace(State.ImageRef) && State.ImageRef != CustomSentinel;
        }
    }

    public async Task<bool> OnEnterAsync()
    {
        await LoadLocalImagesAsync();
        if (string.IsNullOrWhiteSpace(State.ImageRef) && _recommendedPresent)
        {
            // Pre-select a usable local match so the user can hit “Next”.
            State.ImageRef = _recommendedTag;
        }
        return true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The empty-ImageRef check keeps a choice already made when the step is shown again.
            await LoadLocalImagesAsync();
            if (string.IsNullOrWhiteSpace(State.ImageRef) && _recommendedPresent)
            {
                State.ImageRef = _recommendedTag;
            }
        }
    }

    private async Task RefreshLocalImagesAsync()
    {
        await LoadLocalImagesAsync();
        if (string.IsNullOrWhiteSpace(State.ImageRef) && _recommendedPresent)
        {
            State.ImageRef = _recommendedTag;
        }
    }

    public Task<bool> OnLeaveAsync() => Task.FromResult(true);

    public Task<bool> ValidateAsync()
    {
        if (State.ImageRef == CustomSentinel)
        {
            if (string.IsNullOrWhiteSpace(_customRef))
            {
                State.LastError = Loc["InfraProvisionImageCustomRequired"];
                return Task.FromResult(false);
            }
            // The sentinel is replaced, so IsValid then checks the real reference: "  myrepo/pg:1
            // " becomes "myrepo/pg:1".
            State.ImageRef = _customRef.Trim();
        }
        return Task.FromResult(IsValid);
    }

    private string RecommendedImageRef()
    {
        // Unknown service types give an empty string, which turns off the recommendation and both
        // alerts.
        return State.ServiceType switch
        {
            "postgres" => "postgres:16-alpine",
            "redis" => "redis:7-alpine",
            "minio" => "minio/minio:latest",
            "nats" => "nats:2.10-alpine",
            _ => "",
        };
    }

    private async Task LoadLocalImagesAsync()
    {
        _loading = true;
        // Renders once with _loading set, so the select and refresh button are disabled and the
        // progress bar shows during the await.
        StateHasChanged();
        try
        {
            _recommendedTag = RecommendedImageRef();
            var images = await Docker.ListImagesAsync(null, default);
            _localTags = images
                .SelectMany(s => s.RepoTags ?? new List<string>())
                .Where(t => !string.IsNullOrEmpty(t) && !t.Contains("<none>", StringComparison.Ordinal)
                            && !t.StartsWith("sha256:", StringComparison.Ordinal))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Needs a whole-tag match ignoring case: for "redis", "REDIS:7-alpine" counts but
            // "redis:7" does not.
            _recommendedPresent = !string.IsNullOrEmpty(_recommendedTag)
                && _localTags.Contains(_recommendedTag, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // On any error the list is empty, so the select offers only the disabled "none local"
            // entry and the custom option.
            _localTags = new();
            _recommendedPresent = false;
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }
}
