/*
 * Parses an IP address or CIDR text into a range stored with its host bits cleared, and tests
 * membership by masking a candidate address the same way and comparing bytes. Parse validates and
 * throws FormatException, and TryParse wraps it. Equality and hashing use only the masked bytes,
 * prefix length and family, not the caller's text.
 */
using System.Net;
using System.Net.Sockets;

namespace MelneVex.Platform.Domain.ValueObjects;

/// <summary>
/// An IP address or CIDR range (<c>192.168.1.0/24</c>, <c>::1/128</c>,
/// <c>10.0.0.5</c>) with fast containment checks. IPv4 and IPv6 are kept apart:
/// bytes are only ever compared within one address family.
/// </summary>
public sealed class CidrRange : IEquatable<CidrRange>
{
    /// <summary>
    /// Address bytes already masked to the prefix, so they can be compared directly against a
    /// masked candidate.
    /// </summary>
    private readonly byte[] _prefix;
    private readonly int _prefixBits;

    private CidrRange(byte[] prefix, int prefixBits, string original)
    {
        _prefix = prefix;
        _prefixBits = prefixBits;
        Original = original;
    }

    /// <summary>Whatever the caller wrote, e.g. <c>10.0.0.5</c> or <c>10.0.0.0/8</c>.</summary>
    public string Original { get; }

    /// <summary>Canonical form with the host bits masked off, e.g. <c>10.0.0.0/8</c>.</summary>
    public string Normalized => $"{new IPAddress(_prefix)}/{_prefixBits}";

    public AddressFamily Family { get; private init; }

    public static CidrRange Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new FormatException("an IP or CIDR is required");
        }
        var trimmed = text.Trim();

        var slash = trimmed.IndexOf('/');
        var hostPart = slash < 0 ? trimmed : trimmed[..slash];
        if (!IPAddress.TryParse(hostPart, out var address))
        {
            throw new FormatException($"'{text}' is not an IP address or CIDR range");
        }

        var maxBits = address.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
        var prefixBits = slash < 0
            ? maxBits
            : int.TryParse(trimmed[(slash + 1)..], out var parsed) && parsed >= 0 && parsed <= maxBits
                ? parsed
                : throw new FormatException($"'{text}' has an invalid prefix length (0..{maxBits})");

        // Family is set here and never changes, because Contains and Equals depend on it.
        return new CidrRange(Mask(address, prefixBits), prefixBits, trimmed)
        {
            Family = address.AddressFamily,
        };
    }

    /// <summary>
    /// Null text becomes an empty string, which Parse rejects, so null returns false with a null
    /// range.
    /// </summary>
    public static bool TryParse(string? text, out CidrRange? range)
    {
        try
        {
            range = Parse(text ?? "");
            return true;
        }
        catch (FormatException)
        {
            range = null;
            return false;
        }
    }

    /// <summary>
    /// An address of the other family never matches. For example, an IPv6 address never matches an
    /// IPv4 range, even when it wraps an IPv4 address.
    /// </summary>
    public bool Contains(IPAddress address) =>
        address.AddressFamily == Family
        && Mask(address, _prefixBits).AsSpan().SequenceEqual(_prefix);

    /// <summary>Clears every bit past the prefix so the value has one canonical form.</summary>
    private static byte[] Mask(IPAddress address, int prefixBits)
    {
        var bytes = address.GetAddressBytes();
        var fullBytes = prefixBits / 8;
        var leftoverBits = prefixBits % 8;
        for (var i = 0; i < bytes.Length; i++)
        {
            if (i < fullBytes)
            {
                continue;
            }
            if (i == fullBytes && leftoverBits > 0)
            {
                var keep = (byte)(0xFF << (8 - leftoverBits));
                bytes[i] &= keep;
            }
            else
            {
                bytes[i] = 0;
            }
        }
        return bytes;
    }

    public bool Equals(CidrRange? other) =>
        other is not null
        && _prefixBits == other._prefixBits
        && _prefix.AsSpan().SequenceEqual(other._prefix)
        && Family == other.Family;

    public override bool Equals(object? obj) => Equals(obj as CidrRange);

    /// <summary>
    /// Hashes the same fields Equals compares, keeping equal ranges in the same hash bucket.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.AddBytes(_prefix);
        hash.Add(_prefixBits);
        hash.Add(Family);
        return hash.ToHashCode();
    }

    public override string ToString() => Original;
}
