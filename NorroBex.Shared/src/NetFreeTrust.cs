using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NorroBex.Shared;

/// <summary>
/// Provides the NetFree certificate bundle and explicitly authorizes that bundle only for the vendor's support endpoints. Ordinary internet endpoints always keep the platform's normal certificate validation.
/// </summary>
public static class NetFreeTrust
{
	public const string BundleSha256 = "CD13DE8B565B3898545B1C4F0351F504F443E1E4DA170CB45CFB71DF31B93035";
	public const string BundleSource = "https://netfree.link/cacert/united/root_ca_bundle.crt";
	/// <summary>
	/// Loading happens once, on first use. With Lazy's default mode, a load exception is cached and
	/// rethrown on every later access.
	/// </summary>
	private static readonly Lazy<X509Certificate2Collection> Roots = new(LoadRoots);

	/// <summary>
	/// Gets the number of trust anchors that were loaded from the embedded NetFree bundle.
	/// </summary>
	public static int BundledCertificateCount
	{
		get { return Roots.Value.Count; }
	}

	/// <summary>
	/// Exports the NetFree trust anchors as a file intended to be installed in the operating system's trusted root store.
	/// </summary>
	/// <param name="directory">The directory that will contain the certificate file.</param>
	public static string ExportBundle(string directory)
	{
		// Forces the checksum and content checks, so an invalid embedded bundle throws before any
		// file is written.
		_ = Roots.Value;
		Directory.CreateDirectory(directory);
		var destination = Path.Combine(directory, $"netfree-{BundleSha256}.pem");
		// An existing file whose hash already matches is reused without rewriting.
		if (File.Exists(destination) && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(destination))) == BundleSha256)
			return destination;
		using var source = typeof(NetFreeTrust).Assembly.GetManifestResourceStream("NorroBex.Shared.Certificates.netfree-root-ca-bundle.pem")!;
		// Writing to a unique temporary file and then moving it over the destination means a
		// reader never sees a partly written file.
		var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			using (var output = File.Create(temporary))
				source.CopyTo(output);
			File.Move(temporary, destination, true);
		}
		finally
		{
			// Removes the temporary file when the copy or the move failed.
			if (File.Exists(temporary)) File.Delete(temporary);
		}
		return destination;
	}

	/// <summary>
	/// Creates an HttpClient that rejects every invalid certificate except a chain signed by the embedded NetFree roots for an exact support host.
	/// </summary>
	/// <param name="baseAddress">The absolute HTTPS base address used by the client.</param>
	/// <param name="timeout">The maximum duration of a request.</param>
	public static HttpClient CreateHttpClient(Uri baseAddress, TimeSpan timeout)
	{
		var handler = new HttpClientHandler();
		// A request without a URI is rejected, since the host check cannot be made.
		handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => request.RequestUri is { } address && Validate(address, certificate, chain, errors);
		return new HttpClient(handler) { BaseAddress = baseAddress, Timeout = timeout };
	}

	/// <summary>
	/// Connects a WebSocket while enforcing the same endpoint-specific NetFree validation used by HTTPS requests.
	/// </summary>
	/// <param name="socket">The ClientWebSocket to configure and use.</param>
	/// <param name="endpoint">The absolute WSS endpoint.</param>
	/// <param name="cancellation">A cancellation token for the connection attempt.</param>
	public static Task ConnectWebSocket(ClientWebSocket socket, Uri endpoint, CancellationToken cancellation)
	{
		// Other endpoints get no callback and keep the platform's default validation.
		if (AllowsAdditionalRoots(endpoint)) socket.Options.RemoteCertificateValidationCallback = (_, certificate, chain, errors) => Validate(endpoint, certificate, chain, errors);
		return socket.ConnectAsync(endpoint, cancellation);
	}

	/// <summary>
	/// Determines whether a TLS error can be accepted for an endpoint. No endpoint is accepted when there is no certificate, when the destination is not a support host, or when the chain does not end at a bundled NetFree root.
	/// </summary>
	/// <param name="endpoint">The absolute destination endpoint.</param>
	/// <param name="certificate">The remote certificate.</param>
	/// <param name="chain">The platform chain, if provided.</param>
	/// <param name="errors">The policy errors reported by the platform.</param>
	public static bool Validate(Uri endpoint, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
	{
		if (certificate is null) return false;
		if (errors == SslPolicyErrors.None) return true;
		// Only a pure chain error is eligible. A name mismatch or a missing certificate flag,
		// alone or combined with a chain error, is never overridden.
		if (!AllowsAdditionalRoots(endpoint) || errors != SslPolicyErrors.RemoteCertificateChainErrors) return false;
		return ValidateWithRoots(endpoint, certificate, chain, errors, Roots.Value);
	}

	/// <summary>
	/// Repeats Validate's guards so this method is safe to call directly with any root set.
	/// </summary>
	internal static bool ValidateWithRoots(Uri endpoint, X509Certificate? certificate, X509Chain? suppliedChain, SslPolicyErrors errors, X509Certificate2Collection roots)
	{
		if (certificate is null) return false;
		if (errors == SslPolicyErrors.None) return true;
		if (!AllowsAdditionalRoots(endpoint) || errors != SslPolicyErrors.RemoteCertificateChainErrors) return false;
		try
		{
			// The certificate is reloaded from its raw bytes so the chain is built over an
			// X509Certificate2 that is disposed here, whatever type the caller passed.
			using var remote = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
			using var policyChain = new X509Chain();
			policyChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
			policyChain.ChainPolicy.CustomTrustStore.AddRange(roots);
			policyChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
			policyChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			// With downloads off, intermediates must come from the supplied chain, or the build
			// fails and the connection is rejected.
			policyChain.ChainPolicy.DisableCertificateDownloads = true;
			// This is the TLS server authentication usage, so a bundled root cannot vouch for a
			// certificate issued for another purpose.
			policyChain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
			if (suppliedChain is not null)
			{
				// Skip(1) drops the leaf. The remaining supplied certificates only help path
				// building through ExtraStore; they never become trust anchors, since only the
				// bundled roots sit in CustomTrustStore.
				foreach (var element in suppliedChain.ChainElements.Cast<X509ChainElement>().Skip(1))
					policyChain.ChainPolicy.ExtraStore.Add(element.Certificate);
			}
			return policyChain.Build(remote);
		}
		catch (CryptographicException)
		{
			return false;
		}
	}

	private static bool AllowsAdditionalRoots(Uri endpoint)
	{
		// The port must be exactly 443. IdnHost gives the punycode form, so Unicode look-alike
		// hosts do not match these ASCII names.
		return endpoint.IsAbsoluteUri && endpoint.Port == 443 && (endpoint.Scheme is "https" or "wss") &&
			(endpoint.IdnHost.Equals("support.helpdesk-vendor.example", StringComparison.OrdinalIgnoreCase) ||
				endpoint.IdnHost.Equals("get.helpdesk-vendor.example", StringComparison.OrdinalIgnoreCase));
	}

	private static X509Certificate2Collection LoadRoots()
	{
		using var stream = typeof(NetFreeTrust).Assembly.GetManifestResourceStream("NorroBex.Shared.Certificates.netfree-root-ca-bundle.pem") ?? throw new InvalidDataException("The bundled NetFree certificates are missing.");
		using var output = new MemoryStream();
		stream.CopyTo(output);
		var data = output.ToArray();
		if (Convert.ToHexString(SHA256.HashData(data)) != BundleSha256) throw new InvalidDataException("The bundled NetFree certificate checksum is invalid.");
		var result = new X509Certificate2Collection();
		result.ImportFromPem(Encoding.UTF8.GetString(data));
		// The bundle must hold exactly 5 certificates, each a CA per basic constraints and none
		// carrying a private key; anything else fails the load.
		if (result.Count != 5 || result.Cast<X509Certificate2>().Any(root => root.HasPrivateKey || !root.Extensions.OfType<X509BasicConstraintsExtension>().Any(extension => extension.CertificateAuthority))) throw new InvalidDataException("The bundled NetFree certificate list is invalid.");
		return result;
	}
}
