/*
 * Registers and unregisters host names that the platform's embedded DNS responder answers. A
 * registration adds (or repoints) the responder's record for the name; unregistering removes it;
 * the list gives every host name the responder currently holds. Names and addresses are checked
 * first, so a malformed one reports false and leaves the records untouched.
 */
using System.Net;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Domain registration on top of <see cref="DnsResponderService"/>'s record store.
/// </summary>
public sealed class DnsService
{
    private readonly DnsResponderService _responder;
    private readonly ILogger<DnsService> _logger;

    public DnsService(DnsResponderService responder, ILogger<DnsService> logger)
    {
        _responder = responder;
        _logger = logger;
    }

    public Task<bool> RegisterDomainAsync(string domain, string ipAddress)
    {
        domain = (domain ?? "").Trim().TrimEnd('.');
        if (!IsValidHostName(domain) || !IPAddress.TryParse(ipAddress?.Trim(), out _))
        {
            _logger.LogWarning("DNS register refused: {Domain} -> {Ip}", domain, ipAddress);
            return Task.FromResult(false);
        }
        _responder.AddRecord(domain, ipAddress!.Trim());
        return Task.FromResult(true);
    }

    /// <summary>False when the name is malformed or has no record.</summary>
    public Task<bool> UnregisterDomainAsync(string domain)
    {
        domain = (domain ?? "").Trim().TrimEnd('.');
        if (!IsValidHostName(domain)) return Task.FromResult(false);
        var exists = _responder.GetRecords()
            .Any(r => r.Hostname.Equals(domain, StringComparison.OrdinalIgnoreCase));
        if (!exists) return Task.FromResult(false);
        _responder.RemoveRecord(domain);
        return Task.FromResult(true);
    }

    public List<string> GetRegisteredDomains()
        => _responder.GetRecords().Select(r => r.Hostname).ToList();

    /// <summary>
    /// RFC 1123 host name, optionally with a leading "*." wildcard label.
    /// </summary>
    internal static bool IsValidHostName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 253) return false;
        if (name.StartsWith("*.", StringComparison.Ordinal)) name = name[2..];
        return name.Split('.').All(label =>
            label.Length is > 0 and <= 63 &&
            char.IsAsciiLetterOrDigit(label[0]) && char.IsAsciiLetterOrDigit(label[^1]) &&
            label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'));
    }
}
