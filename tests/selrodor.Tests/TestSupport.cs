/*
 * Shared helpers for the tests. They provide the repository root (found by climbing to a folder
 * that holds stubs), the app's local data folder, a free loopback port and a check for whether a
 * loopback port accepts connections. They can also start a Python script under the repository and
 * wait until its port answers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests share environment variables, local app data and the Clash API port, so they run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace selrodor.Tests;

internal static class TestSupport
{
    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    public static string LocalAppDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "selrodor");

    public static int GetFreePort()
    {
        // Port 0 lets the OS choose a port. The listener is stopped before returning, so another
        // process could take the port before the caller binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static bool IsListening(int port)
    {
        try
        {
            using var client = new TcpClient();
            // A completed connect means something is listening; a refusal throws SocketException
            // and gives false.
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Starts a stand-in under stubs/ and waits until it accepts connections on the port.
    /// </summary>
    public static Process StartStandIn(string scriptPath, int port, params string[] arguments)
    {
        // Runs python3 with the script path resolved from the repository root, then the arguments;
        // ArgumentList passes each one separately, with no shell quoting.
        var startInfo = new ProcessStartInfo("python3") { UseShellExecute = false };
        startInfo.ArgumentList.Add(Path.Combine(RepositoryRoot, scriptPath));
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        var process = Process.Start(startInfo)!;
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Polls every 50 ms for up to 10 seconds; if the script exits early or time runs out, its
        // process tree is killed and the error names the script and port.
        while (!IsListening(port))
        {
            if (process.HasExited || DateTime.UtcNow > deadline)
            {
                process.Kill(entireProcessTree: true);
                throw new InvalidOperationException($"{scriptPath} did not start on port {port}.");
            }

            Thread.Sleep(50);
        }

        return process;
    }

    private static string FindRepositoryRoot()
    {
        // Starts from the test output folder and climbs through its parents; reaching the
        // file-system root without finding stubs throws.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !Directory.Exists(Path.Combine(directory.FullName, "stubs")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new DirectoryNotFoundException("stubs/ not found above the test output.");
    }
}
