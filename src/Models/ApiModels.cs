/*
 * Request and response shapes serialised with web JSON defaults, so each property maps to its
 * camelCase field; the response types fill the envelope's data, except AppVersionResponseData,
 * which is read unwrapped.
 */
using System.Text.Json.Nodes;

namespace selrodor.Models;

public sealed class NodeItem
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;
}

public sealed class NodeListResponseData
{
    /// <summary>
    /// A missing list field leaves this null rather than empty.
    /// </summary>
    public List<NodeItem>? Items { get; set; }
}

public sealed class LoginRequest
{
    public string Email { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}

public sealed class LoginResponseData
{
    public string Token { get; set; } = string.Empty;

    public string? VipEndTime { get; set; }

    public bool IsVip { get; set; }

    /// <summary>
    /// Decimal keeps fractional amounts such as 2048.5 exact.
    /// </summary>
    public decimal Mb { get; set; }
}

public sealed class UserInfoResponseData
{
    public string? VipEndTime { get; set; }

    public decimal Mb { get; set; }
}

public sealed class VipConnectionInfoRequest
{
    /// <summary>
    /// -1 lets the server pick the node.
    /// </summary>
    public int Id { get; set; }
}

public sealed class VipConnectionInfoData
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The node's sing-box outbound object.
    /// </summary>
    public JsonNode? Config { get; set; }
}

public sealed class AppVersionResponseData
{
    public string? Version { get; set; }

    public string? Url { get; set; }

    public string? Notes { get; set; }

    public bool IsForceUpdate { get; set; }

    public string? OfficialWebsite { get; set; }

    public string? SupportEmail { get; set; }
}
