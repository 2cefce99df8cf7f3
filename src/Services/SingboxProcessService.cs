/*
 * Runs the bundled sing-box.exe with a given config file, watches it and stops it. StartAsync
 * starts the process with stdout and stderr collected into one buffer, then waits 800 ms. If the
 * process has already exited, it throws with the exit code and the end of that output; otherwise
 * it stores the process in _process and subscribes to its exit. StopAsync and Stop take the
 * process out of _process and unhook the exit handler, so a deliberate stop raises no Exited
 * event. They then kill the process tree and wait up to five seconds. StopResidualProcesses reads
 * the IPv4 TCP listener table to find other sing-box processes holding given ports and kills them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace selrodor.Services;

public sealed class SingboxProcessService
{
    /// <summary>
    /// IPv4 address family for GetExtendedTcpTable, so only IPv4 listeners are scanned.
    /// </summary>
    private const int AfInet = 2;
    /// <summary>
    /// Table class that returns listening TCP rows together with the owning process ID.
    /// </summary>
    private const int TcpTableOwnerPidListener = 3;
    /// <summary>
    /// Upper bound on waiting after Kill in both stop paths; the synchronous path passes it as 5000
    /// ms.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The instance this service owns. It is null before a start, after a stop, and after the
    /// process exits on its own.
    /// </summary>
    private Process? _process;

    /// <summary>
    /// Raised only when the owned process exits by itself, because the stop methods unhook the
    /// handler first.
    /// </summary>
    public event EventHandler? Exited;

    public async Task StartAsync(string runtimeConfigPath)
    {
        var singboxDirectory = AppPathService.SingboxDirectory;
        var singboxPath = Path.Combine(singboxDirectory, "sing-box.exe");
        if (!File.Exists(singboxPath))
        {
            throw new FileNotFoundException(
                $"未找到内置 sing-box.exe。{AppPathService.SingboxExtractionHelpMessage}",
                singboxPath);
        }

        // The process stays here until it is handed over to _process. The finally block kills
        // whatever is still held, so an exception between start and hand-off leaves no sing-box
        // running.
        Process? startedProcess = null;
        var singboxOutput = new StringBuilder();
        // Output and error lines arrive on separate threads, so both handlers append under this
        // single lock.
        var singboxOutputLock = new object();
        try
        {
            // The config path is quoted to survive spaces. Redirecting the streams requires
            // UseShellExecute to be false.
            startedProcess = Process.Start(new ProcessStartInfo
            {
                FileName = singboxPath,
                Arguments = $"run -c \"{runtimeConfigPath}\"",
                WorkingDirectory = singboxDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            });

            if (startedProcess is null)
            {
                throw new InvalidOperationException("sing-box 启动失败。");
            }

            startedProcess.OutputDataReceived += (_, args) =>
            {
                AppendProcessOutput(singboxOutput, singboxOutputLock, args.Data);
            };
            startedProcess.ErrorDataReceived += (_, args) =>
            {
                AppendProcessOutput(singboxOutput, singboxOutputLock, args.Data);
            };
            // Reading starts only after both handlers are attached, so no early line is missed.
            // Draining both pipes also stops them from filling.
            startedProcess.BeginOutputReadLine();
            startedProcess.BeginErrorReadLine();

            // A process that has exited within 800 ms counts as a failed start; one still running
            // afterward counts as started.
            await Task.Delay(800);

            if (startedProcess.HasExited)
            {
                // After exit, WaitForExit without a timeout also waits for the redirected streams
                // to finish, so the buffer holds the complete output before the message is built.
                startedProcess.WaitForExit();
                throw new InvalidOperationException(BuildSingboxExitedMessage(startedProcess.ExitCode, singboxOutput, singboxOutputLock));
            }

            // Exit events are enabled only after the check, so a failed start is reported by
            // exception and not through Exited.
            startedProcess.EnableRaisingEvents = true;
            startedProcess.Exited += Process_Exited;
            _process = startedProcess;
            // Clearing the local keeps the finally block from killing the process that _process
            // now owns.
            startedProcess = null;
        }
        finally
        {
            TryStopProcess(startedProcess);
        }
    }

    public async Task<bool> StopAsync()
    {
        var process = _process;
        // The field is cleared before stopping, so a repeated call returns true at once and
        // Process_Exited no longer matches this process.
        _process = null;

        if (process is null)
        {
            System.Diagnostics.Debug.WriteLine("[SingboxProcessService] StopAsync skipped because process is null.");
            return true;
        }

        // TryStopProcessAsync does not dispose, so disposal happens here when the method returns.
        using var processToStop = process;

        System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] StopAsync begin, processId={GetProcessIdForLog(processToStop)}");
        // Unhooking before the kill stops a deliberate stop from raising Exited. It also keeps
        // Process_Exited from disposing the process while it is still being awaited.
        processToStop.Exited -= Process_Exited;
        var stopped = await TryStopProcessAsync(processToStop);
        System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] StopAsync end, processId={GetProcessIdForLog(processToStop)}, stopped={stopped}");
        return stopped;
    }

    public bool Stop()
    {
        var process = _process;
        _process = null;

        if (process is null)
        {
            System.Diagnostics.Debug.WriteLine("[SingboxProcessService] Stop skipped because process is null.");
            return true;
        }

        process.Exited -= Process_Exited;
        // TryStopProcess disposes the process itself, so there is no using here.
        var stopped = TryStopProcess(process);
        System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] Stop end, stopped={stopped}");
        return stopped;
    }

    public bool StopResidualProcesses(IReadOnlyCollection<int> ports)
    {
        var allStopped = true;
        // The process this service owns is skipped, so only leftovers are killed.
        var currentProcessId = _process?.Id;

        // For ports [32081, 39090] this yields each IPv4 listener PID on either port, each one
        // once.
        foreach (var processId in GetTcpListenerOwningProcessIds(ports))
        {
            if (currentProcessId.HasValue && processId == currentProcessId.Value)
            {
                continue;
            }

            Process? process = null;
            try
            {
                process = Process.GetProcessById(processId);
                // Only processes named sing-box are killed; other programs holding a port are left
                // alone.
                if (!string.Equals(process.ProcessName, "sing-box", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                allStopped &= TryStopProcess(process);
                // TryStopProcess has already disposed the process, so the local is cleared to
                // avoid a second Dispose in finally.
                process = null;
            }
            catch (ArgumentException)
            {
                // GetProcessById throws this when no process has that ID, for example when it
                // exited after the table was read; the result is left unchanged.
                continue;
            }
            catch (InvalidOperationException)
            {
                // Reading ProcessName throws this once the process has exited, so it also leaves
                // the result unchanged.
                continue;
            }
            catch
            {
                // Any other failure may leave the process running, so the overall result becomes
                // false.
                allStopped = false;
            }
            finally
            {
                process?.Dispose();
            }
        }

        return allStopped;
    }

    private void Process_Exited(object? sender, EventArgs e)
    {
        if (sender is Process process)
        {
            process.Exited -= Process_Exited;
            // _process is cleared only while it still refers to the process that exited, so an
            // instance started since then is kept.
            if (ReferenceEquals(_process, process))
            {
                _process = null;
            }

            process.Dispose();
        }
        else
        {
            // With no Process sender, the field is cleared unconditionally.
            _process = null;
        }

        Exited?.Invoke(this, EventArgs.Empty);
    }

    private static IReadOnlyCollection<int> GetTcpListenerOwningProcessIds(IReadOnlyCollection<int> ports)
    {
        // A set, so a process that listens on several of the ports appears only once.
        var processIds = new HashSet<int>();
        if (ports.Count == 0)
        {
            return processIds;
        }

        var portSet = new HashSet<int>(ports);
        var bufferSize = 0;
        // The first call passes no buffer and only writes the required size into bufferSize.
        GetExtendedTcpTable(nint.Zero, ref bufferSize, true, AfInet, TcpTableOwnerPidListener, 0);
        if (bufferSize <= 0)
        {
            return processIds;
        }

        var buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            var result = GetExtendedTcpTable(buffer, ref bufferSize, true, AfInet, TcpTableOwnerPidListener, 0);
            // Any nonzero result, including a table that grew after the size query, returns the
            // empty set without retrying.
            if (result != 0)
            {
                return processIds;
            }

            // The native table is a 32-bit row count followed by rows of equal size laid out one
            // after another.
            var rowCount = Marshal.ReadInt32(buffer);
            var rowPointer = buffer + sizeof(int);
            // Six uint fields give 24 bytes per row.
            var rowSize = Marshal.SizeOf<MibTcpRowOwnerPid>();
            for (var i = 0; i < rowCount; i++)
            {
                var row = Marshal.PtrToStructure<MibTcpRowOwnerPid>(rowPointer + (i * rowSize));
                var localPort = ConvertNetworkOrderPort(row.LocalPort);
                if (portSet.Contains(localPort))
                {
                    processIds.Add((int)row.OwningPid);
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return processIds;
    }

    private static int ConvertNetworkOrderPort(uint port)
    {
        // The port sits in network byte order in the low 16 bits. On a little-endian machine,
        // 32081 (0x7D51) is read as 0x517D, cast to short and swapped back to 0x7D51, which is
        // 32081.
        return (ushort)IPAddress.NetworkToHostOrder((short)port);
    }

    private static void AppendProcessOutput(StringBuilder output, object outputLock, string? line)
    {
        // Blank lines are dropped, including the null that signals the end of a stream.
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        lock (outputLock)
        {
            output.AppendLine(line.Trim());
        }
    }

    private static string BuildSingboxExitedMessage(int exitCode, StringBuilder output, object outputLock)
    {
        var message = $"sing-box 已退出，退出码：{exitCode}。";
        string capturedOutput;
        lock (outputLock)
        {
            capturedOutput = output.ToString().Trim();
        }

        if (string.IsNullOrWhiteSpace(capturedOutput))
        {
            return message;
        }

        const int maxOutputLength = 2000;
        if (capturedOutput.Length > maxOutputLength)
        {
            // Only the last 2000 characters are kept, so a 5000-character log contributes its
            // final 2000.
            capturedOutput = capturedOutput[^maxOutputLength..];
        }

        return $"{message}{Environment.NewLine}{capturedOutput}";
    }

    private static async Task<bool> TryStopProcessAsync(Process process)
    {
        if (process is null)
        {
            return true;
        }

        try
        {
            if (process.HasExited)
            {
                System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] Async stop skipped, already exited. processId={GetProcessIdForLog(process)}");
                return true;
            }

            System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] Async stopping process tree, processId={GetProcessIdForLog(process)}");
            // The whole tree is killed, so child processes of sing-box end too.
            process.Kill(entireProcessTree: true);

            // If the wait is cancelled after StopTimeout, the process may still be running, so the
            // method returns false.
            using var timeout = new CancellationTokenSource(StopTimeout);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
                System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] Async stop finished, processId={GetProcessIdForLog(process)}");
                return true;
            }
            catch (OperationCanceledException)
            {
                System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] Async stop timed out, processId={GetProcessIdForLog(process)}");
                return false;
            }
        }
        catch (InvalidOperationException ex)
        {
            // This exception is treated as no process left to stop, so it counts as stopped.
            System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] Async stop exited with {ex.GetType().Name}, processId={GetProcessIdForLog(process)}");
            return true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] Async stop failed with {ex.GetType().Name}, processId={GetProcessIdForLog(process)}");
            // Any other failure may leave the process running, so the method reports false.
            return false;
        }
    }

    private static bool TryStopProcess(Process? process)
    {
        if (process is null)
        {
            return true;
        }

        try
        {
            if (process.HasExited)
            {
                System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] Stop skipped, already exited. processId={GetProcessIdForLog(process)}");
                return true;
            }

            System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] Stopping process tree, processId={GetProcessIdForLog(process)}");
            process.Kill(entireProcessTree: true);
            // Unlike the async path, this blocks the caller for up to 5000 ms.
            var stopped = process.WaitForExit((int)StopTimeout.TotalMilliseconds);
            if (!stopped)
            {
                System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] Stop timed out, processId={GetProcessIdForLog(process)}");
                return false;
            }

            System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] Stop finished, processId={GetProcessIdForLog(process)}");
            return true;
        }
        catch (InvalidOperationException ex)
        {
            System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] Stop exited with {ex.GetType().Name}, processId={GetProcessIdForLog(process)}");
            return true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[SingboxProcessService] Stop failed with {ex.GetType().Name}, processId={GetProcessIdForLog(process)}");
            return false;
        }
        finally
        {
            // Every non-null process passed in is disposed whatever the outcome, so callers must
            // not touch it afterwards.
            process.Dispose();
        }
    }

    private static string GetProcessIdForLog(Process process)
    {
        try
        {
            // Reading Id can throw once the object no longer represents a process; logging then
            // shows unknown instead of failing the stop.
            return process.Id.ToString();
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// IP Helper API call that fills a TCP table and returns 0 on success.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        nint tcpTable,
        ref int tcpTableLength,
        bool sort,
        int ipVersion,
        int tcpTableClass,
        uint reserved);

    /// <summary>
    /// Mirrors the native MIB_TCPROW_OWNER_PID row, so the field order and sizes must stay as they
    /// are for PtrToStructure.
    /// </summary>
    private struct MibTcpRowOwnerPid
    {
        public uint State;
        public uint LocalAddress;
        public uint LocalPort;
        public uint RemoteAddress;
        public uint RemotePort;
        public uint OwningPid;
    }
}
