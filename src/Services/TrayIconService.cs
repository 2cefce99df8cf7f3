using System.Runtime.InteropServices;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;

namespace selrodor.Services;

/// <summary>
/// The notification-area icon (the system's default application icon) with its menu: open,
/// connect or disconnect, exit. It also hides the window to the tray and brings it back.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private const int SwHide = 0;
    private const int SwShow = 5;
    private const int SwRestore = 9;
    private const int IdiApplication = 32512;

    private readonly nint _windowHandle;
    private readonly DispatcherQueue _dispatcherQueue;
    private readonly Action _activateWindow;
    private readonly TrayIconWithContextMenu? _trayIcon;
    private readonly PopupMenuItem _toggleVpnMenuItem;
    private readonly PopupMenuItem _exitMenuItem;
    private bool _isDisposed;

    public TrayIconService(nint windowHandle, DispatcherQueue dispatcherQueue, Action activateWindow)
    {
        _windowHandle = windowHandle;
        _dispatcherQueue = dispatcherQueue;
        _activateWindow = activateWindow;
        _toggleVpnMenuItem = new PopupMenuItem("连接VPN", (_, _) => Raise(ToggleVpnRequested));
        _exitMenuItem = new PopupMenuItem("退出", (_, _) => Raise(ExitRequested));

        try
        {
            var trayIcon = new TrayIconWithContextMenu("selrodor")
            {
                Icon = LoadIcon(nint.Zero, IdiApplication),
                ToolTip = "ZendeLio",
                ContextMenu = new PopupMenu
                {
                    Items =
                    {
                        new PopupMenuItem("打开主界面", (_, _) => Raise(OpenRequested)),
                        _toggleVpnMenuItem,
                        new PopupMenuSeparator(),
                        _exitMenuItem,
                    },
                },
            };
            trayIcon.MessageWindow.MouseEventReceived += (_, args) =>
            {
                if (args.MouseEvent == MouseEvent.IconLeftMouseUp)
                {
                    Raise(OpenRequested);
                }
            };
            trayIcon.Create();
            _trayIcon = trayIcon;
        }
        catch
        {
            // _trayIcon stays null: without a tray icon, closing the window exits the app
            // instead of hiding it.
        }
    }

    public event EventHandler? OpenRequested;

    public event EventHandler? ToggleVpnRequested;

    public event EventHandler? ExitRequested;

    public bool IsAvailable => _trayIcon is not null && !_isDisposed;

    public void ShowMainWindow()
    {
        ShowWindow(_windowHandle, IsIconic(_windowHandle) ? SwRestore : SwShow);
        _activateWindow();
        SetForegroundWindow(_windowHandle);
    }

    /// <summary>
    /// Brings a hidden or minimised window back, so a dialog is not shown on an invisible window.
    /// </summary>
    public void EnsureWindowVisible()
    {
        if (!IsWindowVisible(_windowHandle) || IsIconic(_windowHandle))
        {
            ShowMainWindow();
        }
    }

    public void HideWindowToTray()
    {
        ShowWindow(_windowHandle, SwHide);
    }

    public void UpdateState(bool isBusy, bool isConnected, bool isExitPending, string statusText)
    {
        _toggleVpnMenuItem.Text = isBusy ? "处理中..." : isConnected ? "断开VPN" : "连接VPN";
        _toggleVpnMenuItem.Enabled = !isBusy;
        _exitMenuItem.Text = isExitPending ? "正在退出..." : "退出";
        _exitMenuItem.Enabled = !isExitPending;
        if (IsAvailable)
        {
            _trayIcon!.UpdateToolTip($"ZendeLio - {statusText}");
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _trayIcon?.Dispose();
    }

    /// <summary>
    /// Menu clicks arrive inside the menu's own message loop; the handlers run afterwards on the
    /// window's dispatcher.
    /// </summary>
    private void Raise(EventHandler? handler)
    {
        _dispatcherQueue.TryEnqueue(() => handler?.Invoke(this, EventArgs.Empty));
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadIcon(nint instance, nint iconName);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint windowHandle, int command);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint windowHandle);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint windowHandle);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint windowHandle);
}
