using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace selrodor;

/// <summary>
/// The entry point in place of the XAML-generated one (DISABLE_XAML_GENERATED_MAIN): one instance
/// only, so a second launch hands its activation to the running instance and exits.
/// </summary>
public static class Program
{
    /// <summary>
    /// Passed by MainWindow when it restarts itself elevated for the virtual adapter mode.
    /// </summary>
    internal const string ElevatedRestartArgument = "--elevated-restart";

    private const string SingleInstanceKey = "selrodor";
    private static readonly TimeSpan PreviousInstanceExitTimeout = TimeSpan.FromSeconds(15);

    [STAThread]
    private static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        if (RedirectToRunningInstance(args))
        {
            return;
        }

        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }

    private static bool RedirectToRunningInstance(string[] args)
    {
        var keyInstance = AppInstance.FindOrRegisterForKey(SingleInstanceKey);
        if (!keyInstance.IsCurrent && args.Contains(ElevatedRestartArgument))
        {
            // The instance that restarted this one elevated is still shutting down; it is waited
            // for, so the elevated instance is the one that stays.
            WaitForProcessExit(keyInstance.ProcessId);
            keyInstance = AppInstance.FindOrRegisterForKey(SingleInstanceKey);
        }

        if (keyInstance.IsCurrent)
        {
            return false;
        }

        var activatedArgs = AppInstance.GetCurrent().GetActivatedEventArgs();
        // Sent from a worker thread, so this STA thread keeps pumping while it waits.
        Task.Run(() => keyInstance.RedirectActivationToAsync(activatedArgs).AsTask()).Wait();
        return true;
    }

    private static void WaitForProcessExit(uint processId)
    {
        try
        {
            using var process = Process.GetProcessById((int)processId);
            process.WaitForExit(PreviousInstanceExitTimeout);
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
    }
}
