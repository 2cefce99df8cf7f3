/*
 * Runs each API call the app makes against a local HTTP server process started on a free port for
 * each test, with ApiClient pointed at it through the base-URL environment variable. The tests
 * cover the envelope paths: a nonzero code becoming ApiException, a 401 setting the authorization
 * flag, data read through PUT, POST and GET, and the unwrapped version read. Two more check
 * transport failures: a port with no listener must map to the connection message, and a loopback
 * proxy with no listener must be bypassed by the direct retry.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using selrodor.Api;
using selrodor.Models;
using Xunit;

namespace selrodor.Tests;

/// <summary>
/// Each job that talks to the service, through ApiClient and the models as MainWindow calls them,
/// against the stand-in server of stubs/api-server (a fresh one per test).
/// </summary>
public class ApiJobsTests : IDisposable
{
    private const string Email = "alice@example.com";
    private const string Password = "alice-password";

    private readonly string _baseUrl;
    private readonly Process _server;
    private readonly ApiClient _apiClient;

    public ApiJobsTests()
    {
        var port = TestSupport.GetFreePort();
        _baseUrl = $"http://127.0.0.1:{port}";
        _server = TestSupport.StartStandIn("stubs/api-server/server.py", port, "--port", port.ToString());
        // Set before the client is built, since the ApiClient constructor reads it only once.
        Environment.SetEnvironmentVariable("SELRODOR_API_BASE_URL", _baseUrl);
        _apiClient = new ApiClient();
    }

    public void Dispose()
    {
        // Killing the whole tree also ends anything the server process started.
        _server.Kill(entireProcessTree: true);
        _server.Dispose();
    }

    [Fact]
    public async Task SignInRefusesAWrongPasswordAndReportsMembership()
    {
        // A wrong password comes back as a nonzero code, not a 401, so the authorization flag
        // stays false.
        var wrongPassword = await Assert.ThrowsAsync<ApiException>(() => LoginAsync("wrong"));
        Assert.Equal("邮箱或密码错误。", wrongPassword.Message);
        Assert.False(wrongPassword.IsAuthorizationFailure);

        Assert.False((await LoginAsync(Password)).IsVip);

        // Changes the account on the server between two logins, so the same account is checked
        // before and after payment.
        await MarkPaidAsync("2027-01-31 23:59:59", 2048.5m);
        var paid = await LoginAsync(Password);

        Assert.True(paid.IsVip);
        Assert.False(string.IsNullOrWhiteSpace(paid.Token));
        Assert.Equal("2027-01-31 23:59:59", paid.VipEndTime);
        Assert.Equal(2048.5m, paid.Mb);
    }

    [Fact]
    public async Task UserInfoNeedsAValidToken()
    {
        await MarkPaidAsync("2027-03-01 00:00:00", 512m);
        // Every later request from this client carries the token.
        _apiClient.BearerToken = (await LoginAsync(Password)).Token;

        var userInfo = await _apiClient.GetAsync<UserInfoResponseData>("/user/info", CancellationToken.None);
        Assert.Equal("2027-03-01 00:00:00", userInfo.VipEndTime);
        Assert.Equal(512m, userInfo.Mb);

        // The server answers an unknown token with 401, which ReadBodyAsync turns into the flagged
        // exception before any body is read.
        _apiClient.BearerToken = "stale-token";
        var stale = await Assert.ThrowsAsync<ApiException>(
            () => _apiClient.GetAsync<UserInfoResponseData>("/user/info", CancellationToken.None));
        Assert.True(stale.IsAuthorizationFailure);
    }

    [Fact]
    public async Task NodeListLoadsWithoutSigningIn()
    {
        // No token is set, so no Authorization header is sent.
        var nodeList = await _apiClient.GetAsync<NodeListResponseData>("/node/list/v2", CancellationToken.None);

        Assert.Equal([7, 12], nodeList.Items!.Select(item => item.Id));
        Assert.Equal(["Tokyo 1", "Singapore 2"], nodeList.Items!.Select(item => item.Name));
    }

    [Fact]
    public async Task ConnectionInfoIsForPaidAccountsAndTheServerPicksForMinusOne()
    {
        _apiClient.BearerToken = (await LoginAsync(Password)).Token;
        // Before payment the server answers with a nonzero code whose message is asserted below.
        var unpaid = await Assert.ThrowsAsync<ApiException>(() => GetConnectionInfoAsync(12));
        Assert.Contains("购买会员", unpaid.Message);

        await MarkPaidAsync("2027-01-31 23:59:59", 100m);
        var chosen = await GetConnectionInfoAsync(12);
        // The id -1 lets the server choose; here it answers with node 7.
        var picked = await GetConnectionInfoAsync(-1);

        Assert.Equal((12, "Singapore 2", "vless"), (chosen.Id, chosen.Name, chosen.Config!["type"]!.GetValue<string>()));
        Assert.Equal((7, "Tokyo 1", "shadowsocks"), (picked.Id, picked.Name, picked.Config!["type"]!.GetValue<string>()));
    }

    [Fact]
    public async Task VersionCheckReadsTheUnwrappedAnswer()
    {
        // The endpoint answers without the envelope; through GetAsync, Code would default to 0 and
        // the null Data would throw the empty-data exception.
        var version = await _apiClient.GetRawAsync<AppVersionResponseData>("/app/version?platform=windows", CancellationToken.None);

        Assert.Equal("1.3.0", version.Version);
        Assert.Equal("https://www.app-site.example/download", version.Url);
        Assert.False(version.IsForceUpdate);
        Assert.Equal("support@app-site.example", version.SupportEmail);
    }

    [Fact]
    public async Task AServerThatIsNotListeningGivesTheNetworkMessage()
    {
        // A port just found free has no listener, so the connection is refused and the exception
        // surfaces unless the dead-proxy retry applies.
        Environment.SetEnvironmentVariable("SELRODOR_API_BASE_URL", $"http://127.0.0.1:{TestSupport.GetFreePort()}");
        var apiClient = new ApiClient();

        // Any exception type is accepted, since only the mapped message matters.
        var exception = await Assert.ThrowsAnyAsync<Exception>(
            () => apiClient.GetAsync<NodeListResponseData>("/node/list/v2", CancellationToken.None));

        Assert.Equal("无法连接到服务器，请检查网络后重试。", NetworkErrorMessages.GetUserMessageOrDefault(exception, "默认"));
    }

    [Fact]
    public async Task ARequestIsRetriedDirectlyWhileTheProxyPointsAtADeadLocalPort()
    {
        // DefaultProxy is process-wide, so it is saved here and restored in finally for later
        // tests.
        var systemProxy = HttpClient.DefaultProxy;
        // Through a loopback proxy on a free port the send fails with a connection error,
        // IsDeadLocalProxy finds no listener, and the proxyless client reaches the server.
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{TestSupport.GetFreePort()}");
        try
        {
            var nodeList = await new ApiClient().GetAsync<NodeListResponseData>("/node/list/v2", CancellationToken.None);

            Assert.Equal(2, nodeList.Items!.Count);
        }
        finally
        {
            HttpClient.DefaultProxy = systemProxy;
        }
    }

    /// <summary>
    /// Login goes through PUT and reads the envelope's data.
    /// </summary>
    private Task<LoginResponseData> LoginAsync(string password)
        => _apiClient.PutAsync<LoginRequest, LoginResponseData>(
            "/user/login",
            new LoginRequest { Email = Email, Password = password },
            CancellationToken.None);

    /// <summary>
    /// POST with the node id; -1 asks the server to choose.
    /// </summary>
    private Task<VipConnectionInfoData> GetConnectionInfoAsync(int nodeId)
        => _apiClient.PostAsync<VipConnectionInfoRequest, VipConnectionInfoData>(
            "/node/vip-connection-info/v2",
            new VipConnectionInfoRequest { Id = nodeId },
            CancellationToken.None);

    /// <summary>
    /// The stand-in's own purchase endpoint; nothing in the app calls it.
    /// </summary>
    private async Task MarkPaidAsync(string vipEndTime, decimal mb)
    {
        // A separate client, so no bearer token is sent and no envelope is read; only the status
        // is checked.
        using var httpClient = new HttpClient();
        using var content = new StringContent(JsonSerializer.Serialize(new { email = Email, vipEndTime, mb }), Encoding.UTF8, "application/json");
        using var response = await httpClient.PostAsync($"{_baseUrl}/stub/paid", content);
        response.EnsureSuccessStatusCode();
    }
}
