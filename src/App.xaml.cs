using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace selrodor;

public partial class App : Application
{
    /// <summary>
    /// Passed by MainWindow when it restarts itself elevated for the virtual adapter mode.
    /// </summary>
    internal const string ElevatedRestartArgument = "--elevated-restart";

    private const string SingleInstanceKey = "selrodor";
    private static readonly TimeSpan PreviousInstanceExitTimeout = TimeSpan.FromSeconds(15);

    private MainWindow? _window;

    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// One instance only: a second launch hands its activation to the running one and exits.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var keyInstance = AppInstance.FindOrRegisterForKey(SingleInstanceKey);
        if (!keyInstance.IsCurrent && Environment.GetCommandLineArgs().Contains(ElevatedRestartArgument))
        {
            // The instance that restarted this one is still shutting down; it is waited for, so
            // the elevated instance is the one that stays.
            WaitForProcessExit(keyInstance.ProcessId);
            keyInstance = AppInstance.FindOrRegisterForKey(SingleInstanceKey);
        }

        if (!keyInstance.IsCurrent)
        {
            await keyInstance.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs());
            Exit();
            return;
        }

        var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        // Raised on a background thread when a second launch redirects here.
        keyInstance.Activated += (_, _) => dispatcherQueue.TryEnqueue(() => _window?.ShowFromExternalActivation());

        _window = new MainWindow();
        _window.Activate();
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
