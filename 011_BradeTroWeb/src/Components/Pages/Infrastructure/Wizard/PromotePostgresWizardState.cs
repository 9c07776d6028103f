/*
 * Holds everything the four promote wizard steps read and write. One instance is shared by the
 * page and by every step component it renders. Each public property wraps a private field, and
 * every setter goes through SetField from WizardStateBase, so all changes follow the same path.
 */
namespace BradeTro.Web.Components.Pages.Infrastructure.Wizard;

using BradeTro.Web.Components.Wizard;
using MelneVex.Platform.Services.Services;

public class PromotePostgresWizardState : WizardStateBase
{
    private ControlPlaneBackendInfo? _currentBackend;
    /// <summary>
    /// The size is kept as display text and starts as a placeholder. LoadingBackend starts true and
    /// CurrentBackend starts null.
    /// </summary>
    private string _sqliteFileSize = "(loading)";
    private bool _loadingBackend = true;

    // Backup step
    private bool _downloading;
    private string? _downloadedFileName;
    private long _downloadedBytes;

    // Target step
    private string _tgtHost = "";
    /// <summary>
    /// The port defaults to 5432, the standard PostgreSQL port. SSL starts off, and the root CA
    /// path starts preset.
    /// </summary>
    private int _tgtPort = 5432;
    private string _tgtDatabase = "";
    private string _tgtUsername = "";
    private string _tgtPassword = "";
    private bool _tgtUseSsl;
    private string _tgtRootCaPath = "/data/certs/rootca.pem";
    /// <summary>
    /// The connection test starts Idle with an empty message; ClearTest restores exactly this pair.
    /// </summary>
    private TestStatus _tgtTest = TestStatus.Idle;
    private string _tgtTestMessage = "";

    // Promote step
    private bool _promoting;
    private string? _promoteErrorMessage;
    private PromoteStepResult? _promoteResult;

    // Verify step
    private VerifyStatus _verify = VerifyStatus.Waiting;
    private string? _verifyErrorMessage;

    public ControlPlaneBackendInfo? CurrentBackend
    {
        get => _currentBackend;
        set => SetField(ref _currentBackend, value);
    }
    public string SqliteFileSize { get => _sqliteFileSize; set => SetField(ref _sqliteFileSize, value); }
    public bool LoadingBackend { get => _loadingBackend; set => SetField(ref _loadingBackend, value); }

    public bool Downloading { get => _downloading; set => SetField(ref _downloading, value); }
    public string? DownloadedFileName { get => _downloadedFileName; set => SetField(ref _downloadedFileName, value); }
    public long DownloadedBytes { get => _downloadedBytes; set => SetField(ref _downloadedBytes, value); }

    public string TgtHost { get => _tgtHost; set => SetField(ref _tgtHost, value); }
    public int TgtPort { get => _tgtPort; set => SetField(ref _tgtPort, value); }
    public string TgtDatabase { get => _tgtDatabase; set => SetField(ref _tgtDatabase, value); }
    public string TgtUsername { get => _tgtUsername; set => SetField(ref _tgtUsername, value); }
    public string TgtPassword { get => _tgtPassword; set => SetField(ref _tgtPassword, value); }
    public bool TgtUseSsl { get => _tgtUseSsl; set => SetField(ref _tgtUseSsl, value); }
    public string TgtRootCaPath { get => _tgtRootCaPath; set => SetField(ref _tgtRootCaPath, value); }
    public TestStatus TgtTest { get => _tgtTest; set => SetField(ref _tgtTest, value); }
    public string TgtTestMessage { get => _tgtTestMessage; set => SetField(ref _tgtTestMessage, value); }

    public bool Promoting { get => _promoting; set => SetField(ref _promoting, value); }
    public string? PromoteErrorMessage { get => _promoteErrorMessage; set => SetField(ref _promoteErrorMessage, value); }
    public PromoteStepResult? PromoteResult { get => _promoteResult; set => SetField(ref _promoteResult, value); }

    public VerifyStatus Verify { get => _verify; set => SetField(ref _verify, value); }
    public string? VerifyErrorMessage { get => _verifyErrorMessage; set => SetField(ref _verifyErrorMessage, value); }

    /// <summary>
    /// Resets the test status and message together, so neither is left over from an earlier test.
    /// </summary>
    public void ClearTest()
    {
        TgtTest = TestStatus.Idle;
        TgtTestMessage = "";
    }

    /// <summary>
    /// A plain holder for the outcome of a promote attempt. All members are settable and
    /// unvalidated, and every string may be null.
    /// </summary>
    public class PromoteStepResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
        public string? Source { get; set; }
        public string? Target { get; set; }
    }

    public enum TestStatus { Idle, Testing, Success, Failed }
    public enum VerifyStatus { Waiting, Success, Failed }
}
