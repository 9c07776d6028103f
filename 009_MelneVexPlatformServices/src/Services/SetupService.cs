/*
 * Runs the host's first-time setup as a fixed sequence of named steps. It first writes the given
 * address and domain into apps.json so that later steps can read them back from disk.
 * RunSetupAsync walks the step list, hands each name to a private step method, and stops at the
 * first step that returns false or throws. Progress goes to the caller's callback while _status is
 * updated in place, so GetStatus shows the live step during a run.
 */
using System.Net;
using System.Text.Json;
using MelneVex.Platform.Services.Models;

namespace MelneVex.Platform.Services.Services;

public class SetupService
{
    private readonly string _agentHome;
    private readonly string _appsRoot;

    public SetupService(string agentHome, string appsRoot)
    {
        _agentHome = agentHome;
        _appsRoot = appsRoot;
    }

    /// <summary>
    /// Replaced with a fresh object at the start of each run; before any run it reports an idle
    /// state with zero steps.
    /// </summary>
    private SetupStatus _status = new();

    /// <summary>
    /// Returns the same instance the running setup changes, not a snapshot, so readers see its
    /// fields change while steps run.
    /// </summary>
    public SetupStatus GetStatus() => _status;

    public async Task<SetupResult> RunSetupAsync(
        string adminPassword,
        string nasIp,
        string domain,
        string certPassword,
        Action<string> progressCallback)
    {
        // Save system config first
        var appsConfigPath = Path.Combine(_agentHome, "apps", "_core", "config", "apps.json");
        // These lines run before the try block, so a failure loading or saving apps.json reaches
        // the caller and _status keeps its previous value.
        var appsConfig = ConfigLoader.Load(appsConfigPath);
        appsConfig.System.NasIp = nasIp;
        appsConfig.System.Domain = domain;
        ConfigLoader.Save(appsConfigPath, appsConfig);

        _status = new SetupStatus
        {
            IsRunning = true,
            CurrentStep = 0,
            TotalSteps = 7
        };

        // The names must match the switch cases below exactly, since a name without a case falls
        // to the default arm and fails. TotalSteps is set separately and must stay equal to this
        // list's length.
        var steps = new List<string>
        {
            "Verifying Docker",
            "Installing dnsmasq",
            "Creating directory structure",
            "Configuring dnsmasq",
            "Configuring MelneVex Agent",
            "Generating SSL certificates",
            "Deploying containers"
        };

        try
        {
            for (int i = 0; i < steps.Count; i++)
            {
                _status.CurrentStep = i + 1;
                _status.CurrentStepName = steps[i];
                // Example: the third pass (i = 2) reports "[3/7] Creating directory structure...",
                // and CurrentStep is one-based to match.
                progressCallback($"[{i + 1}/{steps.Count}] {steps[i]}...");

                bool success = steps[i] switch
                {
                    "Verifying Docker" => await VerifyDockerAsync(progressCallback),
                    "Installing dnsmasq" => await InstallDnsmasqAsync(progressCallback),
                    "Creating directory structure" => await CreateDirectoriesAsync(progressCallback),
                    "Configuring dnsmasq" => await ConfigureDnsMasqAsync(progressCallback),
                    "Configuring MelneVex Agent" => await ConfigureAgentAsync(adminPassword, progressCallback),
                    "Generating SSL certificates" => await GenerateCertificatesAsync(progressCallback),
                    "Deploying containers" => await DeployContainersAsync(adminPassword, progressCallback),
                    _ => false
                };

                // The first failing step ends the run, so later steps never start and
                // CompletedSteps holds only the steps before it.
                if (!success)
                {
                    _status.IsRunning = false;
                    _status.IsComplete = false;
                    _status.Error = $"Step '{steps[i]}' failed";
                    return new SetupResult { Success = false, Error = _status.Error };
                }

                _status.CompletedSteps.Add(steps[i]);
            }

            _status.IsRunning = false;
            _status.IsComplete = true;
            progressCallback("[OK] Setup completed successfully!");
            return new SetupResult { Success = true };
        }
        catch (Exception ex)
        {
            // An exception from any step ends the run with its message as the error; IsComplete
            // stays false from the fresh status object.
            _status.IsRunning = false;
            _status.Error = ex.Message;
            return new SetupResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Fails only if the call throws or the returned text contains the lowercase word "error".
    /// BashExecutor returns stderr whenever it has text, so a silent command such as mkdir -p
    /// counts as success.
    /// </summary>
    private async Task<bool> RunBashAsync(string command, Action<string>? progressCallback = null)
    {
        try
        {
            progressCallback?.Invoke("  $ " + command);
            var output = await BashExecutor.RunAsync(command);
            if (!string.IsNullOrEmpty(output))
                progressCallback?.Invoke("  " + output);
            return !output.Contains("error");
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> VerifyDockerAsync(Action<string> progressCallback)
    {
        progressCallback?.Invoke("  Checking Docker...");
        // When docker is absent, command -v prints nothing and exits non-zero, so the && skips the
        // version call and the output stays empty.
        var output = await BashExecutor.RunAsync("command -v docker && docker --version");
        if (!string.IsNullOrEmpty(output) && !output.Contains("not found"))
        {
            progressCallback?.Invoke("  Docker is available");
            return true;
        }
        progressCallback?.Invoke("  Docker not found, please install Docker on the host first");
        return false;
    }

    private async Task<bool> InstallDnsmasqAsync(Action<string> progressCallback)
    {
        progressCallback?.Invoke("  Checking dnsmasq...");
        var output = await BashExecutor.RunAsync("command -v dnsmasq");
        if (string.IsNullOrEmpty(output) || output.Contains("not found"))
        {
            progressCallback?.Invoke("  dnsmasq not found. Please run bootstrap.sh first.");
            return false;
        }
        progressCallback?.Invoke("  dnsmasq already installed");
        return true;
    }

    private async Task<bool> CreateDirectoriesAsync(Action<string> progressCallback)
    {
        var agentDirs = new[]
        {
            "app/common/dnsmasq/data",
            "app/common/dnsmasq/logs",
            "app/common/certs",
            "apps/_core/agent",
            "apps/_core/config",
        };
        foreach (var dir in agentDirs)
        {
            var fullPath = Path.Combine(_agentHome, dir);
            // Single quotes keep spaces and shell characters in the path literal; each embedded
            // quote is closed, escaped and reopened, so /srv/a'b becomes '/srv/a'\''b'.
            await RunBashAsync($"mkdir -p '{fullPath.Replace("'", "'\\''")}'", progressCallback);
        }
        return true;
    }

    private async Task<bool> ConfigureDnsMasqAsync(Action<string> progressCallback)
    {
        var configPath = Path.Combine(_agentHome, "apps", "_core", "config", "apps.json");
        var appsConfig = ConfigLoader.Load(configPath);
        var domain = appsConfig.System.Domain;
        var nasIp = appsConfig.System.NasIp;

        // CheckHostName accepts only a plain DNS name, so IP literals and text with spaces or
        // newlines are rejected before being placed into config lines.
        if (string.IsNullOrEmpty(domain) || Uri.CheckHostName(domain) != UriHostNameType.Dns)
        {
            progressCallback?.Invoke("  Invalid domain name for dnsmasq");
            return false;
        }
        if (string.IsNullOrEmpty(nasIp) || !IPAddress.TryParse(nasIp, out var nasAddress))
        {
            progressCallback?.Invoke("  Invalid NAS IP address for dnsmasq");
            return false;
        }
        // Writes the parsed address's canonical text rather than the raw input.
        nasIp = nasAddress.ToString();

        var conf = Path.Combine(_agentHome, "app/common/dnsmasq/dnsmasq.conf");
        // dnsmasq listens only on loopback port 53 and forwards unknown names to two public
        // resolvers. It keeps the local domain from being forwarded and answers names under the
        // domain with the host address.
        var config = $"interface=lo\nbind-interfaces\nport=53\ndomain-needed\nbogus-priv\nserver=8.8.8.8\nserver=1.1.1.1\nlocal=/{domain}/\ndomain={domain}\nexpand-hosts\naddress=/.{domain}/{nasIp}\ncache-size=1000\ndns-forward-max=150\n";
        await File.WriteAllTextAsync(conf, config);
        progressCallback?.Invoke($"  dnsmasq.conf created at {conf}");
        return true;
    }

    private async Task<bool> ConfigureAgentAsync(string adminPassword, Action<string> progressCallback)
    {
        var configDir = Path.Combine(_agentHome, "apps/_core/config");
        // Creating the folder here lets this step write its file without relying on the directory
        // step.
        Directory.CreateDirectory(configDir);
        var configFile = Path.Combine(configDir, "apps.json");

        var appsConfigPath = Path.Combine(_agentHome, "apps", "_core", "config", "apps.json");
        var appsConfig = ConfigLoader.Load(appsConfigPath);
        var domain = appsConfig.System.Domain;
        var nasIp = appsConfig.System.NasIp;

        // Overwrites apps.json with this fixed template, so other settings saved there earlier are
        // replaced. Serialize quotes and escapes both values and turns null into a JSON null.
        var config = $$"""
{
  "agent": {
    "listenUrl": "http://127.0.0.1:4999",
    "log": {
      "retentionDays": 7,
      "path": "./logs"
    }
  },
  "system": {
    "nasIp": {{JsonSerializer.Serialize(nasIp)}},
    "domain": {{JsonSerializer.Serialize(domain)}}
  }
}

""";
        await File.WriteAllTextAsync(configFile, config);
        progressCallback?.Invoke("  apps.json created");
        return true;
    }

    private async Task<bool> GenerateCertificatesAsync(Action<string> progressCallback)
    {
        progressCallback?.Invoke("  Certificates not required for internal setup");
        await Task.Delay(100);
        return true;
    }

    private async Task<bool> DeployContainersAsync(string adminPassword, Action<string> progressCallback)
    {
        progressCallback?.Invoke("  Container deployment is handled by Setup UI");
        progressCallback?.Invoke("Setup completed successfully!");
        return true;
    }
}
