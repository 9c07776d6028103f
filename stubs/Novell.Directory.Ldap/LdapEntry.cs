/*
 * Stand-in for Novell.Directory.Ldap's entry, attribute, search-result and exception types: only
 * the members that the identity LdapService calls. Entries are copied out of the
 * System.DirectoryServices.Protocols search response.
 */
using Sds = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap;

public class LdapEntry
{
    private readonly Dictionary<string, LdapAttribute> _attributes;

    public LdapEntry(string dn, IEnumerable<LdapAttribute> attributes)
    {
        Dn = dn;
        _attributes = attributes.ToDictionary(a => a.Name, StringComparer.OrdinalIgnoreCase);
    }

    public string Dn { get; }

    /// <summary>The named attribute, or null when the entry does not carry it.</summary>
    public LdapAttribute? GetAttribute(string attrName) =>
        _attributes.TryGetValue(attrName, out var attribute) ? attribute : null;

    internal static LdapEntry From(Sds.SearchResultEntry entry)
    {
        var attributes = new List<LdapAttribute>();
        foreach (Sds.DirectoryAttribute attribute in entry.Attributes.Values)
        {
            var values = attribute.GetValues(typeof(string)).Cast<string>().ToArray();
            attributes.Add(new LdapAttribute(attribute.Name, values));
        }

        return new LdapEntry(entry.DistinguishedName, attributes);
    }
}

public class LdapAttribute
{
    private readonly string[] _values;

    public LdapAttribute(string name, params string[] values)
    {
        Name = name;
        _values = values;
    }

    public string Name { get; }

    /// <summary>The first value, or null when the attribute has none.</summary>
    public string? StringValue => _values.Length > 0 ? _values[0] : null;

    public IEnumerator<string> StringValues => ((IEnumerable<string>)_values).GetEnumerator();
}

public interface ILdapSearchResults
{
    bool HasMore();
    LdapEntry Next();
}

internal sealed class LdapSearchResults(IReadOnlyList<LdapEntry> entries) : ILdapSearchResults
{
    private int _position;

    public bool HasMore() => _position < entries.Count;

    public LdapEntry Next() =>
        _position < entries.Count
            ? entries[_position++]
            : throw new LdapException("No more search results.", LdapException.NoResultsReturned);
}

public class LdapException : Exception
{
    public const int InvalidCredentials = 49;
    public const int ConnectError = 91;
    public const int NoResultsReturned = 94;

    public LdapException(string message, int resultCode, Exception? innerException = null)
        : base(message, innerException)
    {
        ResultCode = resultCode;
    }

    public int ResultCode { get; }
}
