/*
 * Holds every value the setup wizard's steps read and write during one first-run session. That
 * covers the database choice and external PostgreSQL fields, the hostname, the disk list and data
 * paths, network and DNS settings, and the admin credentials. Every property writes its private
 * field through the inherited SetField, so all changes take one path. Per-section Applied flags
 * record which sections are finished, and AllBlocksComplete combines them to gate the final step.
 * The connection preview masks the password rather than showing it.
 */
using BradeTro.Web.Components.Wizard;

namespace BradeTro.Web.Components.Pages.Auth.Wizard;

/// <summary>
/// Scoped state for the unified SetupWizard. Holds inputs (Hostname, CustomDataPath)
/// auto-detected outputs (AutoDetectedIp), config-script progress flags, and the
/// generated admin password.
/// </summary>
public class SetupWizardState : WizardStateBase
{
    // ── DB ──

    private string _dbChoice = "sqlite";
    /// <summary>
    /// Defaults to "sqlite"; BuildConnectionStringPreview treats only the exact value "external" as
    /// the PostgreSQL choice, and any other value gives an empty preview.
    /// </summary>
    public string DbChoice
    {
        get => _dbChoice;
        set => SetField(ref _dbChoice, value);
    }

    private bool _dbApplied;
    public bool DbApplied
    {
        get => _dbApplied;
        set => SetField(ref _dbApplied, value);
    }

    private string _dbInstallStatus = "pending";
    public string DbInstallStatus
    {
        get => _dbInstallStatus;
        set => SetField(ref _dbInstallStatus, value);
    }

    private string _dbInstallMessage = "";
    public string DbInstallMessage
    {
        get => _dbInstallMessage;
        set => SetField(ref _dbInstallMessage, value);
    }

    private string _extHost = "";
    public string ExtHost
    {
        get => _extHost;
        set => SetField(ref _extHost, value);
    }

    /// <summary>
    /// 5432 is the standard PostgreSQL port, kept until the user enters another.
    /// </summary>
    private int _extPort = 5432;
    public int ExtPort
    {
        get => _extPort;
        set => SetField(ref _extPort, value);
    }

    private string _extDatabase = "";
    public string ExtDatabase
    {
        get => _extDatabase;
        set => SetField(ref _extDatabase, value);
    }

    private string _extUsername = "";
    public string ExtUsername
    {
        get => _extUsername;
        set => SetField(ref _extUsername, value);
    }

    private string _extPassword = "";
    public string ExtPassword
    {
        get => _extPassword;
        set => SetField(ref _extPassword, value);
    }

    private bool _extUseSsl;
    public bool ExtUseSsl
    {
        get => _extUseSsl;
        set => SetField(ref _extUseSsl, value);
    }

    /// <summary>
    /// Appended to the preview only when SSL is on and this path is non-empty, so clearing it drops
    /// the RootCertificate part.
    /// </summary>
    private string _extRootCaPath = "/data/certs/rootca.pem";
    public string ExtRootCaPath
    {
        get => _extRootCaPath;
        set => SetField(ref _extRootCaPath, value);
    }

    public enum TestStatus { Idle, Testing, Success, Failed }

    private TestStatus _extTest = TestStatus.Idle;
    public TestStatus ExtTest
    {
        get => _extTest;
        set => SetField(ref _extTest, value);
    }

    private string _extTestMessage = "";
    public string ExtTestMessage
    {
        get => _extTestMessage;
        set => SetField(ref _extTestMessage, value);
    }

    private bool _applying;
    public bool Applying
    {
        get => _applying;
        set => SetField(ref _applying, value);
    }

    /// <summary>
    /// Resets status and message together, so a reset never leaves an old message beside an Idle
    /// status.
    /// </summary>
    public void ClearTest()
    {
        ExtTest = TestStatus.Idle;
        ExtTestMessage = "";
    }

