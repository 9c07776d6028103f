/*
 * Wraps the tailscale command line through BashExecutor. It detects installation with `which`,
 * maps `tailscale status --json` into a TailscaleStatus with its peer list, and runs `tailscale
 * up` and `tailscale down` under sudo. Failures never escape to the caller. GetStatusAsync returns
 * whatever fields were filled before an error, while ConnectAsync and DisconnectAsync return
 * false. Nothing is cached, so every call runs the commands again.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Tailscale 狀態資訊
/// </summary>
public class TailscaleStatus
{
    /// <summary>
    /// Also left false when the `which` check itself throws, because the outer catch returns the
    /// status as it stands.
    /// </summary>
    public bool IsInstalled { get; set; }

    public bool IsConnected { get; set; }

    /// <summary>
    /// The first entry of the TailscaleIPs array, or empty when there is none.
    /// </summary>
    public string TailscaleIP { get; set; } = "";

    /// <summary>
    /// Only the first label of the DNS name; "hub.a.b." gives "hub".
    /// </summary>
    public string DeviceName { get; set; } = "";

    public string AccountName { get; set; } = "";

    public List<TailscalePeer> Peers { get; set; } = new();
}

/// <summary>
/// Tailscale 對等節點資訊
/// </summary>
public class TailscalePeer
{
    public string HostName { get; set; } = "";

    public string TailscaleIP { get; set; } = "";

    public bool IsOnline { get; set; }

    /// <summary>
    /// Read as a JSON number; 0 when the property is absent.
    /// </summary>
    public long LastSeen { get; set; }
}

/// <summary>
/// Tailscale 服務 - 管理 Tailscale 的狀態和連線
/// </summary>
public class TailscaleService
{
    private readonly ILogger<TailscaleService> _logger;

    public TailscaleService(ILogger<TailscaleService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// 獲取 Tailscale 目前的狀態
    /// </summary>
    public async Task<TailscaleStatus> GetStatusAsync()
    {
        var status = new TailscaleStatus();

        try
        {
            // 首先檢查 tailscale 是否已安裝
            var checkResult = await BashExecutor.RunAsync("which tailscale 2>/dev/null");
            // With stderr discarded, a missing binary usually yields empty output; the "not found"
            // check covers shells that report this on stdout instead.
            if (string.IsNullOrWhiteSpace(checkResult) || checkResult.Contains("not found", StringComparison.OrdinalIgnoreCase))
            {
                status.IsInstalled = false;
                return status;
            }

            status.IsInstalled = true;

            // 獲取 tailscale status
            try
            {
                var jsonResult = await BashExecutor.RunAsync("tailscale status --json 2>/dev/null");
                
                // A stopped daemon typically prints only to stderr, which is discarded, so empty
                // output means installed but not connected.
                if (string.IsNullOrWhiteSpace(jsonResult) || jsonResult.Contains("not running", StringComparison.OrdinalIgnoreCase))
                {
                    status.IsConnected = false;
                    return status;
                }

                // 解析 JSON
                using var doc = JsonDocument.Parse(jsonResult);
                var root = doc.RootElement;

                // 服務是否執行中
                if (root.TryGetProperty("BackendState", out var backendState))
                {
                    var state = backendState.GetString() ?? "";
                    // Only the state "Running" counts as connected; any other state, or a missing
                    // BackendState, leaves IsConnected false.
                    status.IsConnected = state.Equals("Running", StringComparison.OrdinalIgnoreCase);
                }

                // 自己的資訊
                if (root.TryGetProperty("Self", out var self))
                {
                    if (self.TryGetProperty("DNSName", out var dnsName))
                        status.DeviceName = dnsName.GetString()?.Split('.').FirstOrDefault() ?? "";

                    if (self.TryGetProperty("TailscaleIPs", out var ips) && ips.GetArrayLength() > 0)
                    {
                        status.TailscaleIP = ips.EnumerateArray().First().GetString() ?? "";
                    }
                }

                // 使用者資訊
                if (root.TryGetProperty("User", out var user))
                {
                    if (user.TryGetProperty("LoginName", out var loginName))
                        status.AccountName = loginName.GetString() ?? "";
                }

                // 對等節點 (已連線的裝置)
                if (root.TryGetProperty("Peer", out var peers))
                {
                    // "Peer" is a JSON object whose property names are node keys and whose values
                    // each describe one peer.
                    foreach (var peer in peers.EnumerateObject())
                    {
                        var peerData = peer.Value;
                        var peerInfo = new TailscalePeer
                        {
                            HostName = peerData.TryGetProperty("DNSName", out var peerDns)
                                ? peerDns.GetString()?.Split('.').FirstOrDefault() ?? ""
                                : "",
                            TailscaleIP = peerData.TryGetProperty("TailscaleIPs", out var peerIps) && peerIps.GetArrayLength() > 0
                                ? peerIps.EnumerateArray().First().GetString() ?? ""
                                : "",
                            IsOnline = peerData.TryGetProperty("Online", out var online) && online.GetBoolean(),
                            LastSeen = peerData.TryGetProperty("LastSeen", out var lastSeen) ? lastSeen.GetInt64() : 0
                        };

                        // Peers without a DNS name are dropped from the list.
                        if (!string.IsNullOrEmpty(peerInfo.HostName))
                        {
                            status.Peers.Add(peerInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while running the status command or reading the JSON lands here,
                // including a property of an unexpected JSON kind; fields and peers filled before
                // the error keep their values.
                _logger.LogError("[TailscaleService] Error parsing status: {Message}", ex.Message);
                status.IsConnected = false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("[TailscaleService] Error checking status: {Message}", ex.Message);
        }

        return status;
    }

    /// <summary>
    /// 連線到 Tailscale VPN
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        try
        {
            var result = await BashExecutor.RunAsync("sudo tailscale up 2>&1");
            _logger.LogInformation("[TailscaleService] Connect result: {Result}", result);
            // Success is judged only by the absence of "error", case-insensitive, in the combined
            // stdout and stderr, so empty output counts as success.
            return !result.Contains("error", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogError("[TailscaleService] Connect error: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 中斷 Tailscale VPN 連線
    /// </summary>
    public async Task<bool> DisconnectAsync()
    {
        try
        {
            var result = await BashExecutor.RunAsync("sudo tailscale down 2>&1");
            _logger.LogInformation("[TailscaleService] Disconnect result: {Result}", result);
            // Uses the same text test as ConnectAsync.
            return !result.Contains("error", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogError("[TailscaleService] Disconnect error: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 獲取已連線的對等節點列表
    /// </summary>
    public async Task<List<TailscalePeer>> GetPeersAsync()
    {
        // Runs a full status query, so the list is empty when tailscale is missing, stopped, or
        // its JSON failed to parse before the peers were read.
        var status = await GetStatusAsync();
        return status.Peers;
    }
}
