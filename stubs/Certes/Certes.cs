/*
 * A small ACME client (RFC 8555) in place of the Certes library, which the package registry here
 * does not serve. It holds only the members that AcmeHelper calls and does the protocol's real
 * work over HttpClient: JWS requests signed with the account key (ES256/384/512 or RS256), replay
 * nonces (a badNonce answer is retried with the fresh nonce), account lookup and creation, orders,
 * authorizations, http-01 and dns-01 challenges, challenge validation, finalization with a CSR and
 * the certificate chain download. Keys are ECDSA or RSA through .NET, PEM in and out; the DNS-01
 * TXT value is the digest of the key authorization. The server's TLS certificate is checked
 * against the system trust store.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Certes.Acme;
using Certes.Acme.Resource;

namespace Certes
{
    public enum KeyAlgorithm { RS256, ES256, ES384, ES512 }

    /// <summary>An account or certificate key pair.</summary>
    public interface IKey
    {
        KeyAlgorithm Algorithm { get; }
        string ToPem();
        /// <summary>RFC 7638 JWK thumbprint, base64url.</summary>
        string Thumbprint();
    }

    public static class KeyFactory
    {
        public static IKey NewKey(KeyAlgorithm algorithm) => algorithm switch
        {
            KeyAlgorithm.RS256 => new RsaKey(RSA.Create(2048)),
            KeyAlgorithm.ES256 => new EcKey(ECDsa.Create(ECCurve.NamedCurves.nistP256), algorithm),
            KeyAlgorithm.ES384 => new EcKey(ECDsa.Create(ECCurve.NamedCurves.nistP384), algorithm),
            _ => new EcKey(ECDsa.Create(ECCurve.NamedCurves.nistP521), algorithm),
        };

        public static IKey FromPem(string pem)
        {
            try
            {
                var ec = ECDsa.Create();
                ec.ImportFromPem(pem);
                var alg = ec.KeySize switch { 256 => KeyAlgorithm.ES256, 384 => KeyAlgorithm.ES384, _ => KeyAlgorithm.ES512 };
                return new EcKey(ec, alg);
            }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException)
            {
                var rsa = RSA.Create();
                rsa.ImportFromPem(pem);
                return new RsaKey(rsa);
            }
        }

        /// <summary>What the protocol needs of a key: its public JWK, JWS signatures and a CSR.</summary>
        internal abstract class Key : IKey
        {
            public abstract KeyAlgorithm Algorithm { get; }
            public abstract string ToPem();
            /// <summary>The public JWK with its members in lexicographic order, no whitespace (RFC 7638).</summary>
            internal abstract string Jwk();
            internal abstract byte[] Sign(byte[] data);
            internal abstract CertificateRequest Request(X500DistinguishedName subject);
            public string Thumbprint() => B64Url(SHA256.HashData(Encoding.UTF8.GetBytes(Jwk())));
        }

        private sealed class EcKey(ECDsa key, KeyAlgorithm alg) : Key
        {
            private HashAlgorithmName Hash => alg switch
            {
                KeyAlgorithm.ES256 => HashAlgorithmName.SHA256,
                KeyAlgorithm.ES384 => HashAlgorithmName.SHA384,
                _ => HashAlgorithmName.SHA512,
            };
            public override KeyAlgorithm Algorithm => alg;
            public override string ToPem() => key.ExportPkcs8PrivateKeyPem();
            internal override string Jwk()
            {
                var p = key.ExportParameters(false);
                var crv = alg switch { KeyAlgorithm.ES256 => "P-256", KeyAlgorithm.ES384 => "P-384", _ => "P-521" };
                return $"{{\"crv\":\"{crv}\",\"kty\":\"EC\",\"x\":\"{B64Url(p.Q.X!)}\",\"y\":\"{B64Url(p.Q.Y!)}\"}}";
            }
            // The JWS signature of an EC key is r || s (RFC 7518 §3.4), .NET's default format.
            internal override byte[] Sign(byte[] data) => key.SignData(data, Hash);
            internal override CertificateRequest Request(X500DistinguishedName subject) => new(subject, key, Hash);
        }

        private sealed class RsaKey(RSA key) : Key
        {
            public override KeyAlgorithm Algorithm => KeyAlgorithm.RS256;
            public override string ToPem() => key.ExportPkcs8PrivateKeyPem();
            internal override string Jwk()
            {
                var p = key.ExportParameters(false);
                return $"{{\"e\":\"{B64Url(p.Exponent!)}\",\"kty\":\"RSA\",\"n\":\"{B64Url(p.Modulus!)}\"}}";
            }
            internal override byte[] Sign(byte[] data) => key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            internal override CertificateRequest Request(X500DistinguishedName subject)
                => new(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        internal static string B64Url(byte[] data)
            => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static class KeyExtensions
    {
        /// <summary>The TXT record value for a DNS-01 challenge token.</summary>
        public static string DnsTxt(this IKey key, string token)
            => KeyFactory.B64Url(SHA256.HashData(Encoding.UTF8.GetBytes(token + "." + key.Thumbprint())));
    }

    /// <summary>An error reported by the ACME server.</summary>
    public class AcmeException : Exception
    {
        public AcmeException(string message) : base(message) { }
    }

    public class CsrInfo
    {
        public string? CountryName { get; set; }
        public string? State { get; set; }
        public string? Locality { get; set; }
        public string? Organization { get; set; }
        public string? OrganizationUnit { get; set; }
        public string? CommonName { get; set; }
    }

    /// <summary>An ACME session against one directory.</summary>
    public class AcmeContext
    {
        private static readonly HttpClient Http = CreateClient();
        private readonly Uri _directory;
        private JsonElement? _resources;
        private string? _nonce;
        private Uri? _account;

        public AcmeContext(Uri directoryUri, IKey? accountKey = null)
        {
            _directory = directoryUri;
            AccountKey = accountKey ?? KeyFactory.NewKey(KeyAlgorithm.ES256);
        }

        public IKey AccountKey { get; }

        /// <summary>Finds the account that belongs to the account key (RFC 8555 §7.3.1); fails when there is none.</summary>
        public Task<IAccountContext> Account() => Register(new { onlyReturnExisting = true });

        public Task<IAccountContext> NewAccount(string email, bool termsOfServiceAgreed = false)
            => Register(new { contact = new[] { "mailto:" + email }, termsOfServiceAgreed });

        public async Task<IOrderContext> NewOrder(IList<string> identifiers)
        {
            if (_account is null) await Account();
            var payload = new { identifiers = identifiers.Select(d => new { type = "dns", value = d }) };
            var (response, _) = await Post(await Resource("newOrder"), payload);
            return new OrderContext(this, response.Headers.Location!);
        }

        private async Task<IAccountContext> Register(object payload)
        {
            var (response, _) = await Post(await Resource("newAccount"), payload, byKey: true);
            _account = response.Headers.Location;
            return new AccountContext();
        }

        private async Task<Uri> Resource(string name)
        {
            _resources ??= JsonDocument.Parse(await Http.GetStringAsync(_directory)).RootElement;
            return new Uri(_resources.Value.GetProperty(name).GetString()!);
        }

        /// <summary>A POST-as-GET of a resource, its JSON body.</summary>
        internal async Task<JsonElement> Get(Uri url) => JsonDocument.Parse((await Post(url, null)).Body).RootElement;

        /// <summary>
        /// Sends one JWS-signed request (RFC 8555 §6.2): the account key's JWK identifies a new or
        /// looked-up account, its URL every later request. A null payload is a POST-as-GET.
        /// </summary>
        internal async Task<(HttpResponseMessage Response, string Body)> Post(Uri url, object? payload, bool byKey = false, string? accept = null)
        {
            var key = (KeyFactory.Key)AccountKey;
            for (var attempt = 1; ; attempt++)
            {
                var header = new Dictionary<string, object?>
                {
                    ["alg"] = AccountKey.Algorithm.ToString(),
                    ["nonce"] = _nonce ?? await NewNonce(),
                    ["url"] = url.AbsoluteUri,
                };
                _nonce = null;
                if (byKey) header["jwk"] = JsonDocument.Parse(key.Jwk()).RootElement;
                else header["kid"] = _account?.AbsoluteUri;
                var protectedPart = KeyFactory.B64Url(JsonSerializer.SerializeToUtf8Bytes(header));
                var payloadPart = payload is null ? "" : KeyFactory.B64Url(JsonSerializer.SerializeToUtf8Bytes(payload));
                var signature = KeyFactory.B64Url(key.Sign(Encoding.ASCII.GetBytes(protectedPart + "." + payloadPart)));
                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(JsonSerializer.Serialize(new { @protected = protectedPart, payload = payloadPart, signature })),
                };
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/jose+json");
                if (accept != null) request.Headers.Accept.ParseAdd(accept);

                var response = await Http.SendAsync(request);
                if (response.Headers.TryGetValues("Replay-Nonce", out var nonces)) _nonce = nonces.First();
                var body = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode) return (response, body);

                // An error is a problem document (RFC 7807) with a type and a detail.
                string? type = null, detail = body;
                try
                {
                    var problem = JsonDocument.Parse(body).RootElement;
                    type = problem.TryGetProperty("type", out var t) ? t.GetString() : null;
                    detail = problem.TryGetProperty("detail", out var d) ? d.GetString() : body;
                }
                catch (JsonException) { }
                // A rejected nonce is retried with the fresh nonce the answer carries (RFC 8555 §6.5).
                if (type == "urn:ietf:params:acme:error:badNonce" && attempt < 5) continue;
                throw new AcmeException($"{detail} ({type ?? "HTTP " + (int)response.StatusCode})");
            }
        }

        private async Task<string> NewNonce()
        {
            using var response = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, await Resource("newNonce")));
            return response.Headers.GetValues("Replay-Nonce").First();
        }

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Certes-standin/1.0");
            return client;
        }

        private sealed class AccountContext : IAccountContext { }
    }

    internal sealed class OrderContext(AcmeContext acme, Uri location) : IOrderContext
    {
        public async Task<IEnumerable<IAuthorizationContext>> Authorizations()
            => (await acme.Get(location)).GetProperty("authorizations").EnumerateArray()
                .Select(a => (IAuthorizationContext)new AuthorizationContext(acme, new Uri(a.GetString()!))).ToList();

        public async Task<Order> Resource()
        {
            var order = await acme.Get(location);
            return new Order
            {
                Status = Enum.Parse<OrderStatus>(order.GetProperty("status").GetString()!, ignoreCase: true),
                Error = order.TryGetProperty("error", out var error) ? error.GetRawText() : null,
            };
        }

        /// <summary>
        /// Finalizes the order with a CSR for its names under the given key, waits while the CA
        /// issues (status processing) and downloads the chain (RFC 8555 §7.4).
        /// </summary>
        public async Task<CertificateChain> Generate(CsrInfo csr, IKey key)
        {
            var order = await acme.Get(location);
            var subject = new X500DistinguishedNameBuilder();
            if (!string.IsNullOrEmpty(csr.CountryName)) subject.AddCountryOrRegion(csr.CountryName);
            if (!string.IsNullOrEmpty(csr.State)) subject.AddStateOrProvinceName(csr.State);
            if (!string.IsNullOrEmpty(csr.Locality)) subject.AddLocalityName(csr.Locality);
            if (!string.IsNullOrEmpty(csr.Organization)) subject.AddOrganizationName(csr.Organization);
            if (!string.IsNullOrEmpty(csr.OrganizationUnit)) subject.AddOrganizationalUnitName(csr.OrganizationUnit);
            if (!string.IsNullOrEmpty(csr.CommonName)) subject.AddCommonName(csr.CommonName);
            var request = ((KeyFactory.Key)key).Request(subject.Build());
            var names = new SubjectAlternativeNameBuilder();
            foreach (var id in order.GetProperty("identifiers").EnumerateArray())
                names.AddDnsName(id.GetProperty("value").GetString()!);
            request.CertificateExtensions.Add(names.Build());
            await acme.Post(new Uri(order.GetProperty("finalize").GetString()!),
                new { csr = KeyFactory.B64Url(request.CreateSigningRequest()) });

            for (var poll = 1; ; poll++)
            {
                order = await acme.Get(location);
                var status = order.GetProperty("status").GetString();
                if (status == "valid") break;
                if (status != "processing" || poll == 60)
                    throw new AcmeException($"The order was not issued (status {status}): "
                        + (order.TryGetProperty("error", out var error) ? error.GetRawText() : "no detail"));
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
            var (_, pem) = await acme.Post(new Uri(order.GetProperty("certificate").GetString()!), null,
                accept: "application/pem-certificate-chain");
            return new CertificateChain(pem);
        }
    }

    internal sealed class AuthorizationContext(AcmeContext acme, Uri location) : IAuthorizationContext
    {
        public Task<IChallengeContext?> Http() => Challenge("http-01");
        public Task<IChallengeContext?> Dns() => Challenge("dns-01");

        /// <summary>The authorization's challenge of one type, or null when the server offers none.</summary>
        private async Task<IChallengeContext?> Challenge(string type)
        {
            var authz = await acme.Get(location);
            var pending = authz.GetProperty("status").GetString() == "pending";
            foreach (var challenge in authz.GetProperty("challenges").EnumerateArray())
                if (challenge.GetProperty("type").GetString() == type)
                    return new ChallengeContext(acme, challenge, pending && challenge.GetProperty("status").GetString() == "pending");
            return null;
        }
    }

    internal sealed class ChallengeContext(AcmeContext acme, JsonElement challenge, bool pending) : IChallengeContext
    {
        public string Token => challenge.GetProperty("token").GetString()!;
        /// <summary>The key authorization: the token and the account key's thumbprint (RFC 8555 §8.1).</summary>
        public string KeyAuthz => Token + "." + acme.AccountKey.Thumbprint();

        /// <summary>
        /// Tells the server to validate the challenge. One of an authorization that is no longer
        /// pending (the server reused a valid one) needs no answer.
        /// </summary>
        public async Task Validate()
        {
            if (pending)
                await acme.Post(new Uri(challenge.GetProperty("url").GetString()!), new { });
        }
    }
}

namespace Certes.Acme
{
    using Certes.Acme.Resource;

    public interface IAccountContext { }

    public interface IOrderContext
    {
        Task<IEnumerable<IAuthorizationContext>> Authorizations();
        Task<Order> Resource();
        Task<CertificateChain> Generate(CsrInfo csr, IKey key);
    }

    public interface IAuthorizationContext
    {
        Task<IChallengeContext?> Http();
        Task<IChallengeContext?> Dns();
    }

    public interface IChallengeContext
    {
        string Token { get; }
        string KeyAuthz { get; }
        Task Validate();
    }

    /// <summary>Issued certificate with its chain, as PEM.</summary>
    public class CertificateChain
    {
        public CertificateChain(string pem) { Pem = pem; }
        public string Pem { get; }
        public string ToPem() => Pem;
        public PfxBuilder ToPfx(IKey key) => new(Pem, key);
    }

    public class PfxBuilder
    {
        private readonly string _pem;
        private readonly IKey _key;
        public PfxBuilder(string pem, IKey key) { _pem = pem; _key = key; }

        /// <summary>
        /// The PKCS#12 of the leaf with its key, followed by the chain's issuers. The friendly name
        /// is not written: .NET sets one only on Windows.
        /// </summary>
        public byte[] Build(string friendlyName, string password)
        {
            var chain = new X509Certificate2Collection();
            chain.ImportFromPem(_pem);
            chain[0] = X509Certificate2.CreateFromPem(_pem, _key.ToPem());
            return chain.Export(X509ContentType.Pkcs12, password)!;
        }
    }
}

namespace Certes.Acme.Resource
{
    public enum OrderStatus { Pending, Ready, Processing, Valid, Invalid }

    public class Order
    {
        public OrderStatus? Status { get; set; }
        public object? Error { get; set; }
    }
}
