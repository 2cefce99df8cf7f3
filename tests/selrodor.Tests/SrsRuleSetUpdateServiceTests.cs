/*
 * Checks the rule-set update against a local HttpListener. The constructor serves the two .srs
 * paths from _served on a free port and points SELRODOR_RULES_BASE_URL at it, so
 * SrsRuleSetUpdateService downloads from there. A successful update writes the bytes to
 * GetGeositeRuleSetPath and GetGeoipRuleSetPath, and the next runtime config refers to those
 * files. A failed download of either file must throw and leave the previous pair untouched.
 * Dispose closes the listener, clears the variable and deletes both files.
 */
using System.Net;
using System.Text.Json.Nodes;
using selrodor.Models;
using selrodor.Services;
using Xunit;

namespace selrodor.Tests;

/// <summary>
/// The settings page's rule-set update, with the two files served from 127.0.0.1 through
/// SELRODOR_RULES_BASE_URL.
/// </summary>
public class SrsRuleSetUpdateServiceTests : IDisposable
{
    /// <summary>
    /// Request paths under /rules, mapped to the bodies to send; tests change entries to alter the
    /// next answer, and a null body means 404.
    /// </summary>
    private readonly Dictionary<string, byte[]?> _served = new()
    {
        ["/geosite/cn.srs"] = [1, 2, 3],
        ["/geoip/cn.srs"] = [4, 5],
    };

    private readonly HttpListener _listener = new();

    public SrsRuleSetUpdateServiceTests()
    {
        var baseUrl = $"http://127.0.0.1:{TestSupport.GetFreePort()}/rules";
        _listener.Prefixes.Add($"{baseUrl}/");
        _listener.Start();
        // The serving loop is started and not awaited; it ends when Dispose closes the listener.
        _ = ServeAsync();
        Environment.SetEnvironmentVariable("SELRODOR_RULES_BASE_URL", baseUrl);
    }

    public void Dispose()
    {
        _listener.Close();
        Environment.SetEnvironmentVariable("SELRODOR_RULES_BASE_URL", null);
        File.Delete(SrsRuleSetUpdateService.GetGeositeRuleSetPath());
        File.Delete(SrsRuleSetUpdateService.GetGeoipRuleSetPath());
    }

    [Fact]
    public async Task UpdatedRuleSetsLandInPlaceAndTheNextConnectUsesThem()
    {
        await new SrsRuleSetUpdateService().UpdateAsync();

        Assert.Equal([1, 2, 3], File.ReadAllBytes(SrsRuleSetUpdateService.GetGeositeRuleSetPath()));
        Assert.Equal([4, 5], File.ReadAllBytes(SrsRuleSetUpdateService.GetGeoipRuleSetPath()));

        var runtimeConfigPath = new SingboxRuntimeConfigService().BuildRuntimeConfig(
            JsonNode.Parse("""{"type":"direct"}""")!,
            new AppSettings());
        var ruleSets = JsonNode.Parse(File.ReadAllText(runtimeConfigPath))!["route"]!["rule_set"]!.AsArray()
            .ToDictionary(ruleSet => ruleSet!["tag"]!.GetValue<string>(), ruleSet => ruleSet!["path"]!.GetValue<string>());
        Assert.Equal(SrsRuleSetUpdateService.GetGeositeRuleSetPath(), ruleSets["geosite-cn"]);
        Assert.Equal(SrsRuleSetUpdateService.GetGeoipRuleSetPath(), ruleSets["geoip-cn"]);
    }

    [Theory]
    [InlineData(null)]
    [InlineData(new byte[0])]
    public async Task AFailedDownloadKeepsTheExistingPair(byte[]? geoipBody)
    {
        // The first update sets up a known good pair. Then geosite would change to 9,9,9 while
        // geoip returns a 404 or an empty body. The failed update must not replace geosite either,
        // so the two files stay a matching pair.
        await new SrsRuleSetUpdateService().UpdateAsync();
        _served["/geosite/cn.srs"] = [9, 9, 9];
        _served["/geoip/cn.srs"] = geoipBody;

        await Assert.ThrowsAnyAsync<Exception>(() => new SrsRuleSetUpdateService().UpdateAsync());

        Assert.Equal([1, 2, 3], File.ReadAllBytes(SrsRuleSetUpdateService.GetGeositeRuleSetPath()));
        Assert.Equal([4, 5], File.ReadAllBytes(SrsRuleSetUpdateService.GetGeoipRuleSetPath()));
    }

    /// <summary>
    /// Answers each path with its bytes; a null entry or an unknown path is a 404.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            // Removes the "/rules" prefix, so "/rules/geoip/cn.srs" becomes the key
            // "/geoip/cn.srs".
            var path = context.Request.Url!.AbsolutePath["/rules".Length..];
            if (_served.TryGetValue(path, out var body) && body is not null)
            {
                // An empty array is sent as a 200 with length 0, which is the empty-body failure
                // case.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }
}
