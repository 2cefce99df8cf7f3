namespace selrodor.Models;

/// <summary>
/// The signed-in account, kept by SessionStore between starts.
/// </summary>
public sealed class UserSession
{
    public string Email { get; set; } = string.Empty;

    public string Token { get; set; } = string.Empty;

    public string? VipEndTime { get; set; }

    public bool IsVip { get; set; }

    public decimal Mb { get; set; }
}
