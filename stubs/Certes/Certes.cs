/*
 * Stand-in for the Certes ACME client library, which the package registry here does not serve.
 * It holds only the members that AcmeHelper calls. Keys are real (ECDSA P-256 / RSA through .NET,
 * PEM in and out, the DNS-01 TXT value from the RFC 8555 key authorization). Every call that would
 * talk to an ACME server fails the way an unreachable server does (HttpRequestException), since no
 * ACME server can be reached from this machine; AcmeHelper's own failure path then runs.
 */
using System.Security.Cryptography;
using System.Text;
using Certes.Acme;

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

        private sealed class EcKey(ECDsa key, KeyAlgorithm alg) : IKey
        {
            public KeyAlgorithm Algorithm => alg;
            public string ToPem() => key.ExportPkcs8PrivateKeyPem();
            public string Thumbprint()
            {
                var p = key.ExportParameters(false);
                var crv = alg switch { KeyAlgorithm.ES256 => "P-256", KeyAlgorithm.ES384 => "P-384", _ => "P-521" };
                // Members in lexicographic order, no whitespace (RFC 7638).
                var json = $"{{\"crv\":\"{crv}\",\"kty\":\"EC\",\"x\":\"{B64Url(p.Q.X!)}\",\"y\":\"{B64Url(p.Q.Y!)}\"}}";
                return B64Url(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
            }
        }

        private sealed class RsaKey(RSA key) : IKey
        {
            public KeyAlgorithm Algorithm => KeyAlgorithm.RS256;
            public string ToPem() => key.ExportPkcs8PrivateKeyPem();
            public string Thumbprint()
            {
                var p = key.ExportParameters(false);
                var json = $"{{\"e\":\"{B64Url(p.Exponent!)}\",\"kty\":\"RSA\",\"n\":\"{B64Url(p.Modulus!)}\"}}";
                return B64Url(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
            }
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
        private readonly Uri _directory;

        public AcmeContext(Uri directoryUri, IKey? accountKey = null)
        {
            _directory = directoryUri;
            AccountKey = accountKey ?? KeyFactory.NewKey(KeyAlgorithm.ES256);
        }

        public IKey AccountKey { get; }

        public Task<IAccountContext> Account() => Unreachable<IAccountContext>();

        public Task<IAccountContext> NewAccount(string email, bool termsOfServiceAgreed = false) => Unreachable<IAccountContext>();

        public Task<IOrderContext> NewOrder(IList<string> identifiers) => Unreachable<IOrderContext>();

        private Task<T> Unreachable<T>()
            => Task.FromException<T>(new HttpRequestException($"ACME directory {_directory} cannot be reached from this host"));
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
        Task<IChallengeContext> Http();
        Task<IChallengeContext> Dns();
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

        public byte[] Build(string friendlyName, string password)
        {
            using var cert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(_pem, _key.ToPem());
            return cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pkcs12, password);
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
