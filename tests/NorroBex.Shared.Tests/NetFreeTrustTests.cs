using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NorroBex.Shared.Tests;

public class NetFreeTrustTests
{
    private const string SupportHost = "support.helpdesk-vendor.example";
    /// <summary>
    /// These static fields are built in textual order, and Leaf is signed by Intermediate, which is
    /// signed by Root. Reordering them breaks initialization.
    /// </summary>
    private static readonly X509Certificate2 Root = Authority("CN=Test NetFree Root", null);
    private static readonly X509Certificate2 Intermediate = Authority("CN=Test NetFree Intermediate", Root);
    private static readonly X509Certificate2 Leaf = Server(SupportHost, "1.3.6.1.5.5.7.3.1");

    public static TheoryData<string, bool> Cases => new()
    {
        { "support host on 443", true },
        { "another host", false },
        { "another port", false },
        { "http scheme", false },
        { "name mismatch", false },
        { "leaf without server authentication", false },
        { "chain to another root", false },
        { "no intermediate supplied", false },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void ValidateWithRootsAcceptsOnlyAPureChainErrorForASupportHost(string @case, bool accepted)
    {
        // The default case uses wss with no port, which means 443. The http case keeps port 443 so
        // that only the scheme differs.
        var endpoint = new Uri(@case switch
        {
            "another host" => "https://downloads.example/",
            "another port" => $"https://{SupportHost}:8443/",
            "http scheme" => $"http://{SupportHost}:443/",
            _ => $"wss://{SupportHost}/v3/agent",
        });
        var leaf = @case == "leaf without server authentication" ? Server(SupportHost, "1.3.6.1.5.5.7.3.2") : Leaf;
        var errors = SslPolicyErrors.RemoteCertificateChainErrors |
            (@case == "name mismatch" ? SslPolicyErrors.RemoteCertificateNameMismatch : SslPolicyErrors.None);
        var roots = new X509Certificate2Collection(@case == "chain to another root" ? Authority("CN=Other Root", null) : Root);
        using var supplied = new X509Chain();
        // The test certificates have no revocation data, so checking is turned off.
        supplied.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (@case != "no intermediate supplied") supplied.ChainPolicy.ExtraStore.Add(Intermediate);
        // The result of Build is ignored, because Build is called only to fill the chain. The
        // intermediate is supplied only through ExtraStore, so without it the chain cannot reach
        // the root.
        supplied.Build(leaf);

        Assert.Equal(accepted, NetFreeTrust.ValidateWithRoots(endpoint, leaf, supplied, errors, roots));
    }

    [Fact]
    public void ValidateRefusesAMissingCertificateAndAcceptsAValidConnection()
    {
        var endpoint = new Uri($"https://{SupportHost}/");

        // A missing certificate is refused, while SslPolicyErrors.None is accepted without any
        // root check.
        Assert.False(NetFreeTrust.Validate(endpoint, null, null, SslPolicyErrors.None));
        Assert.True(NetFreeTrust.Validate(endpoint, Leaf, null, SslPolicyErrors.None));
    }

    /// <summary>
    /// The basic constraints mark a certificate authority with no path-length limit. Validity
    /// starts a day back, so the certificate is already valid. CopyWithPrivateKey lets the
    /// intermediate sign leaf certificates.
    /// </summary>
    private static X509Certificate2 Authority(string name, X509Certificate2? issuer)
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var from = DateTimeOffset.UtcNow.AddDays(-1);
        return issuer is null
            ? request.CreateSelfSigned(from, from.AddYears(5))
            : request.Create(issuer, from, from.AddYears(4), RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);
    }

    /// <summary>
    /// The host goes into both the subject and a DNS alternative name. The usage OID decides
    /// whether the leaf allows server authentication.
    /// </summary>
    private static X509Certificate2 Server(string host, string usage)
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(usage)], false));
        var from = DateTimeOffset.UtcNow.AddDays(-1);
        return request.Create(Intermediate, from, from.AddYears(1), RandomNumberGenerator.GetBytes(8));
    }
}
