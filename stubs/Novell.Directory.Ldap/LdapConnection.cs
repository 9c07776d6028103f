/*
 * Stand-in for Novell.Directory.Ldap's LdapConnection (the package is not served here). Only the
 * members that the identity LdapService calls: Connect, StartTls, Bind, Bound, Search and the scope
 * constants. The LDAP work itself is done by System.DirectoryServices.Protocols: Connect names the
 * server, Bind performs a simple bind, Search sends a search request and hands back its entries.
 * As in the Novell client, a bind with an empty password is anonymous and leaves Bound false.
 */
using System.Net;
using Sds = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap;

public class LdapConnection : IDisposable
{
    public const int ScopeBase = 0;
    public const int ScopeOne = 1;
    public const int ScopeSub = 2;

    private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(30);

    private Sds.LdapConnection? _connection;

    /// <summary>True after a successful bind with a DN and a non-empty password.</summary>
    public bool Bound { get; private set; }

    public void Connect(string host, int port)
    {
        _connection?.Dispose();
        Bound = false;
        _connection = new Sds.LdapConnection(new Sds.LdapDirectoryIdentifier(host, port, false, false))
        {
            AuthType = Sds.AuthType.Anonymous,
            AutoBind = false,
            Timeout = OperationTimeout
        };
        _connection.SessionOptions.ProtocolVersion = 3;
        _connection.SessionOptions.ReferralChasing = Sds.ReferralChasingOptions.None;

        // Opens the session now, as the Novell client does, so an unreachable server fails here.
        Wrap(() => _connection.Bind());
    }

    public void StartTls()
    {
        var connection = RequireConnection();
        Wrap(() => connection.SessionOptions.StartTransportLayerSecurity(null));
    }

    public void Bind(string dn, string passwd)
    {
        var connection = RequireConnection();
        Bound = false;
        if (string.IsNullOrEmpty(passwd))
        {
            // Anonymous bind, as the Novell client treats an empty password.
            connection.AuthType = Sds.AuthType.Anonymous;
            Wrap(() => connection.Bind());
            return;
        }

        connection.AuthType = Sds.AuthType.Basic;
        Wrap(() => connection.Bind(new NetworkCredential(dn ?? string.Empty, passwd)));
        Bound = true;
    }

    public ILdapSearchResults Search(string @base, int scope, string filter, string[]? attrs, bool typesOnly)
    {
        var connection = RequireConnection();
        var request = new Sds.SearchRequest(@base, filter, ToScope(scope), attrs)
        {
            TypesOnly = typesOnly
        };

        var response = Wrap(() => (Sds.SearchResponse)connection.SendRequest(request, OperationTimeout));
        var entries = new List<LdapEntry>(response.Entries.Count);
        foreach (Sds.SearchResultEntry entry in response.Entries)
        {
            entries.Add(LdapEntry.From(entry));
        }

        return new LdapSearchResults(entries);
    }

    public void Dispose()
    {
        _connection?.Dispose();
        _connection = null;
        Bound = false;
    }

    private Sds.LdapConnection RequireConnection() =>
        _connection ?? throw new LdapException("Not connected to an LDAP server.", LdapException.ConnectError);

    private static Sds.SearchScope ToScope(int scope) => scope switch
    {
        ScopeBase => Sds.SearchScope.Base,
        ScopeOne => Sds.SearchScope.OneLevel,
        _ => Sds.SearchScope.Subtree
    };

    private static void Wrap(Action action) => Wrap(() => { action(); return 0; });

    /// <summary>Turns the protocol library's errors into an LdapException carrying the LDAP result code.</summary>
    private static T Wrap<T>(Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Sds.DirectoryOperationException ex)
        {
            throw new LdapException(ex.Message, (int)(ex.Response?.ResultCode ?? 0), ex);
        }
        catch (Sds.LdapException ex)
        {
            throw new LdapException(ex.ServerErrorMessage ?? ex.Message, ex.ErrorCode, ex);
        }
        catch (Sds.DirectoryException ex)
        {
            throw new LdapException(ex.Message, LdapException.ConnectError, ex);
        }
    }
}
