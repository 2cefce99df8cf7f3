using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace selrodor.Services;

/// <summary>
/// Reads, formats and validates what the route rules editor and the proxy port box hold.
/// </summary>
public sealed class RouteRulesService
{
    private static readonly Regex DomainPattern = new(
        "^(?=.{1,253}$)[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?(\\.[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?)*$",
        RegexOptions.CultureInvariant);

    private readonly int _clashApiPort;

    public RouteRulesService(int clashApiPort)
    {
        _clashApiPort = clashApiPort;
    }

    /// <summary>
    /// The domain_suffix lists of the template's first direct and first proxy route rule. A
    /// missing or unreadable template gives two empty lists, so the editor still opens.
    /// </summary>
    public TemplateDomainRules LoadTemplateDomainRules()
    {
        try
        {
            var templatePath = Path.Combine(AppPathService.SingboxDirectory, "config.json");
            var rules = JsonNode.Parse(File.ReadAllText(templatePath))?["route"]?["rules"] as JsonArray;
            return new TemplateDomainRules(
                ReadDomainSuffixes(rules, "direct"),
                ReadDomainSuffixes(rules, "proxy"));
        }
        catch
        {
            return new TemplateDomainRules([], []);
        }
    }

    /// <summary>
    /// Both lists in order, trimmed, without blanks or case-insensitive repeats.
    /// </summary>
    public List<string> MergeRouteRuleValues(IEnumerable<string>? first, IEnumerable<string>? second)
        => (first ?? []).Concat(second ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// One value a line, as the editor boxes show them.
    /// </summary>
    public string FormatRouteRuleLines(IEnumerable<string>? values)
        => string.Join("\r\n", values ?? []);

    /// <summary>
    /// One domain a line; a leading dot is dropped and the case lowered, as sing-box matches them.
    /// </summary>
    public List<string> ParseDomainRules(string? text, string boxName)
        => ParseLines(text, boxName, "域名", line =>
        {
            var domain = line.TrimStart('.').ToLowerInvariant();
            return DomainPattern.IsMatch(domain) ? domain : null;
        });

    /// <summary>
    /// One IPv4 or IPv6 CIDR a line, such as 192.168.0.0/16.
    /// </summary>
    public List<string> ParseCidrRules(string? text, string boxName)
        => ParseLines(text, boxName, "CIDR 网段", line =>
        {
            var parts = line.Split('/');
            return parts.Length == 2
                   && IPAddress.TryParse(parts[0], out var address)
                   && int.TryParse(parts[1], out var prefixLength)
                   && prefixLength >= 0
                   && prefixLength <= (address.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32)
                ? line
                : null;
        });

    /// <summary>
    /// A whole number from min to max that is not the Clash API port.
    /// </summary>
    public int ParseProxyPort(string? text, int minPort, int maxPort)
    {
        var value = text?.Trim() ?? string.Empty;
        if (!int.TryParse(value, out var port) || port < minPort || port > maxPort)
        {
            throw new RouteRulesValidationException($"本地代理端口“{value}”无效，请输入 {minPort} 到 {maxPort} 之间的整数。");
        }

        if (port == _clashApiPort)
        {
            throw new RouteRulesValidationException($"本地代理端口不能使用 {port}，该端口已被 Clash API 占用。");
        }

        return port;
    }

    private static List<string> ParseLines(string? text, string boxName, string entryKind, Func<string, string?> normalize)
    {
        var values = new List<string>();
        foreach (var line in (text ?? string.Empty).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var value = normalize(line)
                        ?? throw new RouteRulesValidationException($"{boxName}中的“{line}”不是有效的{entryKind}。");
            if (!values.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                values.Add(value);
            }
        }

        return values;
    }

    private static List<string> ReadDomainSuffixes(JsonArray? rules, string outbound)
    {
        var rule = rules?.OfType<JsonObject>().FirstOrDefault(item =>
            string.Equals(item["outbound"]?.GetValue<string>(), outbound, StringComparison.OrdinalIgnoreCase)
            && item["domain_suffix"] is JsonArray);
        return (rule?["domain_suffix"] as JsonArray)?.OfType<JsonValue>().Select(value => value.GetValue<string>()).ToList() ?? [];
    }
}

public sealed record TemplateDomainRules(List<string> DirectDomainSuffixes, List<string> ProxyDomainSuffixes);
