/*
 * Builds the sing-box config used at run time. It reads the config.json template next to sing-box,
 * puts the server-supplied node in place of the outbound tagged proxy and adjusts the result from
 * AppSettings. It then writes indented JSON to runtime/singbox.runtime.json under local
 * application data and returns that path. The settings steps run in a fixed order on the one
 * JsonObject tree: mixed-in port, TUN inbound, LAN bypass CIDRs, domain-suffix rules and finally
 * updated rule-set paths. A missing template, a root that is not an object, or a missing outbounds
 * array or proxy outbound throws before anything is written. A missing inbounds array throws in
 * the TUN step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using selrodor.Models;

namespace selrodor.Services;

public sealed class SingboxRuntimeConfigService
{
    /// <summary>
    /// Used when there are no settings or when NormalizeProxyPort rejects the configured port.
    /// </summary>
    private const int DefaultProxyPort = 32081;
    /// <summary>
    /// Reserved, so the proxy port is never set to this value.
    /// </summary>
    private const int ClashApiPort = 39090;

    public string BuildRuntimeConfig(JsonNode proxyOutboundConfig, AppSettings? settings = null)
    {
        var templatePath = Path.Combine(AppPathService.SingboxDirectory, "config.json");

        if (!File.Exists(templatePath))
        {
            throw new FileNotFoundException(
                $"未找到 sing-box 配置模板。{AppPathService.SingboxExtractionHelpMessage}",
                templatePath);
        }

        // Malformed JSON makes Parse throw; valid JSON whose root is not an object gets the
        // message below.
        var rootNode = JsonNode.Parse(File.ReadAllText(templatePath)) as JsonObject;
        if (rootNode is null)
        {
            throw new InvalidOperationException("sing-box 配置模板格式不正确。");
        }

        var outbounds = rootNode["outbounds"] as JsonArray;
        if (outbounds is null)
        {
            throw new InvalidOperationException("sing-box 配置模板缺少 outbounds。");
        }

        var proxyOutboundIndex = -1;
        // Only the first outbound tagged proxy, compared ignoring case, is replaced; any later
        // ones stay as they are.
        for (var i = 0; i < outbounds.Count; i++)
        {
            if (outbounds[i] is not JsonObject outbound)
            {
                continue;
            }

            var tag = outbound["tag"]?.GetValue<string>();
            if (string.Equals(tag, "proxy", StringComparison.OrdinalIgnoreCase))
            {
                proxyOutboundIndex = i;
                break;
            }
        }

        if (proxyOutboundIndex < 0)
        {
            throw new InvalidOperationException("sing-box 配置模板缺少 proxy 出站。");
        }

        // A clone is inserted because a JsonNode can belong to only one parent, and the caller's
        // node may already have one.
        var runtimeProxyNode = proxyOutboundConfig.DeepClone();
        if (runtimeProxyNode is null)
        {
            throw new InvalidOperationException("服务端未返回有效的节点配置。");
        }

        // The server node takes the template's "proxy" slot. It always gets that tag, since the
        // template's rules name the outbound by it.
        if (runtimeProxyNode is JsonObject proxyObj)
        {
            proxyObj["tag"] = "proxy";
        }

        outbounds[proxyOutboundIndex] = runtimeProxyNode;
        // Both ApplyMixedInboundProxyPort and ApplyTunInbound run NormalizeProxyPort on the same
        // setting, so the TUN HTTP proxy points at the port that mixed-in listens on.
        ApplyMixedInboundProxyPort(rootNode, settings);
        ApplyTunInbound(rootNode, settings);
        ApplyLanBypassCidrs(rootNode, settings);
        ApplyCustomDomainSuffixes(rootNode, settings);
        ApplyUpdatedRuleSetPaths(rootNode);

        var runtimeDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "selrodor",
            "runtime");
        Directory.CreateDirectory(runtimeDirectory);

        var runtimeFilePath = Path.Combine(runtimeDirectory, "singbox.runtime.json");
        // FileMode.Create truncates an earlier runtime file. The writer is disposed before the
        // stream when the method returns, so the JSON is flushed before the caller can read the
        // path.
        using var stream = new FileStream(runtimeFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        rootNode.WriteTo(writer);
        return runtimeFilePath;
    }

    private static void ApplyMixedInboundProxyPort(JsonObject root, AppSettings? settings)
    {
        if (root["inbounds"] is not JsonArray inbounds)
        {
            return;
        }

        // A setting of 80 becomes 32081; 40000 stays 40000.
        var proxyPort = NormalizeProxyPort(settings?.ProxyPort ?? DefaultProxyPort);
        foreach (var item in inbounds)
        {
            if (item is not JsonObject inbound)
            {
                continue;
            }

            var tag = inbound["tag"]?.GetValue<string>();
            if (string.Equals(tag, "mixed-in", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first inbound tagged mixed-in gets the port; if there is none, nothing
                // changes.
                inbound["listen_port"] = proxyPort;
                return;
            }
        }
    }

    private static void ApplyUpdatedRuleSetPaths(JsonObject root)
    {
        // Without updated rule sets, the template's own paths are kept.
        if (!SrsRuleSetUpdateService.HasUpdatedRuleSets())
        {
            return;
        }

        if (root["route"]?["rule_set"] is not JsonArray ruleSets)
        {
            return;
        }

        foreach (var item in ruleSets)
        {
            if (item is not JsonObject ruleSet)
            {
                continue;
            }

            var tag = ruleSet["tag"]?.GetValue<string>();
            if (tag is null)
            {
                continue;
            }

            // Only geosite-cn and geoip-cn are redirected; other rule sets keep their template
            // paths.
            if (string.Equals(tag, "geosite-cn", StringComparison.OrdinalIgnoreCase))
            {
                ruleSet["path"] = SrsRuleSetUpdateService.GetGeositeRuleSetPath();
            }
            else if (string.Equals(tag, "geoip-cn", StringComparison.OrdinalIgnoreCase))
            {
                ruleSet["path"] = SrsRuleSetUpdateService.GetGeoipRuleSetPath();
            }
        }
    }

    private static void ApplyTunInbound(JsonObject root, AppSettings? settings)
    {
        // The mode is trimmed and lowercased, so " TUN " selects TUN.
        var connectionMode = settings?.VpnConnectionMode?.Trim().ToLowerInvariant();
        var proxyPort = NormalizeProxyPort(settings?.ProxyPort ?? DefaultProxyPort);
        if (root["inbounds"] is not JsonArray inbounds)
        {
            throw new InvalidOperationException("sing-box 配置模板缺少 inbounds。");
        }

        // Iterating backward keeps RemoveAt from shifting indexes not yet visited. Every tun-in
        // from the template is removed, so only the setting decides whether one exists.
        for (var i = inbounds.Count - 1; i >= 0; i--)
        {
            if (inbounds[i] is not JsonObject inbound)
            {
                continue;
            }

            var tag = inbound["tag"]?.GetValue<string>();
            if (string.Equals(tag, "tun-in", StringComparison.OrdinalIgnoreCase))
            {
                inbounds.RemoveAt(i);
            }
        }

        if (!string.Equals(connectionMode, "tun", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        inbounds.Insert(0, new JsonObject
        {
            ["type"] = "tun",
            ["tag"] = "tun-in",
            ["mtu"] = 1500,
            ["address"] = "172.19.0.1/30",
            ["auto_route"] = true,
            ["strict_route"] = true,
            ["stack"] = "system",
            ["platform"] = new JsonObject
            {
                ["http_proxy"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["server"] = "127.0.0.1",
                    ["server_port"] = proxyPort,
                }
            }
        });
    }

    private static int NormalizeProxyPort(int port)
    {
        // Rejects ports below 1024, above 65535 and the Clash API port, so 39090 becomes 32081.
        if (port < 1024 || port > 65535 || port == ClashApiPort)
        {
            return DefaultProxyPort;
        }

        return port;
    }

    private static void ApplyCustomDomainSuffixes(JsonObject root, AppSettings? settings)
    {
        if (settings is null)
        {
            return;
        }

        // Once RouteRulesInitialized is set, the user lists replace the template's suffix rules
        // for each target. An empty list removes those rules entirely.
        if (settings.RouteRulesInitialized)
        {
            SetDomainSuffixes(
                root["dns"]?["rules"] as JsonArray,
                targetPropertyName: "server",
                targetPropertyValue: "localDns",
                settings.DirectDomainSuffixes);
            SetDomainSuffixes(
                root["dns"]?["rules"] as JsonArray,
                targetPropertyName: "server",
                targetPropertyValue: "proxyDns",
                settings.ProxyDomainSuffixes);

            SetDomainSuffixes(
                root["route"]?["rules"] as JsonArray,
                targetPropertyName: "outbound",
                targetPropertyValue: "direct",
                settings.DirectDomainSuffixes);
            SetDomainSuffixes(
                root["route"]?["rules"] as JsonArray,
                targetPropertyName: "outbound",
                targetPropertyValue: "proxy",
                settings.ProxyDomainSuffixes);
            return;
        }

        // Before initialization, the user suffixes are only appended to the first existing suffix
        // rule of each target, so the template's entries stay.
        AddDomainSuffixes(
            root["dns"]?["rules"] as JsonArray,
            targetPropertyName: "server",
            targetPropertyValue: "localDns",
            settings.DirectDomainSuffixes);
        AddDomainSuffixes(
            root["dns"]?["rules"] as JsonArray,
            targetPropertyName: "server",
            targetPropertyValue: "proxyDns",
            settings.ProxyDomainSuffixes);

        AddDomainSuffixes(
            root["route"]?["rules"] as JsonArray,
            targetPropertyName: "outbound",
            targetPropertyValue: "direct",
            settings.DirectDomainSuffixes);
        AddDomainSuffixes(
            root["route"]?["rules"] as JsonArray,
            targetPropertyName: "outbound",
            targetPropertyValue: "proxy",
            settings.ProxyDomainSuffixes);
    }

    private static void ApplyLanBypassCidrs(JsonObject root, AppSettings? settings)
    {
        if (root["route"]?["rules"] is not JsonArray rules)
        {
            return;
        }

        // A custom list is used only when it has entries; otherwise the three private IPv4 ranges
        // apply. Entries are trimmed, blanks dropped and duplicates removed ignoring case.
        var cidrs = (settings?.LanBypassCidrs is { Count: > 0 } customCidrs
            ? customCidrs
            : new List<string> { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16" })
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Reached only when the custom list holds nothing but blank entries.
        if (cidrs.Count == 0)
        {
            return;
        }

        foreach (var item in rules)
        {
            if (item is not JsonObject rule)
            {
                continue;
            }

            // Remove returns true only when the property existed. The first rule using
            // ip_is_private has that flag replaced by the explicit CIDRs and is sent direct.
            if (rule.Remove("ip_is_private"))
            {
                rule["ip_cidr"] = CreateStringArray(cidrs);
                rule["outbound"] = "direct";
                return;
            }

            var outbound = rule["outbound"]?.GetValue<string>();
            // Otherwise the first direct rule that already has an ip_cidr array gets the missing
            // CIDRs appended.
            if (string.Equals(outbound, "direct", StringComparison.OrdinalIgnoreCase) && rule["ip_cidr"] is JsonArray ruleCidrs)
            {
                MergeStringArray(ruleCidrs, cidrs);
                return;
            }
        }

        // With neither kind of rule, a new direct CIDR rule is placed first in the rule list.
        rules.Insert(0, new JsonObject
        {
            ["ip_cidr"] = CreateStringArray(cidrs),
            ["outbound"] = "direct",
        });
    }

    private static void AddDomainSuffixes(
        JsonArray? rules,
        string targetPropertyName,
        string targetPropertyValue,
        IEnumerable<string>? domainSuffixes)
    {
        var normalizedDomainSuffixes = NormalizeDomainSuffixes(domainSuffixes);
        // A null list, a list that is empty after normalization, or a missing rules array leaves
        // the config unchanged.
        if (rules is null || normalizedDomainSuffixes is null || normalizedDomainSuffixes.Count == 0)
        {
            return;
        }

        foreach (var item in rules)
        {
            if (item is not JsonObject rule)
            {
                continue;
            }

            var targetValue = rule[targetPropertyName]?.GetValue<string>();
            if (!string.Equals(targetValue, targetPropertyValue, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A matching rule without a domain_suffix array is skipped and the search goes on.
            // Only the first rule that has one is extended, then the method returns.
            if (rule["domain_suffix"] is not JsonArray existingSuffixes)
            {
                continue;
            }

            // The existing entries are collected ignoring case, so adding "Example.com" to a rule
            // holding "example.com" changes nothing.
            var existing = existingSuffixes
                .OfType<JsonValue>()
                .Select(value => value.GetValue<string>())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var domainSuffix in normalizedDomainSuffixes)
            {
                if (existing.Add(domainSuffix))
                {
                    existingSuffixes.Add(domainSuffix);
                }
            }

            return;
        }
    }

    private static void SetDomainSuffixes(
        JsonArray? rules,
        string targetPropertyName,
        string targetPropertyValue,
        IEnumerable<string>? domainSuffixes)
    {
        // A null list counts as empty here and therefore deletes the target's suffix rules; in
        // AddDomainSuffixes a null list changes nothing.
        var normalizedDomainSuffixes = NormalizeDomainSuffixes(domainSuffixes) ?? [];
        if (rules is null)
        {
            return;
        }

        if (normalizedDomainSuffixes.Count == 0)
        {
            RemoveDomainSuffixRules(rules, targetPropertyName, targetPropertyValue);
            return;
        }

        // The first matching rule gets the new list and any further suffix rules for the same
        // target are deleted, so one rule per target remains.
        var existingIndex = FindDomainSuffixRuleIndex(rules, targetPropertyName, targetPropertyValue);
        if (existingIndex >= 0 && rules[existingIndex] is JsonObject existingRule)
        {
            existingRule["domain_suffix"] = CreateStringArray(normalizedDomainSuffixes);
            RemoveDuplicateDomainSuffixRules(rules, targetPropertyName, targetPropertyValue, existingIndex);
            return;
        }

        // The new rule goes just before the first rule with the same target, even one without
        // domain_suffix, or at the end when there is none.
        var insertIndex = FindDomainSuffixRuleInsertIndex(rules, targetPropertyName, targetPropertyValue);
        rules.Insert(insertIndex, new JsonObject
        {
            ["domain_suffix"] = CreateStringArray(normalizedDomainSuffixes),
            ["clash_mode"] = "rule",
            [targetPropertyName] = targetPropertyValue,
        });
    }

    private static List<string>? NormalizeDomainSuffixes(IEnumerable<string>? domainSuffixes)
    {
        if (domainSuffixes is null)
        {
            return null;
        }

        // " .Example.COM " becomes "example.com"; entries that are equal after this step appear
        // once.
        return domainSuffixes
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim().TrimStart('.').ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns -1 when no rule has both the target and a domain_suffix array.
    /// </summary>
    private static int FindDomainSuffixRuleIndex(JsonArray rules, string targetPropertyName, string targetPropertyValue)
    {
        for (var i = 0; i < rules.Count; i++)
        {
            if (IsDomainSuffixRuleForTarget(rules[i], targetPropertyName, targetPropertyValue))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Unlike FindDomainSuffixRuleIndex, this matches on the target alone. It returns rules.Count
    /// when there is no match, which makes Insert append.
    /// </summary>
    private static int FindDomainSuffixRuleInsertIndex(JsonArray rules, string targetPropertyName, string targetPropertyValue)
    {
        for (var i = 0; i < rules.Count; i++)
        {
            if (rules[i] is not JsonObject rule)
            {
                continue;
            }

            var targetValue = rule[targetPropertyName]?.GetValue<string>();
            if (string.Equals(targetValue, targetPropertyValue, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return rules.Count;
    }

    private static void RemoveDomainSuffixRules(JsonArray rules, string targetPropertyName, string targetPropertyValue)
    {
        // Iterating backward keeps each RemoveAt from shifting indexes still to be checked.
        for (var i = rules.Count - 1; i >= 0; i--)
        {
            if (IsDomainSuffixRuleForTarget(rules[i], targetPropertyName, targetPropertyValue))
            {
                rules.RemoveAt(i);
            }
        }
    }

    private static void RemoveDuplicateDomainSuffixRules(JsonArray rules, string targetPropertyName, string targetPropertyValue, int keepIndex)
    {
        // Going backward, keepIndex is passed before any removal below it, so it still points at
        // the kept rule.
        for (var i = rules.Count - 1; i >= 0; i--)
        {
            if (i != keepIndex && IsDomainSuffixRuleForTarget(rules[i], targetPropertyName, targetPropertyValue))
            {
                rules.RemoveAt(i);
            }
        }
    }

    private static bool IsDomainSuffixRuleForTarget(JsonNode? ruleNode, string targetPropertyName, string targetPropertyValue)
    {
        if (ruleNode is not JsonObject rule)
        {
            return false;
        }

        var targetValue = rule[targetPropertyName]?.GetValue<string>();
        // A rule matches only when the target property equals the value ignoring case and it
        // carries a domain_suffix array.
        return string.Equals(targetValue, targetPropertyValue, StringComparison.OrdinalIgnoreCase)
               && rule["domain_suffix"] is JsonArray;
    }

    private static JsonArray CreateStringArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values)
        {
            array.Add(value);
        }

        return array;
    }

    private static void MergeStringArray(JsonArray array, IEnumerable<string> values)
    {
        var existing = array.OfType<JsonValue>()
            .Select(value => value.GetValue<string>())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var value in values)
        {
            if (existing.Add(value))
            {
                array.Add(value);
            }
        }
    }
}
