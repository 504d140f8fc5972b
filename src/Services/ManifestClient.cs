using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using CalraDex.Models;

namespace CalraDex.Services;

public sealed class ManifestClient : IDisposable
{
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _http;

    public ManifestClient(TimeSpan timeout)
    {
        _http = new HttpClient { Timeout = timeout };
    }

    /// <summary>
    /// Every failure throws, including a missing or wrong signature when a public key is configured.
    /// </summary>
    public async Task<PatchManifest> GetManifestAsync(PatcherConfig cfg, CancellationToken ct)
    {
        var url = MakeUrl(cfg.ServerBaseUrl, cfg.ManifestPath);
        var json = await _http.GetStringAsync(url, ct).ConfigureAwait(false);
        var manifest = JsonSerializer.Deserialize<PatchManifest>(json, ReadOptions)
            ?? throw new InvalidDataException("Manifest je prázdný.");

        if (!string.IsNullOrWhiteSpace(cfg.ManifestPublicKeyPem))
        {
            VerifySignature(manifest, cfg.ManifestPublicKeyPem);
        }

        return manifest;
    }

    /// <summary>
    /// The signature covers the UTF-8 JSON that System.Text.Json writes for the manifest with its
    /// signature set to null (RSA, SHA-256, PKCS#1 v1.5).
    /// </summary>
    private static void VerifySignature(PatchManifest manifest, string publicKeyPem)
    {
        var signatureBase64 = manifest.SignatureBase64;
        if (string.IsNullOrWhiteSpace(signatureBase64))
        {
            throw new InvalidDataException("Manifest není podepsaný.");
        }

        manifest.SignatureBase64 = null;
        var signedBytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
        manifest.SignatureBase64 = signatureBase64;

        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        if (!rsa.VerifyData(signedBytes, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new InvalidDataException("Podpis manifestu nesouhlasí.");
        }
    }

    /// <summary>
    /// An absolute http(s) url is kept; a relative one is resolved against the base taken as a
    /// folder, with or without its trailing '/'.
    /// </summary>
    public static string MakeUrl(string baseUrl, string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute)
            && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
        {
            return url;
        }

        var folder = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
        return new Uri(new Uri(folder), url).AbsoluteUri;
    }

    public static string AppendQueryParameter(string url, string name, string value)
    {
        var separator = !url.Contains('?')
            ? "?"
            : url.EndsWith('?') || url.EndsWith('&') ? "" : "&";
        return url + separator + Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value);
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
