using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace selrodor;

public partial class App : Application
{
    private MainWindow? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        // A second launch hands its activation to this instance (Program.Main); the event is raised
        // on a background thread.
        AppInstance.GetCurrent().Activated += (_, _) => dispatcherQueue.TryEnqueue(() => _window?.ShowFromExternalActivation());

        _window = new MainWindow();
        _window.Activate();
    }
}
