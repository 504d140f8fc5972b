/*
 * JSON-mapped patcher settings. System.Text.Json fills only the keys that are present, so each
 * property initializer is the value used when its key is missing from the JSON. The updater reads
 * the server base, the timeout and the game paths from here.
 */
using System.Text.Json.Serialization;

namespace CalraDex.Models;

public sealed class PatcherConfig
{
    /// <summary>
    /// Base that each file's manifest url is resolved against, through ManifestClient.MakeUrl, when
    /// download URLs are built.
    /// </summary>
    [JsonPropertyName("serverBaseUrl")]
    public string ServerBaseUrl { get; set; } = "http://127.0.0.1/patch/";

    [JsonPropertyName("manifestPublicKeyPem")]
    public string? ManifestPublicKeyPem { get; set; }

    [JsonPropertyName("manifestPath")]
    public string ManifestPath { get; set; } = "manifest.json";

    [JsonPropertyName("clientExe")]
    public string ClientExe { get; set; } = "client.exe";

    [JsonPropertyName("settingsExe")]
    public string SettingsExe { get; set; } = "nastaveni.exe";

    [JsonPropertyName("gameArch")]
    public string GameArch { get; set; } = "x86";

    [JsonPropertyName("vcRedistX86")]
    public string VcRedistX86 { get; set; } = "prereq/VC_redist.x86.exe";

    [JsonPropertyName("vc120RedistX86")]
    public string Vc120RedistX86 { get; set; } = "prereq/vcredist_x86_2013.exe";

    [JsonPropertyName("directX9")]
    public string DirectX9 { get; set; } = "prereq/directx_Jun2010_redist.exe";

    [JsonPropertyName("wikiUrl")]
    public string WikiUrl { get; set; } = "https://YOUR-DOMAIN.TLD/wiki/";

    [JsonPropertyName("websiteUrl")]
    public string WebsiteUrl { get; set; } = "https://YOUR-DOMAIN.TLD/";

    [JsonPropertyName("discordUrl")]
    public string DiscordUrl { get; set; } = "https://discord.gg/YOURINVITE";

    [JsonPropertyName("facebookUrl")]
    public string FacebookUrl { get; set; } = "https://facebook.com/YOURPAGE";

    [JsonPropertyName("verifyMode")]
    public string VerifyMode { get; set; } = "Fast";

    /// <summary>
    /// UpdaterEngine clamps this value to the range 3 to 60 before using it as the timeout for both
    /// the manifest fetch and the file downloads. For example, 8 stays 8 seconds, 1 becomes 3, and
    /// 120 becomes 60.
    /// </summary>
    [JsonPropertyName("networkTimeoutSeconds")]
    public int NetworkTimeoutSeconds { get; set; } = 8;

    [JsonPropertyName("downloadConcurrency")]
    public int DownloadConcurrency { get; set; } = 2;
}
