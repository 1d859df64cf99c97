using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Ixneto.Internal;

/// <summary>
/// The shared logs sender's custody wiring — CA-file and forward-proxy handling.
/// Built once at Init and shared by every delivery attempt and export.
/// </summary>
internal static class HttpTransport
{
    /// <summary>Let a DNS or load-balancer change apply to a live connection — a process that
    /// connects once per host pins an address for its lifetime through long-lived idle
    /// connections.</summary>
    public static readonly TimeSpan PooledConnectionLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Build the default handler. A CA file becomes custom chain roots added to the system trust
    /// (verification still pins the configured host); a proxy URL routes every Ixneto
    /// request through that forward proxy. Unloadable input degrades to the system defaults with
    /// a diagnostic — never an exception — so configuration can neither lose records nor change
    /// them.
    /// </summary>
    public static HttpMessageHandler Create(string? caFile, string? proxy, bool useProxy, Action<string> warn)
    {

        // A null trust means the platform's default validation stays in force.
        CaTrust? trust = null;
        if (!string.IsNullOrEmpty(caFile))
        {
            try
            {
                trust = CaTrust.Load(caFile!);
            }
            catch (Exception e)
            {
                // The path is in the message; only the exception type name, not its text, is
                // included.
                warn($"CaFile \"{caFile}\" could not be loaded ({e.GetType().Name}); using the system certificate authorities");
            }
        }

        // An explicit proxy means egress to the Ixneto host goes through that gateway, so
        // the OS proxy must not also apply (it would double-proxy and may not match the host).
        // Without one, the OS proxy is used unless UseProxy is false.
        IWebProxy? configuredProxy = null;
        // Whitespace-only counts as unset, so UseProxy then decides.
        if (!string.IsNullOrWhiteSpace(proxy))
        {
            try { configuredProxy = ParseProxy(proxy!); }
            catch { warn("Proxy is not a valid URL; ignored"); }
        }

        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = PooledConnectionLifetime,
            // A redirect would re-send this key to a host not being configured.
            AllowAutoRedirect = false,
            UseCookies = false,
        };

        // An explicit proxy always wins over UseProxy.
        if (configuredProxy != null)
        {
            handler.Proxy = configuredProxy;
            handler.UseProxy = true;
        }
        else if (!useProxy)
        {
            handler.UseProxy = false;
        }
        // else leave proxy untouched so the .NET stack uses the OS proxy setting and environment variables.

        if (trust != null)
        {
            // Set only with a CA file; wrapping a plain X509Certificate costs a copy per
            // handshake.
            handler.SslOptions.RemoteCertificateValidationCallback = (_, cert, chain, errors) =>
                trust.Validate(cert as X509Certificate2 ?? (cert == null ? null : new X509Certificate2(cert)), chain, errors);
        }
        return handler;
    }

    /// <summary>
    /// Parse a bare <c>host[:port]</c> (e.g. <c>proxy.corp:3128</c>) the operator wrote without
    /// a scheme as an <c>http://</c> gateway; real URLs must use <c>http://</c> or
    /// <c>https://</c>.
    /// </summary>
    internal static IWebProxy ParseProxy(string url)
    {
        var u = url.Trim();
        if (u.IndexOf("://", StringComparison.Ordinal) < 0) u = $"http://{u}";
        var parsed = new Uri(u);
        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
            throw new FormatException("scheme");
        // Userinfo travels as the proxy credential.
        var proxy = new WebProxy(new Uri(parsed.GetLeftPart(UriPartial.Authority)));
        // The user info is percent-decoded, split at the first ':' only, so a password may contain
        // colons.
        if (!string.IsNullOrEmpty(parsed.UserInfo))
        {
            var parts = parsed.UserInfo.Split(new[] { ':' }, 2);
            proxy.Credentials = new NetworkCredential(
                Uri.UnescapeDataString(parts[0]),
                parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "");
        }
        return proxy;
    }
}

/// <summary>
/// Custom chain roots from a CA PEM file. Validation is the platform's own healthy-host validation plus
/// exactly one added rule: treat a certificate that chains to, or is, one of these roots as
/// trusted. The hostname check (SNI) is always applied, so the roots cannot authorize other
/// hosts — an always-true callback would turn any root in this process's file into a MITM
/// credential for everything it reaches.
/// </summary>
internal sealed class CaTrust
{
    private readonly X509Certificate2Collection _roots = new X509Certificate2Collection();

    /// <summary>
    /// Every PEM certificate block is loaded; a file with none throws, which Create reports and
    /// then falls back on.
    /// </summary>
    public static CaTrust Load(string path)
    {
        var pem = File.ReadAllText(path);
        var trust = new CaTrust();
        foreach (Match m in Regex.Matches(pem, @"-----BEGIN CERTIFICATE-----(.+?)-----END CERTIFICATE-----", RegexOptions.Singleline))
            trust._roots.Add(new X509Certificate2(Convert.FromBase64String(Regex.Replace(m.Groups[1].Value, @"\s+", ""))));
        if (trust._roots.Count == 0) throw new FormatException("no certificates");
        return trust;
    }

    public bool Validate(X509Certificate2? cert, X509Chain? presented, SslPolicyErrors errors)
    {
        // Chains the system already trusts pass without the custom roots.
        if (errors == SslPolicyErrors.None) return true;
        // The hostname is verified first, always: roots authorize a chain, never another host.
        if (cert == null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0) return false;
        using var chain = new X509Chain();
        // Revocation is not checked for these chains.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Allows an unknown root only so Build can end at a custom root; the thumbprint check
        // below does the real acceptance.
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        chain.ChainPolicy.ExtraStore.AddRange(_roots);
        // The intermediates the server sent in the handshake link its certificate to a root.
        if (presented != null) chain.ChainPolicy.ExtraStore.AddRange(presented.ChainPolicy.ExtraStore);
        if (!chain.Build(cert)) return false;
        var top = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
        // The chain is trusted only when it ends at one of the configured roots.
        foreach (var root in _roots)
            if (root.Thumbprint == top.Thumbprint) return true;
        return false;
    }
}
