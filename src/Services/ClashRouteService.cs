using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace selrodor.Services;

/// <summary>
/// Reads and changes the route mode of the running sing-box through its Clash API on 127.0.0.1.
/// </summary>
public sealed class ClashRouteService
{
    private readonly HttpClient _httpClient;

    public ClashRouteService(int clashApiPort)
    {
        // The controller is local, so the system proxy (which may point at sing-box itself) is
        // never used.
        _httpClient = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{clashApiPort}"),
            Timeout = TimeSpan.FromSeconds(5),
        };
    }

    /// <summary>
    /// The mode sing-box reports, normalised; an unknown mode gives an empty string.
    /// </summary>
    public async Task<string> GetModeAsync()
    {
        var configs = await _httpClient.GetFromJsonAsync<JsonObject>("/configs");
        return NormalizeRouteMode(configs?["mode"]?.GetValue<string>());
    }

    public async Task SetModeAsync(string routeMode)
    {
        using var content = new StringContent(JsonSerializer.Serialize(new { mode = routeMode }), Encoding.UTF8, "application/json");
        using var response = await _httpClient.PatchAsync("/configs", content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// "rule" or "global" whatever the case and surrounding spaces; anything else is empty.
    /// </summary>
    public static string NormalizeRouteMode(string? routeMode) => routeMode?.Trim().ToLowerInvariant() switch
    {
        "rule" => "rule",
        "global" => "global",
        _ => string.Empty,
    };
}
