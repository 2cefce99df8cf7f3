/*
 * Exercises RouteRulesService's text handling for the route-rules editor. It covers loading the
 * template's domain lists, merging stored values into them, formatting them one per line, and
 * parsing domain, CIDR and port input back. Parsing trims, lowercases and drops leading dots,
 * blanks and duplicates. A bad entry raises RouteRulesValidationException whose message holds both
 * the field label and the rejected text. The service gets the Clash API port so it can refuse that
 * port as a proxy port.
 */
using selrodor.Services;
using Xunit;

namespace selrodor.Tests;

public class RouteRulesServiceTests
{
    private const int ClashApiPort = 39090;
    private readonly RouteRulesService _service = new(ClashApiPort);

    [Fact]
    public void EditorShowsTheShippedTemplateRulesMergedWithStoredOnesAndReadsThemBack()
    {
        var template = _service.LoadTemplateDomainRules();
        Assert.Equal(["qq.com", "taobao.com", "baidu.com"], template.DirectDomainSuffixes);
        Assert.Equal(["google.com", "youtube.com", "github.com"], template.ProxyDomainSuffixes);

        // The merge keeps template order, drops the empty entry and folds the padded, upper-case
        // copy of the first template domain into it, so only example.org is appended.
        var merged = _service.MergeRouteRuleValues(template.DirectDomainSuffixes, [" QQ.com ", "example.org", ""]);
        var text = _service.FormatRouteRuleLines(merged);

        // Lines are joined with CRLF, and parsing the text must give back the merged list
        // unchanged, so formatting and parsing round-trip.
        Assert.Equal("qq.com\r\ntaobao.com\r\nbaidu.com\r\nexample.org", text);
        Assert.Equal(merged, _service.ParseDomainRules(text, "直连域名"));
    }

    [Fact]
    public void DomainRulesAreNormalisedAndABadEntryIsNamed()
    {
        // The first entry loses its spaces, leading dot and upper case, then matches the second
        // and is kept once; co.uk shows a two-label suffix is accepted.
        Assert.Equal(
            ["google.com", "co.uk"],
            _service.ParseDomainRules(" .Google.COM \n\n google.com\r\nco.uk", "代理域名"));

        var error = Assert.Throws<RouteRulesValidationException>(
            () => _service.ParseDomainRules("google.com\nhttps://www.youtube.com/", "代理域名"));
        Assert.Contains("代理域名", error.Message);
        Assert.Contains("https://www.youtube.com/", error.Message);
    }

    [Theory]
    [InlineData("10.0.0.0/33")]
    [InlineData("10.0.0.0")]
    [InlineData("fd00::/129")]
    [InlineData("lan")]
    public void CidrRulesAcceptIpv4AndIpv6RangesOnly(string badEntry)
    {
        // Mixed spacing and an IPv6 range parse, and the repeated IPv4 range is kept once; the bad
        // cases are a prefix over 32 or 128, a bare address with no prefix, and a word.
        Assert.Equal(
            ["10.0.0.0/8", "fd00::/8"],
            _service.ParseCidrRules("10.0.0.0/8\n fd00::/8 \n10.0.0.0/8", "局域网"));

        var error = Assert.Throws<RouteRulesValidationException>(
            () => _service.ParseCidrRules($"192.168.0.0/16\n{badEntry}", "局域网"));
        Assert.Contains("局域网", error.Message);
        Assert.Contains(badEntry, error.Message);
    }

    [Theory]
    [InlineData("1023")]
    [InlineData("65536")]
    [InlineData("8080.5")]
    [InlineData("")]
    [InlineData("39090")]
    public void ProxyPortMustBeAWholeNumberInRangeAndNotTheClashApiPort(string badPort)
    {
        // The input is trimmed before parsing; failures are one below and one above the range, a
        // decimal, empty text, and 39090, the Clash API port given to the constructor.
        Assert.Equal(2080, _service.ParseProxyPort(" 2080 ", 1024, 65535));

        var error = Assert.Throws<RouteRulesValidationException>(() => _service.ParseProxyPort(badPort, 1024, 65535));
        Assert.Contains("本地代理端口", error.Message);
        Assert.Contains(badPort, error.Message);
    }
}
