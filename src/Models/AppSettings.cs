namespace selrodor.Models;

/// <summary>
/// The user's preferences, stored as JSON by AppSettingsStore.
/// </summary>
public sealed class AppSettings
{
    public int? SelectedNodeId { get; set; }

    public string VpnConnectionMode { get; set; } = "systemProxy";

    public int ProxyPort { get; set; } = 32081;

    public string RouteMode { get; set; } = "global";

    public List<string> DirectDomainSuffixes { get; set; } = new();

    public List<string> ProxyDomainSuffixes { get; set; } = new();

    public List<string> LanBypassCidrs { get; set; } = new();

    /// <summary>
    /// True once the user has saved the route rules; from then on the two domain lists replace the
    /// template's lists instead of being added to them.
    /// </summary>
    public bool RouteRulesInitialized { get; set; }

    public string? SrsRulesUpdatedAt { get; set; }

    public string? OfficialWebsite { get; set; }

    public string? SupportEmail { get; set; }

    public string? AppVersionCheckedAt { get; set; }
}
