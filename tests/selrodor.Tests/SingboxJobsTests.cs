/*
 * Runs connect, route-mode change, node switch and disconnect against a real child process.
 * InitializeAsync copies the script from stubs/sing-box over sing-box.exe in
 * AppPathService.SingboxDirectory, so SingboxProcessService starts it. Each connect writes a
 * runtime config from an outbound and the shared settings, starts the process on it, then sets the
 * route mode through the Clash API on port 39090. The mode call comes after the start because it
 * goes to the running process. xUnit builds a new instance per test, so each test gets new
 * services and a new proxy port. DisposeAsync stops any process left running so the fixed API port
 * is free again.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using selrodor.Models;
using selrodor.Services;
using Xunit;

namespace selrodor.Tests;

/// <summary>
/// Connect, route mode, switch and disconnect through the app's services as MainWindow joins them,
/// with the sing-box stand-in of stubs/sing-box placed where the app looks for sing-box.exe.
/// </summary>
public class SingboxJobsTests : IAsyncLifetime
{
    private const int ClashApiPort = 39090;

    /// <summary>
    /// Two outbounds with different servers, so after a switch the written config shows which node
    /// is in use.
    /// </summary>
    private static readonly JsonNode TokyoOutbound = JsonNode.Parse(
        """{"type":"shadowsocks","server":"tokyo-1.node.example","server_port":8388,"method":"2022-blake3-aes-128-gcm","password":"a2V5"}""")!;

    private static readonly JsonNode SingaporeOutbound = JsonNode.Parse(
        """{"type":"vless","server":"sg-2.node.example","server_port":443,"uuid":"4f1c5b7e-0a3d-4e8b-9c2f-6d1e7a9b3c5d"}""")!;

    private readonly SingboxRuntimeConfigService _runtimeConfigService = new();
    private readonly SingboxProcessService _processService = new();
    private readonly ClashRouteService _clashRouteService = new(ClashApiPort);
    /// <summary>
    /// The proxy port is picked per instance, but the Clash API port is fixed, so two runs at once
    /// would collide.
    /// </summary>
    private readonly AppSettings _settings = new() { ProxyPort = TestSupport.GetFreePort(), RouteMode = "rule" };

    public Task InitializeAsync()
    {
        var singboxPath = Path.Combine(AppPathService.SingboxDirectory, "sing-box.exe");
        File.Copy(Path.Combine(TestSupport.RepositoryRoot, "stubs/sing-box/sing-box.py"), singboxPath, overwrite: true);
        // The copied script needs the user execute bit to run as sing-box.exe; SetUnixFileMode
        // throws on Windows, so these tests need a Unix-like system.
        File.SetUnixFileMode(singboxPath, File.GetUnixFileMode(singboxPath) | UnixFileMode.UserExecute);
        return Task.CompletedTask;
    }

    /// <summary>
    /// This runs even when the test has already stopped the process, so a second stop must not fail
    /// the cleanup.
    /// </summary>
    public async Task DisposeAsync() => await _processService.StopAsync();

    [Fact]
    public async Task ConnectStartsSingboxOnTheProxyPortWithTheSavedRouteMode()
    {
        await ConnectAsync(TokyoOutbound);

        Assert.True(TestSupport.IsListening(_settings.ProxyPort));
        Assert.Equal("rule", await _clashRouteService.GetModeAsync());
    }

    [Fact]
    public async Task RouteModeChangesOnTheRunningProcess()
    {
        await ConnectAsync(TokyoOutbound);

        await _clashRouteService.SetModeAsync("global");

        Assert.Equal("global", await _clashRouteService.GetModeAsync());
    }

    [Fact]
    public async Task SwitchRestartsSingboxOnTheOtherNode()
    {
        await ConnectAsync(TokyoOutbound);
        Assert.True(TestSupport.IsListening(_settings.ProxyPort));

        // A switch is a stop followed by a full connect with the other outbound, and the stop must
        // report success first.
        Assert.True(await _processService.StopAsync());
        var runtimeConfigPath = await ConnectAsync(SingaporeOutbound);

        // The new node is found under the fixed "proxy" tag, and ConnectAsync sets the route mode
        // again, so the new process must report the saved rule mode.
        var proxy = JsonNode.Parse(File.ReadAllText(runtimeConfigPath))!["outbounds"]!.AsArray()
            .Single(outbound => outbound!["tag"]!.GetValue<string>() == "proxy")!;
        Assert.Equal("sg-2.node.example", proxy["server"]!.GetValue<string>());
        Assert.Equal("rule", await _clashRouteService.GetModeAsync());
    }

    [Fact]
    public async Task DisconnectStopsSingboxAndFreesThePort()
    {
        await ConnectAsync(TokyoOutbound);

        Assert.True(await _processService.StopAsync());

        // Both the proxy port and the Clash API port must be closed once the stop returns.
        Assert.False(TestSupport.IsListening(_settings.ProxyPort));
        Assert.False(TestSupport.IsListening(ClashApiPort));
    }

    [Fact]
    public async Task ARefusedConfigFailsWithTheProgramsOutputAndLeavesNothingRunning()
    {
        // Holding the proxy port makes the started program fail to listen. StartAsync must then
        // throw with the exit code and the program's listen error in its message, and leave the
        // API port closed.
        var busyPort = new TcpListener(IPAddress.Loopback, _settings.ProxyPort);
        busyPort.Start();
        try
        {
            var runtimeConfigPath = _runtimeConfigService.BuildRuntimeConfig(TokyoOutbound, _settings);

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _processService.StartAsync(runtimeConfigPath));

            Assert.Contains("退出码：1", error.Message);
            Assert.Contains($"listen tcp 127.0.0.1:{_settings.ProxyPort}", error.Message);
            Assert.False(TestSupport.IsListening(ClashApiPort));
        }
        finally
        {
            busyPort.Stop();
        }
    }

    [Fact]
    public async Task AnUnexpectedExitRaisesExited()
    {
        // The Exited handler completes this task; TrySetResult also allows a second raise without
        // throwing.
        var exited = new TaskCompletionSource();
        _processService.Exited += (_, _) => exited.TrySetResult();
        var runtimeConfigPath = await ConnectAsync(TokyoOutbound);

        // Stands in for a crash: the process is killed from outside the service.
        KillProcessRunning(runtimeConfigPath);

        // The wait is capped at 10 seconds, so a missing Exited event fails the test instead of
        // hanging it.
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // StopAsync must still succeed after the process has died on its own.
        Assert.True(await _processService.StopAsync());
    }

    [Theory]
    [InlineData(" Rule ", "rule")]
    [InlineData("GLOBAL", "global")]
    [InlineData("direct", "")]
    [InlineData(null, "")]
    public void RouteModesAreNormalisedWhateverTheCase(string? stored, string expected)
    {
        // Stored values are trimmed and lowercased; "direct" and null both give an empty string.
        Assert.Equal(expected, ClashRouteService.NormalizeRouteMode(stored));
    }

    /// <summary>
    /// What ConnectVpnAsync and SwitchConnectedNodeAsync do once the server has answered.
    /// </summary>
    private async Task<string> ConnectAsync(JsonNode outbound)
    {
        // The config file comes first, because StartAsync takes its path; the mode is set last on
        // the running process.
        var runtimeConfigPath = _runtimeConfigService.BuildRuntimeConfig(outbound, _settings);
        await _processService.StartAsync(runtimeConfigPath);
        await _clashRouteService.SetModeAsync(ClashRouteService.NormalizeRouteMode(_settings.RouteMode));
        return runtimeConfigPath;
    }

    private static void KillProcessRunning(string runtimeConfigPath)
    {
        // Numeric /proc entries are process ids; each one's command line is searched for the
        // config path, and an IOException from a process that ends mid-scan skips that entry. Only
        // the first match is killed; with no match the method throws, so the test fails at once.
        foreach (var directory in Directory.GetDirectories("/proc").Where(path => int.TryParse(Path.GetFileName(path), out _)))
        {
            try
            {
                if (File.ReadAllText(Path.Combine(directory, "cmdline")).Contains(runtimeConfigPath))
                {
                    using var process = Process.GetProcessById(int.Parse(Path.GetFileName(directory)));
                    process.Kill();
                    return;
                }
            }
            catch (IOException)
            {
            }
        }

        throw new InvalidOperationException("No running sing-box found.");
    }
}
