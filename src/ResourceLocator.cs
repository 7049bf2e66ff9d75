using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// The program's CA: made on first use, it signs a certificate for each host whose TLS is decrypted.
/// </summary>
internal sealed class ResourceLocator
{
    private static readonly Lazy<ResourceLocator> current = new Lazy<ResourceLocator>(() => new ResourceLocator());
    private readonly X509Certificate2 authority;
    private readonly ConcurrentDictionary<string, Lazy<X509Certificate2>> leaves = new ConcurrentDictionary<string, Lazy<X509Certificate2>>(StringComparer.OrdinalIgnoreCase);

    private ResourceLocator()
    {
        RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=TunnelRelay CA, O=TunnelRelay", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        authority = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
    }

    internal static ResourceLocator GetCurrent()
    {
        return current.Value;
    }

    /// <summary>
    /// The CA certificate in DER.
    /// </summary>
    internal byte[] GetCertificateBytes()
    {
        return authority.RawData;
    }

    /// <summary>
    /// A certificate for a host name or IP address, signed by the CA, made once a name.
    /// </summary>
    internal X509Certificate2 GetCertificate(string host)
    {
        return leaves.GetOrAdd(host, name => new Lazy<X509Certificate2>(() => CreateLeaf(name))).Value;
    }

    private X509Certificate2 CreateLeaf(string host)
    {
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(host, out IPAddress address))
        {
            names.AddIpAddress(address);
        }
        else
        {
            names.AddDnsName(host);
        }
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(authority, true, false));
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        using X509Certificate2 leaf = request.Create(authority, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serial);
        return leaf.CopyWithPrivateKey(key);
    }
}
