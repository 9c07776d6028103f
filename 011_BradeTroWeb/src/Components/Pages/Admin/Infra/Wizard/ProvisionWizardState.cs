/*
 * Holds the data the provisioning wizard's steps share: the service's type, display name, port,
 * image, volume path and admin password, plus apply progress, apply error and saved endpoint. Each
 * property keeps a private backing field, and every setter goes through the base class's SetField
 * with that field.
 */
using BradeTro.Web.Components.Wizard;

namespace BradeTro.Web.Components.Pages.Admin.Infra.Wizard;

public sealed class ProvisionWizardState : WizardStateBase
{
    private string _serviceType = "";
    public string ServiceType
    {
        get => _serviceType;
        set => SetField(ref _serviceType, value);
    }

    private string _displayName = "";
    public string DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value);
    }

    private int _defaultPort;
    public int DefaultPort
    {
        get => _defaultPort;
        set => SetField(ref _defaultPort, value);
    }

    private string _imageRef = "";
    public string ImageRef
    {
        get => _imageRef;
        set => SetField(ref _imageRef, value);
    }

    private string _volumePath = "";
    public string VolumePath
    {
        get => _volumePath;
        set => SetField(ref _volumePath, value);
    }

    /// <summary>
    /// Starts empty. The credentials step fills it with a generated value while it is blank.
    /// </summary>
    private string _adminPassword = "";
    public string AdminPassword
    {
        get => _adminPassword;
        set => SetField(ref _adminPassword, value);
    }

    private bool _applying;
    public bool Applying
    {
        get => _applying;
        set => SetField(ref _applying, value);
    }

    /// <summary>
    /// Null means there is no apply error. This is separate from the base class's LastError, which
    /// is what the credentials step displays.
    /// </summary>
    private string? _applyError;
    public string? ApplyError
    {
        get => _applyError;
        set => SetField(ref _applyError, value);
    }

    private string? _savedEndpoint;
    public string? SavedEndpoint
    {
        get => _savedEndpoint;
        set => SetField(ref _savedEndpoint, value);
    }
}
