/*
 * Checks the JSON that SingboxRuntimeConfigService.BuildRuntimeConfig writes for a node outbound
 * and a set of settings. Each test parses the written file and reads its outbounds, inbounds,
 * route rules, DNS rules and rule sets. The system-proxy case shows user domains appended to the
 * template lists, one inbound on the chosen port and the default LAN ranges. The TUN case shows
 * saved rules replacing the template lists. The tagged-node case shows the node moved into the
 * "proxy" slot that the rules refer to. The helpers find outbounds by tag and domain_suffix rules
 * by their outbound or DNS server.
 */
using System.Text.Json.Nodes;
using selrodor.Models;
using selrodor.Services;
using Xunit;

namespace selrodor.Tests;

public class SingboxRuntimeConfigServiceTests
{
    private static readonly JsonNode NodeOutbound = JsonNode.Parse(
        """{"type":"shadowsocks","server":"tokyo-1.node.example","server_port":8388,"method":"2022-blake3-aes-128-gcm","password":"a2V5"}""")!;

    [Fact]
    public void SystemProxyConfigTakesTheNodeThePortTheDefaultLanAndAddsUserDomains()
    {
        // RouteRulesInitialized is false here, so user domains are normalised (".Example.CN"
        // becomes "example.cn") and appended after the template entries instead of replacing them.
        var root = Build(new AppSettings
        {
            ProxyPort = 40123,
            DirectDomainSuffixes = [".Example.CN"],
            ProxyDomainSuffixes = ["google.com", "openai.com"],
        });

        var proxy = Outbound(root, "proxy");
        Assert.Equal("shadowsocks", proxy["type"]!.GetValue<string>());
        Assert.Equal("tokyo-1.node.example", proxy["server"]!.GetValue<string>());
        Assert.NotNull(Outbound(root, "direct"));

        var inbounds = root["inbounds"]!.AsArray();
        Assert.Single(inbounds);
        Assert.Equal(40123, inbounds[0]!["listen_port"]!.GetValue<int>());

        var rules = root["route"]!["rules"]!.AsArray();
        // LAN bypass is written as explicit ip_cidr ranges, not as an ip_is_private rule; with no
        // saved ranges, the three private IPv4 blocks are used.
        Assert.DoesNotContain(rules, rule => rule!["ip_is_private"] is not null);
        Assert.Equal(["10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16"], Strings(rules.Single(rule => rule!["ip_cidr"] is not null)!["ip_cidr"]));

        Assert.Equal(["qq.com", "taobao.com", "baidu.com", "example.cn"], DomainSuffixes(rules, "outbound", "direct"));
        Assert.Equal(["google.com", "youtube.com", "github.com", "openai.com"], DomainSuffixes(rules, "outbound", "proxy"));
        // The direct list is repeated in a DNS rule that sends those names to the localDns server.
        Assert.Equal(["qq.com", "taobao.com", "baidu.com", "example.cn"], DomainSuffixes(root["dns"]!["rules"]!.AsArray(), "server", "localDns"));

        // No rule-set update has been downloaded, so the template's bundled files stay.
        var ruleSetPaths = root["route"]!["rule_set"]!.AsArray().Select(ruleSet => ruleSet!["path"]!.GetValue<string>());
        Assert.Equal(["geosite-cn.srs", "geoip-cn.srs"], ruleSetPaths);
    }

    [Fact]
    public void TunConfigAddsTheAdapterAndSavedRulesReplaceTheTemplateLists()
    {
        var root = Build(new AppSettings
        {
            VpnConnectionMode = " TUN ",
            ProxyPort = 39090,
            LanBypassCidrs = ["10.1.0.0/16", " 10.1.0.0/16"],
            RouteRulesInitialized = true,
            DirectDomainSuffixes = ["example.cn"],
            ProxyDomainSuffixes = [],
        });

        var inbounds = root["inbounds"]!.AsArray();
        Assert.Equal("tun-in", inbounds[0]!["tag"]!.GetValue<string>());
        // The Clash API port is not a valid proxy port, so both inbounds fall back to 32081.
        Assert.Equal(32081, inbounds[0]!["platform"]!["http_proxy"]!["server_port"]!.GetValue<int>());
        Assert.Equal(32081, inbounds[1]!["listen_port"]!.GetValue<int>());

        var rules = root["route"]!["rules"]!.AsArray();
        Assert.Equal(["10.1.0.0/16"], Strings(rules.Single(rule => rule!["ip_cidr"] is not null)!["ip_cidr"]));
        Assert.Equal(["example.cn"], DomainSuffixes(rules, "outbound", "direct"));
        Assert.Null(DomainSuffixes(rules, "outbound", "proxy"));
        Assert.Null(DomainSuffixes(root["dns"]!["rules"]!.AsArray(), "server", "proxyDns"));
    }

    [Fact]
    public void ANodeWithItsOwnTagStillTakesTheProxySlotTheRulesName()
    {
        // A deep clone keeps the shared static outbound unchanged for the other tests.
        var node = NodeOutbound.DeepClone();
        node["tag"] = "tokyo-1";
        var root = Build(new AppSettings(), node);

        var tags = root["outbounds"]!.AsArray().Select(outbound => outbound!["tag"]!.GetValue<string>()).ToList();
        // The node's own tag is replaced by "proxy" and the order is proxy then direct. Every rule
        // outbound and route.final must name one of these tags, so the node's tag cannot leave a
        // rule with no target.
        Assert.Equal(["proxy", "direct"], tags);
        Assert.Equal("tokyo-1.node.example", Outbound(root, "proxy")["server"]!.GetValue<string>());
        var route = root["route"]!;
        Assert.All(route["rules"]!.AsArray().Where(rule => rule!["outbound"] is not null), rule => Assert.Contains(rule!["outbound"]!.GetValue<string>(), tags));
        Assert.Contains(route["final"]!.GetValue<string>(), tags);
    }

    private static JsonObject Build(AppSettings settings, JsonNode? node = null)
    {
        // BuildRuntimeConfig returns a file path, so the result is read from disk and parsed.
        var path = new SingboxRuntimeConfigService().BuildRuntimeConfig(node ?? NodeOutbound, settings);
        return JsonNode.Parse(File.ReadAllText(path))!.AsObject();
    }

    private static JsonObject Outbound(JsonObject root, string tag)
        => root["outbounds"]!.AsArray().Single(outbound => outbound!["tag"]!.GetValue<string>() == tag)!.AsObject();

    private static List<string> Strings(JsonNode? array)
        => array!.AsArray().Select(value => value!.GetValue<string>()).ToList();

    /// <summary>
    /// Returns the domain_suffix list of the first rule whose targetName field equals targetValue
    /// and that has a domain_suffix, or null if none does; the "?." skips rules that lack the
    /// field.
    /// </summary>
    private static List<string>? DomainSuffixes(JsonArray rules, string targetName, string targetValue)
    {
        var rule = rules.FirstOrDefault(item => item![targetName]?.GetValue<string>() == targetValue && item["domain_suffix"] is not null);
        return rule is null ? null : Strings(rule["domain_suffix"]);
    }
}