    /// <summary>Masked preview only – frontend cannot compose the real ConnectionString.</summary>
    public string BuildConnectionStringPreview()
    {
        // Example: with "external", host db, port 5432, database apps, user app and SSL on with
        // the default CA path, the result is
        // Host=db;Port=5432;Database=apps;Username=app;Password=***;SslMode=Require;RootCertificate=/data/certs/rootca.pem.
        if (DbChoice != "external") return string.Empty;
        var ssl = ExtUseSsl ? "Require" : "Disable";
        // The password is always written as ***; ExtPassword itself never enters this string.
        var preview = $"Host={ExtHost};Port={ExtPort};Database={ExtDatabase};Username={ExtUsername};Password=***;SslMode={ssl}";
        if (ExtUseSsl && !string.IsNullOrEmpty(ExtRootCaPath))
            preview += $";RootCertificate={ExtRootCaPath}";
        return preview;
    }

    // ── Hostname ──

    private string _hostname = "";
    public string Hostname
    {
        get => _hostname;
        set => SetField(ref _hostname, value);
    }

    private bool _hostnameApplied;
    public bool HostnameApplied
    {
        get => _hostnameApplied;
        set => SetField(ref _hostnameApplied, value);
    }

    private bool _settingHostname;
    public bool SettingHostname
    {
        get => _settingHostname;
        set => SetField(ref _settingHostname, value);
    }

    // ── Data Disk ──

    private List<MelneVex.Platform.Services.Services.StorageDriveInfo> _disks = new();
    public List<MelneVex.Platform.Services.Services.StorageDriveInfo> Disks
    {
        get => _disks;
        set => SetField(ref _disks, value);
    }

    /// <summary>
    /// CustomDataPath defaults to /data while SelectedDataPath starts empty; the two are held in
    /// separate fields.
    /// </summary>
    private string _customDataPath = "/data";
    public string CustomDataPath
    {
        get => _customDataPath;
        set => SetField(ref _customDataPath, value);
    }

    private string _selectedDataPath = "";
    public string SelectedDataPath
    {
        get => _selectedDataPath;
        set => SetField(ref _selectedDataPath, value);
    }

    private bool _dataDiskApplied;
    public bool DataDiskApplied
    {
        get => _dataDiskApplied;
        set => SetField(ref _dataDiskApplied, value);
    }

    private bool _selectingDisk;
    public bool SelectingDisk
    {
        get => _selectingDisk;
        set => SetField(ref _selectingDisk, value);
    }

    // ── Network & DNS ──

    private string _domain = "mylan.test";
    public string Domain
    {
        get => _domain;
        set => SetField(ref _domain, value);
    }

    private string _serverIp = "";
    /// <summary>
    /// The entered address and AutoDetectedIp are stored separately, so either can be read on its
    /// own.
    /// </summary>
    public string ServerIp
    {
        get => _serverIp;
        set => SetField(ref _serverIp, value);
    }

    private string _autoDetectedIp = "";
    public string AutoDetectedIp
    {
        get => _autoDetectedIp;
        set => SetField(ref _autoDetectedIp, value);
    }

    private bool _networkApplied;
    public bool NetworkApplied
    {
        get => _networkApplied;
        set => SetField(ref _networkApplied, value);
    }

    private bool _settingNetwork;
    public bool SettingNetwork
    {
        get => _settingNetwork;
        set => SetField(ref _settingNetwork, value);
    }

    private bool _dnsAcknowledged;
    public bool DnsAcknowledged
    {
        get => _dnsAcknowledged;
        set => SetField(ref _dnsAcknowledged, value);
    }

    // ── Admin (Setup) ──

    private string _generatedPassword = "";
    public string GeneratedPassword
    {
        get => _generatedPassword;
        set => SetField(ref _generatedPassword, value);
    }

    private string _username = "admin";
    public string Username
    {
        get => _username;
        set => SetField(ref _username, value);
    }

    private string _password = "";
    public string Password
    {
        get => _password;
        set => SetField(ref _password, value);
    }

    private bool _loggingIn;
    public bool LoggingIn
    {
        get => _loggingIn;
        set => SetField(ref _loggingIn, value);
    }

    /// <summary>
    /// True only when all four sections have set their Applied flag. AdminStep checks this both to
    /// disable its button and before completing, so any section that never sets its flag blocks
    /// setup.
    /// </summary>
    public bool AllBlocksComplete =>
        DbApplied &&
        HostnameApplied &&
        DataDiskApplied &&
        NetworkApplied;
}
