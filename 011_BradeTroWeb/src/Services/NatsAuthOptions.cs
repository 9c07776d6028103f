/*
 * Turns a user, password and token into NATS client authentication options, trying username and
 * password first, then the token, then falling back to anonymous access.
 */
using NATS.Client.Core;

namespace BradeTro.Web.Services;

/// <summary>
/// Centralised NatsAuthOpts construction for the Admin process.
///
/// Usage:
///   var auth = NatsAuthOptions.Build(user, password, token);
///   var opts = new NatsOpts { AuthOpts = auth, ... };
///
/// The method never returns null. With empty user/password + empty
/// token, callers get NatsAuthOpts.Default (anonymous).
///
/// Contract:
///   1. user + password non-empty → User+Pass auth.
///   2. token non-empty          → Token auth.
///   3. otherwise                → NatsAuthOpts.Default (anonymous).
/// </summary>
internal static class NatsAuthOptions
{
    /// <summary>Build a NatsAuthOpts from the canonical credential tuple.</summary>
    public static NatsAuthOpts Build(string user, string password, string token)
    {
        // Both values must be non-empty: a user with an empty password falls through, so ("svc",
        // "", "abc") gives token auth.
        if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
        {
            // Any token passed alongside a full user and password is ignored, so only the username
            // and password are sent.
            return new NatsAuthOpts
            {
                Username = user,
                Password = password,
            };
        }

        if (!string.IsNullOrEmpty(token))
        {
            return new NatsAuthOpts
            {
                Token = token,
            };
        }

        // Returns the library's Default value rather than building a new object.
        return NatsAuthOpts.Default;
    }
}
