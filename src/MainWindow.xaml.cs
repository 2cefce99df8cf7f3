/*
 * Builds the main window's home and settings screens in code and drives the VPN lifecycle from
 * them. The constructor loads and normalizes saved settings and the login session, undoes leftover
 * system-proxy changes, stops leftover sing-box processes, builds both screens, then starts
 * loading nodes and refreshing user info in the background. Connecting fetches node config from
 * the API, writes a sing-box runtime config, starts the process, turns on the Windows system proxy
 * when that mode is chosen, and applies the saved route mode through the Clash API. All of this
 * state lives in private fields; the Update*State methods copy it into the controls, and the busy
 * and in-progress flags stop overlapping operations. The tray icon can show the window, toggle the
 * VPN or exit, and closing the window hides it to the tray unless an exit was asked for.
 */
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Mail;
using System.Security.Principal;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using selrodor.Api;
using selrodor.Models;
using selrodor.Services;

namespace selrodor;

public sealed partial class MainWindow
{
    /// <summary>
    /// Fallback local proxy port. NormalizeProxyPort returns it when a saved port is out of range
    /// or collides with the Clash API port, and the port text box shows it as placeholder text.
    /// </summary>
    private const int DefaultProxyPort = 32081;
    /// <summary>
    /// Port of the sing-box Clash API. Both route services are given it, the residual-process
    /// cleanup frees it, and IsValidProxyPort refuses it as a proxy port so the two listeners
    /// cannot share one port.
    /// </summary>
    private const int ClashApiPort = 39090;
    /// <summary>
    /// Inclusive range for a user-chosen proxy port. IsValidProxyPort checks against it, and the
    /// settings save handler passes it to ParseProxyPort.
    /// </summary>
    private const int MinCustomProxyPort = 1024;
    private const int MaxCustomProxyPort = 65535;
    /// <summary>
    /// Shown when an exception carries an empty message: this one for node list loading, the next
    /// one for network calls in general.
    /// </summary>
    private const string DefaultNodeLoadErrorMessage = "加载节点列表失败，请稍后重试。";
    private const string DefaultNetworkErrorMessage = "网络请求失败，请稍后重试。";
    /// <summary>
    /// Fallbacks used when the website or email stored in settings fails normalization (see
    /// GetEffectiveOfficialWebsite and GetEffectiveSupportEmail).
    /// </summary>
    private const string WebsiteUrl = "https://www.app-site.example";
    private const string SupportEmail = "support@app-site.example";
    /// <summary>
    /// Local version shown in settings and compared with the server's version in
    /// CheckAppVersionAsync.
    /// </summary>
    private const string AppDisplayVersion = "1.2.8";
    /// <summary>
    /// Route mode values sent to and read from the Clash API. Some code compares them ignoring
    /// case, but GetRouteModeDisplayText matches them exactly.
    /// </summary>
    private const string RouteModeRule = "rule";
    private const string RouteModeGlobal = "global";
    /// <summary>
    /// Connection mode values stored in AppSettings.VpnConnectionMode. NormalizeVpnConnectionMode
    /// maps any other value, including null, to the system proxy value.
    /// </summary>
    private const string VpnConnectionModeTun = "tun";
    private const string VpnConnectionModeSystemProxy = "systemProxy";

    /// <summary>
    /// Private IPv4 ranges that bypass the proxy. They are used when the saved list is empty, when
    /// a save parses no CIDRs, and by the restore-default button.
    /// </summary>
    private static readonly string[] DefaultLanBypassCidrs =
    [
        "10.0.0.0/8",
        "172.16.0.0/12",
        "192.168.0.0/16",
    ];

    /// <summary>
    /// Built once from a XAML string and shared by every node list view; each row binds to the
    /// node's Name.
    /// </summary>
    private static readonly DataTemplate NodeItemTemplate = CreateNodeItemTemplate();

    /// <summary>
    /// Services are created in the constructor and never replaced. Both route services are built
    /// around ClashApiPort.
    /// </summary>
    private readonly ApiClient _apiClient;
    private readonly SessionStore _sessionStore;
    private readonly AppSettingsStore _appSettingsStore;
    private readonly SystemProxyService _systemProxyService;
    private readonly SingboxRuntimeConfigService _singboxRuntimeConfigService;
    private readonly SrsRuleSetUpdateService _srsRuleSetUpdateService;
    private readonly SingboxProcessService _singboxProcessService;
    private readonly ClashRouteService _clashRouteService;
    private readonly RouteRulesService _routeRulesService;
    /// <summary>
    /// Items source of the node ListView. LoadNodeListAsync clears and refills it on each
    /// successful load, so the view follows without being rebound.
    /// </summary>
    private readonly ObservableCollection<NodeItem> _nodeItems;
    /// <summary>
    /// Native window handle, passed to the tray service so it can act on this window.
    /// </summary>
    private readonly nint _windowHandle;
    private readonly TrayIconService _trayIconService;

    /// <summary>
    /// Control references stay null until BuildHomeContent and BuildSettingsContent run. Every
    /// Update* method checks for null, so calling one before the UI exists is harmless.
    /// </summary>
    private UIElement? _homeContent;
    private UIElement? _settingsContent;
    private Grid? _homeLayoutGrid;
    private Border? _nodePanel;
    private Border? _connectionPanel;
    private Button? _refreshNodesButton;
    private ProgressRing? _nodeLoadingRing;
    private TextBlock? _nodeStatusTextBlock;
    private ListView? _nodeListView;
    private TextBlock? _vpnStatusTextBlock;
    private TextBlock? _currentNodeTextBlock;
    private TextBlock? _vpnConnectionModeStatusTextBlock;
    private RadioButtons? _vpnConnectionModeRadioButtons;
    private TextBlock? _routeModeStatusTextBlock;
    private RadioButtons? _routeModeRadioButtons;
    private Button? _vpnActionButton;
    private Button? _switchNodeButton;
    private TextBlock? _vpnMessageTextBlock;
    private TextBlock? _pendingNodeTextBlock;
    private InfoBar? _settingsInfoBar;
    private StackPanel? _settingsHubView;
    private StackPanel? _userCenterView;
    private StackPanel? _routeRulesView;
    private TextBox? _directDomainRulesTextBox;
    private TextBox? _proxyDomainRulesTextBox;
    private TextBox? _lanBypassRulesTextBox;
    private TextBox? _proxyPortTextBox;
    private Button? _srsRulesUpdateButton;
    private TextBlock? _srsRulesUpdatedAtTextBlock;
    private TextBlock? _userCenterStatusTextBlock;
    private StackPanel? _userCenterLoggedOutView;
    private StackPanel? _userCenterLoggedInView;
    private TextBlock? _userCenterEmailTextBlock;
    private TextBlock? _userCenterVipEndTimeTextBlock;
    private TextBlock? _userCenterTrafficTextBlock;
    private Button? _userCenterRefreshButton;
    private TextBlock? _versionValueTextBlock;
    private TextBlock? _officialWebsiteTextBlock;
    private TextBlock? _supportEmailTextBlock;
    /// <summary>
    /// Null means logged out. Connecting, switching nodes, opening the user center and refreshing
    /// user info all check it first.
    /// </summary>
    private UserSession? _currentSession;
    private AppSettings _appSettings = new();
    /// <summary>
    /// Set for the whole of a connect, disconnect or node switch. It disables most controls and
    /// makes ExitApplicationAsync wait instead of exiting.
    /// </summary>
    private bool _isBusy;
    private bool _isConnected;
    /// <summary>
    /// Set around deliberate sing-box stops so VpnProcess_Exited does not treat the exit as a
    /// crash.
    /// </summary>
    private bool _isDisconnecting;
    private bool _isUserInfoRefreshing;
    /// <summary>
    /// True while a route mode change call to the Clash API is in flight. It locks the route mode
    /// radio buttons and blocks a second change.
    /// </summary>
    private bool _isRouteModeChanging;
    /// <summary>
    /// Raised while code sets SelectedIndex on the radio buttons, so their SelectionChanged
    /// handlers ignore changes the code made itself.
    /// </summary>
    private bool _isUpdatingSelectionControls;
    private bool _isNodeLoading;
    private bool _isSrsRulesUpdating;
    /// <summary>
    /// Ensures the version check runs only on the first Loaded event.
    /// </summary>
    private bool _hasCheckedAppVersion;
    /// <summary>
    /// Stays false after a failed load, so ShowHome tries again the next time the home page is
    /// shown.
    /// </summary>
    private bool _hasLoadedNodes;
    /// <summary>
    /// Set before a real exit. While it is false, MainWindow_Closed hides the window to the tray
    /// instead of closing.
    /// </summary>
    private bool _isExplicitExitRequested;
    /// <summary>
    /// Records a tray exit request made while busy. The busy operation's finally block calls
    /// ExitApplicationAsync again to finish it.
    /// </summary>
    private bool _isExitPending;
    /// <summary>
    /// The selected node is what the user picked in the list; the connected node is what the server
    /// actually gave. A difference between them while connected is a pending switch.
    /// </summary>
    private int? _selectedNodeId;
    private int? _connectedNodeId;
    private string _connectedNodeName = string.Empty;
    private string _vpnMessage = string.Empty;
    private string _nodeStatusMessage = string.Empty;
    /// <summary>
    /// The user's chosen connection mode, which can be changed only while disconnected.
    /// </summary>
    private string _vpnConnectionMode = VpnConnectionModeSystemProxy;
    /// <summary>
    /// Mode of the running connection, empty when disconnected. Teardown code uses it to decide
    /// whether the system proxy has to be restored.
    /// </summary>
    private string _activeVpnConnectionMode = string.Empty;
    /// <summary>
    /// Route mode last known for the running core. The constructor sets it from saved settings,
    /// falling back to global.
    /// </summary>
    private string _routeMode = string.Empty;
    private string _lastLoginEmail = string.Empty;
    /// <summary>
    /// Counter that lets ShowSettingsMessageAsync tell whether a newer message replaced the one it
    /// is about to hide.
    /// </summary>
    private int _settingsMessageVersion;
    private VpnStatus _status = VpnStatus.Disconnected;
    private SettingsRoute _settingsRoute = SettingsRoute.Hub;

    /// <summary>
    /// Order matters here. XAML elements must exist before handlers are attached and the window
    /// handle is read; settings must be normalized before the residual stop uses the proxy port;
    /// and the UI must be built before ShowHome and UpdateAllState use it.
    /// </summary>
    public MainWindow()
    {
        _sessionStore = new SessionStore();
        _appSettingsStore = new AppSettingsStore();
        _systemProxyService = new SystemProxyService(new SystemProxyRecoveryStore());
        _singboxRuntimeConfigService = new SingboxRuntimeConfigService();
        _srsRuleSetUpdateService = new SrsRuleSetUpdateService();
        _singboxProcessService = new SingboxProcessService();
        _clashRouteService = new ClashRouteService(ClashApiPort);
        _routeRulesService = new RouteRulesService(ClashApiPort);
        _nodeItems = new ObservableCollection<NodeItem>();

        // Creates the XAML-declared elements, such as RootNavigationView and ContentHost, that the
        // code below uses.
        InitializeComponent();

        Closed += MainWindow_Closed;
        RootNavigationView.Loaded += RootNavigationView_Loaded;

        // The tray service gets this handle, the window's dispatcher queue and the Activate
        // method, and raises events that the handlers attached below react to.
        _windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(this);
        _trayIconService = new TrayIconService(_windowHandle, DispatcherQueue, Activate);
        _trayIconService.OpenRequested += TrayIconService_OpenRequested;
        _trayIconService.ToggleVpnRequested += TrayIconService_ToggleVpnRequested;
        _trayIconService.ExitRequested += TrayIconService_ExitRequested;
        // Lets the window notice when sing-box exits without being told to.
        _singboxProcessService.Exited += VpnProcess_Exited;

        // Loads saved settings, then fixes the port and connection mode in place. For example, a
        // stored port of 80 (below 1024) or 39090 (the Clash API port) becomes 32081, and an
        // unknown mode becomes systemProxy.
        _appSettings = _appSettingsStore.Load();
        _selectedNodeId = _appSettings.SelectedNodeId;
        var originalConnectionMode = _appSettings.VpnConnectionMode;
        var originalProxyPort = _appSettings.ProxyPort;
        _appSettings.ProxyPort = NormalizeProxyPort(_appSettings.ProxyPort);
        _vpnConnectionMode = NormalizeVpnConnectionMode(_appSettings.VpnConnectionMode);
        _appSettings.VpnConnectionMode = _vpnConnectionMode;
        // Saves only when normalization changed a value, so a clean settings file is not rewritten
        // on every start. A stored " tun" with a leading space counts as changed, because it trims
        // to "tun".
        if (!string.Equals(originalConnectionMode, _vpnConnectionMode, StringComparison.Ordinal)
            || originalProxyPort != _appSettings.ProxyPort)
        {
            _appSettingsStore.Save(_appSettings);
        }

        // The recovery message is set before WarnIfLocalProxyUnavailable runs. That method leaves
        // any existing message alone, so this one wins.
        if (_systemProxyService.RestoreFromRecoveryIfNeeded())
        {
            _vpnMessage = "检测到上次异常退出，已恢复系统代理。";
        }

        // Frees the proxy port and the Clash API port from earlier sing-box runs. Unlike the same
        // call in ConnectVpnAsync, a false result is ignored here.
        _singboxProcessService.StopResidualProcesses(new[] { NormalizeProxyPort(_appSettings.ProxyPort), ClashApiPort });
        WarnIfLocalProxyUnavailable();

        _apiClient = new ApiClient();
        // A blank or unrecognized saved route mode falls back to global.
        _routeMode = NormalizeRouteMode(_appSettings.RouteMode);
        if (string.IsNullOrWhiteSpace(_routeMode))
        {
            _routeMode = RouteModeGlobal;
        }

        // With no saved session the bearer token is null, so API calls go out without it until a
        // login.
        _currentSession = _sessionStore.Load();
        _lastLoginEmail = _currentSession?.Email ?? string.Empty;
        _apiClient.BearerToken = _currentSession?.Token;

        // Both screens are built up front and swapped in ContentHost later, so their controls and
        // state survive page changes.
        _homeContent = BuildHomeContent();
        _settingsContent = BuildSettingsContent();
        ShowHome();
        UpdateAllState();
        // Fire-and-forget. Both methods catch their own exceptions, and their continuations update
        // the UI through the normal Update* methods.
        _ = LoadNodeListAsync();
        _ = RefreshUserInfoOnStartupAsync();
    }

    /// <summary>
    /// Shows exactly one of the three settings sub-panels and collapses the others. _settingsRoute
    /// records which one is showing.
    /// </summary>
    private void NavigateToSettingsRoute(SettingsRoute route)
    {
        _settingsRoute = route;

        if (_settingsHubView is not null)
        {
            _settingsHubView.Visibility = route == SettingsRoute.Hub ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_userCenterView is not null)
        {
            _userCenterView.Visibility = route == SettingsRoute.UserCenter ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_routeRulesView is not null)
        {
            _routeRulesView.Visibility = route == SettingsRoute.RouteRules ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Refreshes every part of the UI from the current fields. It is the usual last step after any
    /// change of state.
    /// </summary>
    private void UpdateAllState()
    {
        UpdateNodeListState();
        UpdateHomeState();
        UpdateSettingsState();
        UpdateTrayState();
    }

    /// <summary>
    /// Copies node loading state into the controls. Refreshing is blocked while a load or a VPN
    /// operation runs, and the list is hidden while it has no items.
    /// </summary>
    private void UpdateNodeListState()
    {
        if (_refreshNodesButton is not null)
        {
            _refreshNodesButton.Content = _isNodeLoading ? "刷新中..." : "刷新";
            _refreshNodesButton.IsEnabled = !_isNodeLoading && !_isBusy;
        }

        if (_nodeLoadingRing is not null)
        {
            _nodeLoadingRing.IsActive = _isNodeLoading;
            _nodeLoadingRing.Visibility = _isNodeLoading ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_nodeListView is not null)
        {
            _nodeListView.Visibility = _nodeItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _nodeListView.IsEnabled = !_isBusy;

            // Puts the list selection back to the remembered id, for example after a reload. If
            // that id is no longer in the list, FirstOrDefault returns null and the selection is
            // cleared, which raises NodeListView_SelectionChanged. A null id leaves the list
            // selection untouched.
            if (_selectedNodeId.HasValue)
            {
                _nodeListView.SelectedItem = _nodeItems.FirstOrDefault(item => item.Id == _selectedNodeId.Value);
            }
        }

        if (_nodeStatusTextBlock is not null)
        {
            _nodeStatusTextBlock.Text = _nodeStatusMessage;
            _nodeStatusTextBlock.Visibility = string.IsNullOrWhiteSpace(_nodeStatusMessage)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    /// <summary>
    /// Copies VPN state into the connection card. The action button reads busy, then connect or
    /// disconnect. The switch button shows only while connected and is enabled only when a
    /// different node is selected.
    /// </summary>
    private void UpdateHomeState()
    {
        if (_vpnStatusTextBlock is not null)
        {
            _vpnStatusTextBlock.Text = GetStatusText();
        }

        if (_currentNodeTextBlock is not null)
        {
            _currentNodeTextBlock.Text = GetCurrentNodeDisplayText();
        }

        if (_vpnActionButton is not null)
        {
            _vpnActionButton.Content = _isBusy ? "处理中..." : _isConnected ? "断开VPN" : "连接VPN";
            _vpnActionButton.IsEnabled = !_isBusy;
        }

        if (_switchNodeButton is not null)
        {
            _switchNodeButton.Content = _status == VpnStatus.Switching ? "切换中..." : "切换节点";
            _switchNodeButton.Visibility = _isConnected ? Visibility.Visible : Visibility.Collapsed;
            _switchNodeButton.IsEnabled = !_isBusy && HasPendingNodeSwitch();
        }

        if (_pendingNodeTextBlock is not null)
        {
            // The pending-node line shows which node a switch would move to, and is hidden when no
            // switch is pending.
            if (HasPendingNodeSwitch())
            {
                _pendingNodeTextBlock.Text = $"待切换节点：{GetSelectedNodeDisplayText()}";
                _pendingNodeTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                _pendingNodeTextBlock.Text = string.Empty;
                _pendingNodeTextBlock.Visibility = Visibility.Collapsed;
            }
        }

        // The mode sections are refreshed here too, so any UpdateHomeState call also brings the
        // radio buttons back in line with the fields.
        UpdateVpnConnectionModeState();
        UpdateRouteModeState();

        if (_vpnMessageTextBlock is not null)
        {
            _vpnMessageTextBlock.Text = _vpnMessage;
            _vpnMessageTextBlock.Visibility = string.IsNullOrWhiteSpace(_vpnMessage)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    /// <summary>
    /// Copies login and app-info state into the settings screen. When logged out the user fields
    /// are blanked and refreshing is disabled.
    /// </summary>
    private void UpdateSettingsState()
    {
        var isLoggedIn = _currentSession is not null;

        if (_userCenterStatusTextBlock is not null)
        {
            _userCenterStatusTextBlock.Text = isLoggedIn ? "状态：已登录" : "状态：未登录";
        }

        if (_userCenterLoggedOutView is not null)
        {
            _userCenterLoggedOutView.Visibility = isLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        }

        if (_userCenterLoggedInView is not null)
        {
            _userCenterLoggedInView.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        }

        if (isLoggedIn)
        {
            if (_userCenterEmailTextBlock is not null)
            {
                // The null-forgiving operator is sound because isLoggedIn was computed from
                // _currentSession just above.
                _userCenterEmailTextBlock.Text = _currentSession!.Email;
            }

            if (_userCenterVipEndTimeTextBlock is not null)
            {
                // A blank expiry from the server shows a placeholder instead of an empty line.
                _userCenterVipEndTimeTextBlock.Text = string.IsNullOrWhiteSpace(_currentSession.VipEndTime) ? "未提供" : _currentSession.VipEndTime;
            }

            if (_userCenterTrafficTextBlock is not null)
            {
                _userCenterTrafficTextBlock.Text = FormatTraffic(_currentSession.Mb);
            }

            if (_userCenterRefreshButton is not null)
            {
                _userCenterRefreshButton.Content = _isUserInfoRefreshing ? "刷新中..." : "刷新";
                _userCenterRefreshButton.IsEnabled = !_isUserInfoRefreshing;
            }
        }
        else
        {
            if (_userCenterEmailTextBlock is not null)
            {
                _userCenterEmailTextBlock.Text = string.Empty;
            }

            if (_userCenterVipEndTimeTextBlock is not null)
            {
                _userCenterVipEndTimeTextBlock.Text = string.Empty;
            }

            if (_userCenterTrafficTextBlock is not null)
            {
                _userCenterTrafficTextBlock.Text = string.Empty;
            }

            if (_userCenterRefreshButton is not null)
            {
                _userCenterRefreshButton.Content = "刷新";
                _userCenterRefreshButton.IsEnabled = false;
            }
        }

        // These values are rewritten on each pass, so a website or email received in
        // CheckAppVersionAsync appears without rebuilding the UI.
        if (_versionValueTextBlock is not null)
        {
            _versionValueTextBlock.Text = AppDisplayVersion;
        }

        if (_officialWebsiteTextBlock is not null)
        {
            _officialWebsiteTextBlock.Text = GetEffectiveOfficialWebsite();
        }

        if (_supportEmailTextBlock is not null)
        {
            _supportEmailTextBlock.Text = GetEffectiveSupportEmail();
        }

        if (_srsRulesUpdateButton is not null)
        {
            _srsRulesUpdateButton.Content = _isSrsRulesUpdating ? "更新中..." : "更新规则文件";
            _srsRulesUpdateButton.IsEnabled = !_isSrsRulesUpdating;
        }

        if (_srsRulesUpdatedAtTextBlock is not null)
        {
            _srsRulesUpdatedAtTextBlock.Text = GetSrsRulesUpdatedAtDisplayText();
        }
    }

    /// <summary>
    /// Any status without its own case, Disconnected included, shows as not connected.
    /// </summary>
    private string GetStatusText() => _status switch
    {
        VpnStatus.Connecting => "正在连接...",
        VpnStatus.Connected => "已连接",
        VpnStatus.Switching => "正在切换节点...",
        VpnStatus.Disconnecting => "正在断开...",
        VpnStatus.Failed => "连接失败",
        _ => "未连接",
    };

    /// <summary>
    /// While connected, shows the name the server returned for the connected node. Otherwise shows
    /// the name of the selected node, or the auto-assign text when nothing is selected or the id is
    /// not in the list.
    /// </summary>
    private string GetCurrentNodeDisplayText()
    {
        if (_isConnected && !string.IsNullOrWhiteSpace(_connectedNodeName))
        {
            return _connectedNodeName;
        }

        var selectedItem = _selectedNodeId is null
            ? null
            : _nodeItems.FirstOrDefault(item => item.Id == _selectedNodeId.Value);

        return selectedItem?.Name ?? "未选择，连接时自动分配";
    }

    /// <summary>
    /// Same lookup as above but ignoring the connection. It fills the pending-switch line.
    /// </summary>
    private string GetSelectedNodeDisplayText()
    {
        var selectedItem = _selectedNodeId is null
            ? null
            : _nodeItems.FirstOrDefault(item => item.Id == _selectedNodeId.Value);

        return selectedItem?.Name ?? "未选择，连接时自动分配";
    }

    /// <summary>
    /// A switch is pending only while connected, with a node selected that differs from the
    /// connected one. Connected 5 with 7 selected gives true; with nothing selected it gives false;
    /// with no connected id any selection counts.
    /// </summary>
    private bool HasPendingNodeSwitch()
        => _isConnected
            && _selectedNodeId.HasValue
            && (!_connectedNodeId.HasValue || _selectedNodeId.Value != _connectedNodeId.Value);

    /// <summary>
    /// Values strictly above 1024 MB show as GB with four decimals; others show as MB with up to
    /// two. For example, 1536 gives "1.5000 GB", 1024 gives "1024 MB" and 1.5 gives "1.5 MB".
    /// </summary>
    private static string FormatTraffic(decimal mb)
    {
        if (mb > 1024m)
        {
            return $"{mb / 1024m:0.0000} GB";
        }

        return $"{mb:0.##} MB";
    }

    /// <summary>
    /// The timestamp is the round-trip string written after a rule update. If it does not parse,
    /// the text depends only on whether updated rule-set files exist locally.
    /// </summary>
    private string GetSrsRulesUpdatedAtDisplayText()
    {
        if (DateTimeOffset.TryParse(_appSettings.SrsRulesUpdatedAt, out var updatedAt))
        {
            return $"上次更新：{updatedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}";
        }

        return SrsRuleSetUpdateService.HasUpdatedRuleSets()
            ? "已检测到本地更新规则文件。"
            : "当前使用内置默认规则文件。";
    }

    /// <summary>
    /// Uses the server-provided website when it passes normalization, otherwise the built-in one.
    /// </summary>
    private string GetEffectiveOfficialWebsite()
        => TryNormalizeOfficialWebsite(_appSettings.OfficialWebsite, out var officialWebsite)
            ? officialWebsite
            : WebsiteUrl;

    /// <summary>
    /// Uses the server-provided email when it passes normalization, otherwise the built-in one.
    /// </summary>
    private string GetEffectiveSupportEmail()
        => TryNormalizeSupportEmail(_appSettings.SupportEmail, out var supportEmail)
            ? supportEmail
            : SupportEmail;

    /// <summary>
    /// Accepts only absolute http or https URIs, after trimming. The result is Uri.AbsoluteUri, so
    /// a bare host gains a trailing slash. Relative paths, other schemes and blank input return
    /// false with an empty output.
    /// </summary>
    private static bool TryNormalizeOfficialWebsite(string? value, out string officialWebsite)
    {
        officialWebsite = string.Empty;
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            return false;
        }

        officialWebsite = uri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// Parses with MailAddress and then requires the parsed address to equal the trimmed input,
    /// ignoring case. Input with a display name and angle brackets therefore fails even though it
    /// parses. Parse exceptions also return false.
    /// </summary>
    private static bool TryNormalizeSupportEmail(string? value, out string supportEmail)
    {
        supportEmail = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        try
        {
            var mailAddress = new MailAddress(value.Trim());
            if (!string.Equals(mailAddress.Address, value.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            supportEmail = mailAddress.Address;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The route mode can be changed only while connected, idle and not mid-change. Index 0 is rule
    /// and 1 is global, matching the order of the radio button items; any other mode clears the
    /// selection with -1.
    /// </summary>
    private void UpdateRouteModeState()
    {
        var routeModeControlsEnabled = _isConnected && !_isBusy && !_isRouteModeChanging;

        if (_routeModeStatusTextBlock is not null)
        {
            _routeModeStatusTextBlock.Text = !_isConnected
                ? "未连接"
                : _isRouteModeChanging
                    ? "切换中..."
                    : GetRouteModeDisplayText(_routeMode);
        }

        if (_routeModeRadioButtons is not null)
        {
            // Setting SelectedIndex raises SelectionChanged. The flag makes
            // RouteModeRadioButtons_SelectionChanged return early, so this sync does not start a
            // mode change. The finally block clears the flag even if setting the index throws.
            _isUpdatingSelectionControls = true;
            try
            {
                _routeModeRadioButtons.SelectedIndex = string.Equals(_routeMode, RouteModeRule, StringComparison.OrdinalIgnoreCase)
                    ? 0
                    : string.Equals(_routeMode, RouteModeGlobal, StringComparison.OrdinalIgnoreCase)
                        ? 1
                        : -1;
                _routeModeRadioButtons.IsEnabled = routeModeControlsEnabled;
            }
            finally
            {
                _isUpdatingSelectionControls = false;
            }
        }
    }

    /// <summary>
    /// The radio buttons always show the saved preference (index 1 for tun, otherwise 0) and are
    /// locked while connected or busy. While connected, the status line shows the active mode with
    /// a locked suffix, because the preference may no longer match the running connection.
    /// </summary>
    private void UpdateVpnConnectionModeState()
    {
        var modeControlsEnabled = !_isConnected && !_isBusy;

        if (_vpnConnectionModeStatusTextBlock is not null)
        {
            _vpnConnectionModeStatusTextBlock.Text = _isConnected
                ? $"{GetVpnConnectionModeDisplayText(_activeVpnConnectionMode)}（已锁定）"
                : GetVpnConnectionModeDisplayText(_vpnConnectionMode);
        }

        if (_vpnConnectionModeRadioButtons is not null)
        {
            _isUpdatingSelectionControls = true;
            try
            {
                _vpnConnectionModeRadioButtons.SelectedIndex = string.Equals(
                    _vpnConnectionMode,
                    VpnConnectionModeTun,
                    StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                _vpnConnectionModeRadioButtons.IsEnabled = modeControlsEnabled;
            }
            finally
            {
                _isUpdatingSelectionControls = false;
            }
        }
    }

    /// <summary>
    /// Ignored while connected or busy. The UpdateHomeState call then puts the radio buttons back
    /// to the stored preference, undoing the click. Otherwise the normalized mode is saved at once,
    /// and the next connection uses it.
    /// </summary>
    private void ChangeVpnConnectionMode(string connectionMode)
    {
        if (_isConnected || _isBusy)
        {
            UpdateHomeState();
            return;
        }

        _vpnConnectionMode = NormalizeVpnConnectionMode(connectionMode);
        _appSettings.VpnConnectionMode = _vpnConnectionMode;
        _appSettingsStore.Save(_appSettings);
        UpdateHomeState();
    }

    /// <summary>
    /// Reads the mode the core actually reports. If the call fails, the window assumes global.
    /// </summary>
    private async Task RefreshRouteModeFromClashApiAsync()
    {
        try
        {
            _routeMode = await _clashRouteService.GetModeAsync();
        }
        catch
        {
            _routeMode = RouteModeGlobal;
        }

        UpdateHomeState();
    }

    /// <summary>
    /// Called right after sing-box starts. A blank saved mode is replaced with global and saved.
    /// The saved mode is pushed to the Clash API, then read back, so the UI shows what the core
    /// reports rather than what was requested.
    /// </summary>
    private async Task ApplySavedRouteModeAndRefreshAsync()
    {
        var savedRouteMode = NormalizeRouteMode(_appSettings.RouteMode);
        if (string.IsNullOrWhiteSpace(savedRouteMode))
        {
            savedRouteMode = RouteModeGlobal;
            _appSettings.RouteMode = savedRouteMode;
            _appSettingsStore.Save(_appSettings);
        }

        try
        {
            await _clashRouteService.SetModeAsync(savedRouteMode);
            _routeMode = savedRouteMode;
        }
        catch
        {
            _routeMode = RouteModeGlobal;
        }

        await RefreshRouteModeFromClashApiAsync();
    }

    /// <summary>
    /// Needs a live connection and no change already in flight. Invalid modes are dropped and a
    /// request for the current mode only re-syncs the UI. The previous mode is kept so a failed API
    /// call can roll it back, and the preference is saved only on success.
    /// </summary>
    private async Task ChangeRouteModeAsync(string routeMode)
    {
        if (!_isConnected || _isRouteModeChanging)
        {
            UpdateHomeState();
            return;
        }

        routeMode = NormalizeRouteMode(routeMode);
        if (string.IsNullOrWhiteSpace(routeMode))
        {
            return;
        }

        if (string.Equals(_routeMode, routeMode, StringComparison.OrdinalIgnoreCase))
        {
            UpdateHomeState();
            return;
        }

        var previousRouteMode = _routeMode;
        _isRouteModeChanging = true;
        _vpnMessage = string.Empty;
        UpdateHomeState();

        try
        {
            await _clashRouteService.SetModeAsync(routeMode);
            _routeMode = routeMode;
            SaveRouteModePreference(routeMode);
            _vpnMessage = routeMode == RouteModeRule ? "已切换到规则模式。" : "已切换到全局模式。";
        }
        catch
        {
            _routeMode = previousRouteMode;
            _vpnMessage = "路由模式切换失败，请稍后重试。";
        }
        finally
        {
            _isRouteModeChanging = false;
            UpdateHomeState();
        }
    }

    /// <summary>
    /// Called after disconnects and failures. It clears the in-flight flag and keeps the last valid
    /// route mode, falling back to global, so the next connection's display has a value.
    /// </summary>
    private void ResetRouteMode()
    {
        _isRouteModeChanging = false;
        if (string.IsNullOrWhiteSpace(NormalizeRouteMode(_routeMode)))
        {
            _routeMode = RouteModeGlobal;
        }
    }

    /// <summary>
    /// Saves the whole settings object with the current selection, which may be null.
    /// </summary>
    private void SaveSelectedNodePreference()
    {
        _appSettings.SelectedNodeId = _selectedNodeId;
        _appSettingsStore.Save(_appSettings);
    }

    /// <summary>
    /// Saves the normalized mode, with global in place of anything invalid.
    /// </summary>
    private void SaveRouteModePreference(string routeMode)
    {
        var normalizedMode = NormalizeRouteMode(routeMode);
        if (string.IsNullOrWhiteSpace(normalizedMode))
        {
            normalizedMode = RouteModeGlobal;
        }

        _appSettings.RouteMode = normalizedMode;
        _appSettingsStore.Save(_appSettings);
    }

    /// <summary>
    /// Until route rules have been saved once (RouteRulesInitialized is false), the editors show
    /// the built-in template domains merged with any saved ones; after that, only the saved lists.
    /// An empty saved LAN list shows the default private ranges. Any unsaved edits in the text
    /// boxes are overwritten.
    /// </summary>
    private void PopulateRouteRulesInputs()
    {
        var templateDomainRules = _routeRulesService.LoadTemplateDomainRules();
        var directDomainSuffixes = _appSettings.RouteRulesInitialized
            ? _appSettings.DirectDomainSuffixes
            : _routeRulesService.MergeRouteRuleValues(
                templateDomainRules.DirectDomainSuffixes,
                _appSettings.DirectDomainSuffixes);
        var proxyDomainSuffixes = _appSettings.RouteRulesInitialized
            ? _appSettings.ProxyDomainSuffixes
            : _routeRulesService.MergeRouteRuleValues(
                templateDomainRules.ProxyDomainSuffixes,
                _appSettings.ProxyDomainSuffixes);

        if (_directDomainRulesTextBox is not null)
        {
            _directDomainRulesTextBox.Text = _routeRulesService.FormatRouteRuleLines(directDomainSuffixes);
        }

        if (_proxyDomainRulesTextBox is not null)
        {
            _proxyDomainRulesTextBox.Text = _routeRulesService.FormatRouteRuleLines(proxyDomainSuffixes);
        }

        if (_lanBypassRulesTextBox is not null)
        {
            _lanBypassRulesTextBox.Text = _routeRulesService.FormatRouteRuleLines(_appSettings.LanBypassCidrs.Count == 0
                ? DefaultLanBypassCidrs
                : _appSettings.LanBypassCidrs);
        }
    }

    /// <summary>
    /// Shows the stored port, which after a save is the parsed value.
    /// </summary>
    private void PopulateProxyPortInput()
    {
        if (_proxyPortTextBox is not null)
        {
            _proxyPortTextBox.Text = _appSettings.ProxyPort.ToString();
        }
    }

    /// <summary>
    /// Creates the home controls, attaches their handlers and stores them in fields for the Update*
    /// methods. The layout has the connection card in a fixed 400-pixel left column and the node
    /// list card filling the rest.
    /// </summary>
    private UIElement BuildHomeContent()
    {
        _refreshNodesButton = new Button
        {
            Content = "刷新",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _refreshNodesButton.Click += RefreshNodesButton_Click;

        _nodeLoadingRing = new ProgressRing
        {
            Width = 18,
            Height = 18,
            Visibility = Visibility.Collapsed,
        };

        _nodeStatusTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed,
        };

        // Single selection over the shared template. Hidden until UpdateNodeListState sees at
        // least one item.
        _nodeListView = new ListView
        {
            ItemsSource = _nodeItems,
            ItemTemplate = NodeItemTemplate,
            SelectionMode = ListViewSelectionMode.Single,
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        _nodeListView.SelectionChanged += NodeListView_SelectionChanged;

        _vpnStatusTextBlock = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.WrapWholeWords,
        };

        _currentNodeTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.WrapWholeWords,
        };

        _vpnConnectionModeStatusTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.WrapWholeWords,
        };

        // Item order sets the index mapping: 0 is system proxy and 1 is tun, both here and in
        // UpdateVpnConnectionModeState.
        _vpnConnectionModeRadioButtons = new RadioButtons
        {
            MaxColumns = 2,
            HorizontalAlignment = HorizontalAlignment.Left,
            Items =
            {
                "系统代理模式",
                "虚拟网卡模式",
            },
        };
        _vpnConnectionModeRadioButtons.SelectionChanged += VpnConnectionModeRadioButtons_SelectionChanged;

        _routeModeStatusTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.WrapWholeWords,
        };

        // Item order sets the index mapping: 0 is rule and 1 is global, matching
        // UpdateRouteModeState and the selection handler.
        _routeModeRadioButtons = new RadioButtons
        {
            MaxColumns = 2,
            HorizontalAlignment = HorizontalAlignment.Left,
            Items =
            {
                "规则模式",
                "全局模式",
            },
        };
        _routeModeRadioButtons.SelectionChanged += RouteModeRadioButtons_SelectionChanged;

        _vpnActionButton = new Button
        {
            MinWidth = 160,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _vpnActionButton.Click += VpnActionButton_Click;

        _switchNodeButton = new Button
        {
            Content = "切换节点",
            MinWidth = 140,
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed,
        };
        _switchNodeButton.Click += SwitchNodeButton_Click;

        _vpnMessageTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed,
        };

        _pendingNodeTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.WrapWholeWords,
            Opacity = 0.8,
            Visibility = Visibility.Collapsed,
        };

        // Three rows: the header with the refresh button, the loading status row, and the list,
        // which takes the remaining height.
        var nodePanelGrid = new Grid
        {
            RowSpacing = 16,
        };
        nodePanelGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        nodePanelGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        nodePanelGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var nodeHeaderGrid = new Grid
        {
            ColumnSpacing = 16,
        };
        nodeHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        nodeHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        nodeHeaderGrid.Children.Add(
            new TextBlock
            {
                Text = "节点列表",
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });
        nodeHeaderGrid.Children.Add(_refreshNodesButton.Also(button => Grid.SetColumn(button, 1)));
        nodePanelGrid.Children.Add(nodeHeaderGrid.Also(grid => Grid.SetRow(grid, 0)));

        nodePanelGrid.Children.Add(
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    _nodeLoadingRing,
                    _nodeStatusTextBlock,
                },
            }.Also(panel => Grid.SetRow(panel, 1)));

        nodePanelGrid.Children.Add(_nodeListView.Also(listView => Grid.SetRow(listView, 2)));
        _nodePanel = CreateCard(nodePanelGrid);

        // Top to bottom: action buttons, message, status, current node, pending node, connection
        // mode block, route mode block. The two mode blocks reuse the status text blocks and radio
        // buttons created above, so those must exist before this runs.
        var connectionContent = new StackPanel
        {
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Stretch,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    Children =
                    {
                        _vpnActionButton,
                        _switchNodeButton,
                    },
                },
                _vpnMessageTextBlock,
                CreateLabeledValueBlock("当前状态", _vpnStatusTextBlock),
                CreateLabeledValueBlock("当前节点", _currentNodeTextBlock),
                _pendingNodeTextBlock,
                CreateVpnConnectionModeBlock(),
                CreateRouteModeBlock(),
            },
        };

        _connectionPanel = CreateCard(connectionContent);
        _connectionPanel.VerticalAlignment = VerticalAlignment.Stretch;
        _connectionPanel.HorizontalAlignment = HorizontalAlignment.Stretch;

        _nodePanel.VerticalAlignment = VerticalAlignment.Stretch;
        _nodePanel.HorizontalAlignment = HorizontalAlignment.Stretch;

        // Two columns share one star row, so both cards stretch to the full height of the page.
        _homeLayoutGrid = new Grid
        {
            ColumnSpacing = 24,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        _homeLayoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });
        _homeLayoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _homeLayoutGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_connectionPanel, 0);
        Grid.SetColumn(_connectionPanel, 0);
        _homeLayoutGrid.Children.Add(_connectionPanel);
        Grid.SetRow(_nodePanel, 0);
        Grid.SetColumn(_nodePanel, 1);
        _homeLayoutGrid.Children.Add(_nodePanel);

        return new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(28),
            RowSpacing = 24,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
            },
            Children =
            {
                new TextBlock { Text = "首页", FontSize = 32, FontWeight = FontWeights.SemiBold },
                _homeLayoutGrid.Also(grid => Grid.SetRow(grid, 1)),
            },
        };
    }

    /// <summary>
    /// Builds the settings hub, the user center and the route rules editor as siblings in one
    /// stack. NavigateToSettingsRoute switches between them by visibility. The InfoBar above them
    /// stays hidden until ShowSettingsMessageAsync opens it.
    /// </summary>
    private UIElement BuildSettingsContent()
    {
        _settingsInfoBar = new InfoBar
        {
            IsOpen = false,
            IsClosable = false,
            Visibility = Visibility.Collapsed,
        };

        // Seeded with the already-normalized port from settings.
        _proxyPortTextBox = new TextBox
        {
            Header = "本地代理端口",
            Text = _appSettings.ProxyPort.ToString(),
            PlaceholderText = DefaultProxyPort.ToString(),
            Width = 180,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        _settingsHubView = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                CreateSettingsActionButton(
                    title: "用户中心",
                    subtitle: "查看当前账户、到期时间和流量信息",
                    actionText: ">",
                    clickHandler: UserCenterButton_Click),
                CreateSettingsActionButton(
                    title: "路由规则",
                    subtitle: "编辑直连域名、代理域名和局域网规则",
                    actionText: ">",
                    clickHandler: RouteRulesButton_Click),
                CreateCard(
                    new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "本地代理端口",
                                FontWeight = FontWeights.SemiBold,
                            },
                            new TextBlock
                            {
                                Text = "用于系统代理和虚拟网卡平台 HTTP 代理，保存后下次连接 VPN 生效。",
                                Opacity = 0.7,
                                TextWrapping = TextWrapping.WrapWholeWords,
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 12,
                                Children =
                                {
                                    _proxyPortTextBox,
                                    new Button
                                    {
                                        Content = "保存",
                                        VerticalAlignment = VerticalAlignment.Bottom,
                                    }.Also(button => button.Click += SaveProxyPortButton_Click),
                                },
                            },
                        },
                    }),
                CreateSettingsActionButton(
                    title: "官网",
                    subtitle: GetEffectiveOfficialWebsite(),
                    actionText: ">",
                    clickHandler: WebsiteButton_Click,
                    subtitleTextBlock: out _officialWebsiteTextBlock),
                CreateSettingsActionButton(
                    title: "客服邮箱",
                    subtitle: GetEffectiveSupportEmail(),
                    actionText: "复制",
                    clickHandler: SupportEmailButton_Click,
                    subtitleTextBlock: out _supportEmailTextBlock),
                CreateCard(
                    new Grid
                    {
                        ColumnSpacing = 16,
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                            new ColumnDefinition { Width = GridLength.Auto },
                        },
                        Children =
                        {
                            CreateStackPanel(
                                ("版本号", false),
                                ("当前安装版本", true)),
                            new TextBlock
                            {
                                VerticalAlignment = VerticalAlignment.Center,
                            }.Also(textBlock => _versionValueTextBlock = textBlock),
                        },
                    }.Also(grid => Grid.SetColumn(_versionValueTextBlock!, 1))),
            },
        };

        // Sits in the logged-out view only, so the status line is not visible while logged in.
        _userCenterStatusTextBlock = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
        };

        // Shown when logged out. Its login button opens the same dialog used before connecting.
        _userCenterLoggedOutView = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                _userCenterStatusTextBlock,
                new TextBlock
                {
                    Text = "登录后可查看邮箱、到期时间和剩余流量。",
                    TextWrapping = TextWrapping.WrapWholeWords,
                },
                new Button
                {
                    Content = "登录",
                    HorizontalAlignment = HorizontalAlignment.Left,
                }.Also(button => button.Click += UserCenterLoginButton_Click),
            },
        };

        // Value blocks that UpdateSettingsState fills or blanks according to the session.
        _userCenterEmailTextBlock = new TextBlock { TextWrapping = TextWrapping.WrapWholeWords };
        _userCenterVipEndTimeTextBlock = new TextBlock { TextWrapping = TextWrapping.WrapWholeWords };
        _userCenterTrafficTextBlock = new TextBlock { TextWrapping = TextWrapping.WrapWholeWords };

        _userCenterRefreshButton = new Button
        {
            Content = "刷新",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _userCenterRefreshButton.Click += RefreshUserInfoButton_Click;

        // Starts collapsed; UpdateSettingsState makes it visible once a session exists.
        _userCenterLoggedInView = new StackPanel
        {
            Spacing = 12,
            Visibility = Visibility.Collapsed,
            Children =
            {
                CreateLabeledValueBlock("邮箱", _userCenterEmailTextBlock),
                CreateLabeledValueBlock("到期时间", _userCenterVipEndTimeTextBlock),
                CreateLabeledValueBlock("剩余流量", _userCenterTrafficTextBlock),
                _userCenterRefreshButton,
                new Button
                {
                    Content = "退出登录",
                    HorizontalAlignment = HorizontalAlignment.Left,
                }.Also(button => button.Click += LogoutButton_Click),
            },
        };

        // User center sub-panel with a back button to the hub; hidden until the user center button
        // is used.
        _userCenterView = new StackPanel
        {
            Spacing = 16,
            Visibility = Visibility.Collapsed,
            Children =
            {
                new Button
                {
                    Content = "返回",
                    HorizontalAlignment = HorizontalAlignment.Left,
                }.Also(button => button.Click += BackToSettingsHubButton_Click),
                CreateCard(
                    new StackPanel
                    {
                        Spacing = 16,
                        Children =
                        {
                            new StackPanel
                            {
                                Spacing = 4,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Text = "用户中心",
                                        FontSize = 24,
                                        FontWeight = FontWeights.SemiBold,
                                    },
                                    new TextBlock
                                    {
                                        Text = "查看当前账户状态与会员信息。",
                                        TextWrapping = TextWrapping.WrapWholeWords,
                                    },
                                },
                            },
                            _userCenterLoggedOutView,
                            _userCenterLoggedInView,
                        },
                    }),
            },
        };

        // The LAN placeholder lists the same ranges as DefaultLanBypassCidrs, one per line.
        _directDomainRulesTextBox = CreateRouteRulesTextBox("例如：qq.com、taobao.com");
        _proxyDomainRulesTextBox = CreateRouteRulesTextBox("例如：google.com、youtube.com");
        _lanBypassRulesTextBox = CreateRouteRulesTextBox(
            "10.0.0.0/8\r\n172.16.0.0/12\r\n192.168.0.0/16");
        _srsRulesUpdatedAtTextBlock = new TextBlock
        {
            Opacity = 0.7,
            TextWrapping = TextWrapping.WrapWholeWords,
        };
        _srsRulesUpdateButton = new Button
        {
            Content = "更新规则文件",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _srsRulesUpdateButton.Click += UpdateSrsRulesButton_Click;

        // The three text boxes exist at this point, so they can be filled before being placed in
        // the panel.
        PopulateRouteRulesInputs();
        // Route rules sub-panel. Its buttons only change settings and files; the running
        // connection keeps its config until the next connect.
        _routeRulesView = new StackPanel
        {
            Spacing = 16,
            Visibility = Visibility.Collapsed,
            Children =
            {
                new Button
                {
                    Content = "返回",
                    HorizontalAlignment = HorizontalAlignment.Left,
                }.Also(button => button.Click += BackToSettingsHubButton_Click),
                CreateCard(
                    new StackPanel
                    {
                        Spacing = 16,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "路由规则",
                                FontSize = 24,
                                FontWeight = FontWeights.SemiBold,
                            },
                            CreateRouteRulesDescriptionBlock(),
                            CreateRouteRulesEditorBlock(
                                "直连域名",
                                "命中这些域名后使用直连出站和本地 DNS。",
                                _directDomainRulesTextBox),
                            CreateRouteRulesEditorBlock(
                                "代理域名",
                                "命中这些域名后使用代理出站和代理 DNS。",
                                _proxyDomainRulesTextBox),
                            CreateRouteRulesEditorBlock(
                                "局域网",
                                "只接受 CIDR，清空后保存会恢复默认私有网段。",
                                _lanBypassRulesTextBox),
                            new StackPanel
                            {
                                Spacing = 8,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Text = "SRS 规则文件",
                                        FontWeight = FontWeights.SemiBold,
                                    },
                                    new TextBlock
                                    {
                                        Text = "从远程更新 geosite-cn 和 geoip-cn，成功后下次连接 VPN 生效。",
                                        Opacity = 0.7,
                                        TextWrapping = TextWrapping.WrapWholeWords,
                                    },
                                    _srsRulesUpdatedAtTextBlock,
                                    _srsRulesUpdateButton,
                                },
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 12,
                                Children =
                                {
                                    new Button
                                    {
                                        Content = "保存",
                                        HorizontalAlignment = HorizontalAlignment.Left,
                                    }.Also(button => button.Click += SaveRouteRulesButton_Click),
                                    new Button
                                    {
                                        Content = "恢复默认局域网",
                                        HorizontalAlignment = HorizontalAlignment.Left,
                                    }.Also(button => button.Click += RestoreDefaultLanBypassButton_Click),
                                },
                            },
                        },
                    }),
            },
        };

        // Set directly so the version shows even before the first UpdateSettingsState call.
        _versionValueTextBlock.Text = AppDisplayVersion;

        // Horizontal scrolling is off, so text wraps within the 840-pixel content width instead of
        // growing sideways.
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Grid
            {
                Padding = new Thickness(28),
                Children =
                {
                    new StackPanel
                    {
                        MaxWidth = 840,
                        Spacing = 20,
                        Children =
                        {
                            new StackPanel
                            {
                                Spacing = 8,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Text = "设置",
                                        FontSize = 32,
                                        FontWeight = FontWeights.SemiBold,
                                    },
                                    new TextBlock
                                    {
                                        Text = "管理账户信息与应用入口。",
                                        TextWrapping = TextWrapping.WrapWholeWords,
                                    },
                                },
                            },
                            _settingsInfoBar,
                            _settingsHubView,
                            _userCenterView,
                            _routeRulesView,
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Overload for buttons whose subtitle never changes; the subtitle block is discarded.
    /// </summary>
    private Button CreateSettingsActionButton(
        string title,
        string subtitle,
        string actionText,
        RoutedEventHandler clickHandler)
        => CreateSettingsActionButton(title, subtitle, actionText, clickHandler, out _);

    /// <summary>
    /// Builds a card-styled button with a title and subtitle on the left and action text on the
    /// right. It returns the subtitle TextBlock through the out parameter so its text can be
    /// changed later.
    /// </summary>
    private Button CreateSettingsActionButton(
        string title,
        string subtitle,
        string actionText,
        RoutedEventHandler clickHandler,
        out TextBlock subtitleTextBlock)
    {
        var content = new Grid
        {
            ColumnSpacing = 16,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            Children =
            {
                CreateStackPanel((title, false), (subtitle, true)),
                new TextBlock
                {
                    Text = actionText,
                    VerticalAlignment = VerticalAlignment.Center,
                }.Also(textBlock => Grid.SetColumn(textBlock, 1)),
            },
        };

        // Card look from theme brushes. When a brush key is missing TryGetBrush returns null and
        // the button keeps its default look.
        var button = new Button
        {
            Padding = new Thickness(16, 14, 16, 14),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = TryGetBrush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = TryGetBrush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
        };

        button.Click += clickHandler;

        // CreateStackPanel adds one TextBlock per line, and two lines are passed above, so this
        // gets the subtitle block that is actually in the tree. The new TextBlock fallback would
        // not be attached to anything.
        subtitleTextBlock = ((content.Children[0] as StackPanel)?.Children.Count > 1
                ? (content.Children[0] as StackPanel)!.Children[1] as TextBlock
                : null)
            ?? new TextBlock { Text = subtitle };

        button.Content = content;
        return button;
    }

    /// <summary>
    /// One TextBlock per line in the given order. Secondary lines are dimmed to 0.7 opacity.
    /// </summary>
    private static StackPanel CreateStackPanel(params (string Text, bool Secondary)[] lines)
    {
        var panel = new StackPanel
        {
            Spacing = 2,
        };

        foreach (var line in lines)
        {
            panel.Children.Add(new TextBlock
            {
                Text = line.Text,
                Opacity = line.Secondary ? 0.7 : 1,
                TextWrapping = TextWrapping.WrapWholeWords,
            });
        }

        return panel;
    }

    /// <summary>
    /// Dimmed label above the given value block. The caller keeps the value block to update its
    /// text.
    /// </summary>
    private static StackPanel CreateLabeledValueBlock(string label, TextBlock valueTextBlock)
    {
        var panel = new StackPanel { Spacing = 4 };

        panel.Children.Add(new TextBlock
        {
            Text = label,
            Opacity = 0.7,
        });
        panel.Children.Add(valueTextBlock);

        return panel;
    }

    /// <summary>
    /// Bold title, dimmed description and the editor text box, stacked.
    /// </summary>
    private static StackPanel CreateRouteRulesEditorBlock(string title, string description, TextBox inputTextBox)
    {
        var panel = new StackPanel { Spacing = 8 };

        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
        });
        panel.Children.Add(new TextBlock
        {
            Text = description,
            Opacity = 0.7,
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        panel.Children.Add(inputTextBox);

        return panel;
    }

    /// <summary>
    /// Multi-line editor: Enter inserts a newline, so rules are entered one per line.
    /// </summary>
    private static TextBox CreateRouteRulesTextBox(string placeholderText)
        => new()
        {
            AcceptsReturn = true,
            MinHeight = 112,
            PlaceholderText = placeholderText,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

    /// <summary>
    /// Uses the route mode fields with null-forgiving operators, so it must run after
    /// BuildHomeContent assigns them.
    /// </summary>
    private StackPanel CreateRouteModeBlock()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(CreateRouteModeHeaderBlock());
        panel.Children.Add(_routeModeStatusTextBlock!);
        panel.Children.Add(_routeModeRadioButtons!);
        return panel;
    }

    /// <summary>
    /// Label followed by a help button that opens the route mode explanation.
    /// </summary>
    private static StackPanel CreateRouteModeHeaderBlock()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };

        panel.Children.Add(new TextBlock
        {
            Text = "路由模式",
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(CreateHelpButton("查看路由模式说明", CreateRouteModeHelpFlyout()));
        return panel;
    }

    /// <summary>
    /// Label followed by a help button that opens the route rules explanation.
    /// </summary>
    private static StackPanel CreateRouteRulesDescriptionBlock()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };

        panel.Children.Add(new TextBlock
        {
            Text = "路由规则说明",
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(CreateHelpButton("查看路由规则说明", CreateRouteRulesHelpFlyout()));
        return panel;
    }

    /// <summary>
    /// Static explanation of how built-in and custom rules combine and how domains should be
    /// entered.
    /// </summary>
    private static Flyout CreateRouteRulesHelpFlyout()
        => new()
        {
            Content = new TextBlock
            {
                Text =
                    "内置规则大概可以识别 80% 的中国大陆流量，这部分会自动直连。\n\n"
                    + "当前页面主要是让你自己补充规则，比如手动添加哪些网站直连、哪些网站走代理。内置规则内容不会在这里显示。\n\n"
                    + "如果一个网站没有命中内置规则，也没有命中你自己添加的直连规则，那默认就会走代理。\n\n"
                    + "添加域名时，一行填一个域名。只需要填写主域名，比如 google.com、youtube.com，不需要填写 www.google.com 或其它子域名。保存后会持久化，并在下次连接时生效。",
                MaxWidth = 420,
                TextWrapping = TextWrapping.WrapWholeWords,
            },
        };

    /// <summary>
    /// Static explanation of global and rule mode.
    /// </summary>
    private static Flyout CreateRouteModeHelpFlyout()
        => new()
        {
            Content = new TextBlock
            {
                Text =
                    "全局模式：所有网络流量都会走 VPN。\n\n"
                    + "规则模式：中国大陆网站和 App 优先直连，国外网站和 App 优先走 VPN。\n\n"
                    + "规则模式下，你也可以到 “设置 > 路由规则” 里自己设置哪些网站直连、哪些网站走 VPN。\n\n"
                    + "不过规则判断不是 100% 准确，如果遇到某些网站或 App 打不开，可以先切换到 全局模式 试试。",
                MaxWidth = 360,
                TextWrapping = TextWrapping.WrapWholeWords,
            },
        };

    /// <summary>
    /// Like CreateRouteModeBlock, it needs the connection mode fields to be assigned first.
    /// </summary>
    private StackPanel CreateVpnConnectionModeBlock()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(CreateVpnConnectionModeHeaderBlock());
        panel.Children.Add(_vpnConnectionModeStatusTextBlock!);
        panel.Children.Add(_vpnConnectionModeRadioButtons!);
        return panel;
    }

    /// <summary>
    /// Label followed by a help button that opens the connection mode explanation.
    /// </summary>
    private static StackPanel CreateVpnConnectionModeHeaderBlock()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };

        panel.Children.Add(new TextBlock
        {
            Text = "连接方式",
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(CreateHelpButton("查看连接方式说明", CreateVpnConnectionModeHelpFlyout()));
        return panel;
    }

    /// <summary>
    /// Static comparison of system proxy mode and virtual adapter mode.
    /// </summary>
    private static Flyout CreateVpnConnectionModeHelpFlyout()
        => new()
        {
            Content = new TextBlock
            {
                Text =
                    "系统代理模式：不是所有流量都会走代理。只有会读取 Windows 系统代理设置的 App 才会使用，比如部分浏览器、网页页面，或者某些网络请求库。\n\n"
                    + "有些 App 不读取系统代理设置，或者使用自己的网络方式，就可能不会走代理。UDP 流量一般也不会走系统代理。\n\n"
                    + "虚拟网卡模式：更接近真正的 VPN 模式。开启后，大部分网络流量都会通过虚拟网卡处理，不需要 App 自己支持系统代理。\n\n"
                    + "简单来说：\n"
                    + "系统代理模式：兼容性一般，适合浏览器、网页类应用。\n"
                    + "虚拟网卡模式：覆盖更全面，适合需要让大部分 App 都走代理的情况。",
                MaxWidth = 420,
                TextWrapping = TextWrapping.WrapWholeWords,
            },
        };

    /// <summary>
    /// Small icon button that opens the given flyout. The tooltip text is also set as the
    /// automation name, so screen readers announce the icon-only button.
    /// </summary>
    private static Button CreateHelpButton(string tooltip, Flyout flyout)
    {
        var button = new Button
        {
            Width = 28,
            Height = 28,
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new FontIcon
            {
                Glyph = "\uE946",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
            },
            Flyout = flyout,
        };
        ToolTipService.SetToolTip(button, tooltip);
        AutomationProperties.SetName(button, tooltip);
        return button;
    }

    /// <summary>
    /// Padded, rounded, bordered container using the same theme brushes as the settings buttons.
    /// </summary>
    private Border CreateCard(UIElement child)
    {
        return new Border
        {
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Background = TryGetBrush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = TryGetBrush("CardStrokeColorDefaultBrush"),
            Child = child,
        };
    }

    /// <summary>
    /// Returns null when the key is missing or the resource is not a Brush, so the caller's
    /// property keeps its default.
    /// </summary>
    private static Brush? TryGetBrush(string key)
    {
        return Application.Current.Resources.TryGetValue(key, out var value)
            ? value as Brush
            : null;
    }

    /// <summary>
    /// XamlReader needs the presentation namespace declared in the string. Each row binds to
    /// NodeItem.Name.
    /// </summary>
    private static DataTemplate CreateNodeItemTemplate()
    {
        return (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            """
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                <Grid Padding="0,12">
                    <TextBlock Text="{Binding Name}" TextWrapping="WrapWholeWords" VerticalAlignment="Center" />
                </Grid>
            </DataTemplate>
            """);
    }

    /// <summary>
    /// Warns only when the system proxy still points at this app's local address but nothing is
    /// listening there, and only when no other message is already waiting.
    /// </summary>
    private void WarnIfLocalProxyUnavailable()
    {
        var proxyAddress = BuildProxyAddress(_appSettings.ProxyPort);
        if (!_systemProxyService.IsLocalProxyConfiguredButUnavailable(proxyAddress)
            || !string.IsNullOrWhiteSpace(_vpnMessage))
        {
            return;
        }

        _vpnMessage = "检测到系统代理仍指向 ZendeLio 本地端口，但代理服务未运行；网络请求会自动直连重试。";
    }

    /// <summary>
    /// The tray's open command restores the main window.
    /// </summary>
    private void TrayIconService_OpenRequested(object? sender, EventArgs e)
    {
        _trayIconService.ShowMainWindow();
    }

    /// <summary>
    /// Lets code outside this class bring the window back the same way the tray does.
    /// </summary>
    internal void ShowFromExternalActivation()
    {
        _trayIconService.ShowMainWindow();
    }

    /// <summary>
    /// Tray events return void, so the async work is discarded here; ToggleVpnConnectionAsync
    /// handles its own errors.
    /// </summary>
    private void TrayIconService_ToggleVpnRequested(object? sender, EventArgs e)
    {
        _ = ToggleVpnConnectionFromTrayAsync();
    }

    /// <summary>
    /// Discarded for the same reason; ExitApplicationAsync finishes synchronously.
    /// </summary>
    private void TrayIconService_ExitRequested(object? sender, EventArgs e)
    {
        _ = ExitApplicationAsync();
    }

    /// <summary>
    /// When the toggle will need a login, the window is shown first so the login dialog has a
    /// visible parent.
    /// </summary>
    private async Task ToggleVpnConnectionFromTrayAsync()
    {
        if (!_isConnected && _currentSession is null)
        {
            _trayIconService.ShowMainWindow();
        }

        await ToggleVpnConnectionAsync();
    }

    /// <summary>
    /// If a VPN operation is running, the exit is only recorded and the tray is told. The
    /// operation's finally block calls this again once _isBusy is false. Otherwise it marks the
    /// exit as explicit, so MainWindow_Closed does not hide to the tray, and exits.
    /// </summary>
    private Task ExitApplicationAsync()
    {
        if (_isBusy)
        {
            _isExitPending = true;
            UpdateTrayState();
            return Task.CompletedTask;
        }

        _isExitPending = false;
        _isExplicitExitRequested = true;
        _trayIconService.Dispose();
        Application.Current.Exit();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Skips the busy check because it is called from inside ConnectVpnAsync while busy, right
    /// after the elevated copy has been launched.
    /// </summary>
    private void ExitApplicationForRestart()
    {
        _isExplicitExitRequested = true;
        _trayIconService.Dispose();
        Application.Current.Exit();
    }

    /// <summary>
    /// Content dialogs need a visible window to attach to, so the window is restored from the tray
    /// first.
    /// </summary>
    private void EnsureWindowVisibleForDialog()
    {
        _trayIconService.EnsureWindowVisible();
    }

    /// <summary>
    /// Gives the tray the flags its menu depends on, plus a short status text.
    /// </summary>
    private void UpdateTrayState()
    {
        _trayIconService.UpdateState(_isBusy, _isConnected, _isExitPending, GetTrayStatusText());
    }

    /// <summary>
    /// Busy comes first, then connected, then failed; every other state reads as not connected.
    /// </summary>
    private string GetTrayStatusText()
    {
        if (_isBusy)
        {
            return "处理中";
        }

        if (_isConnected)
        {
            return "已连接";
        }

        return _status == VpnStatus.Failed ? "连接失败" : "未连接";
    }

    /// <summary>
    /// Items tagged "Settings" open settings and any other tagged item opens home. Items without a
    /// string tag are ignored.
    /// </summary>
    private void RootNavigationView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItemContainer?.Tag is not string tag)
        {
            return;
        }

        if (tag == "Settings")
        {
            ShowSettings();
            return;
        }

        ShowHome();
    }

    /// <summary>
    /// Runs the version check only once, half a second after the first load, which gives the
    /// XamlRoot time to exist before a dialog may be shown.
    /// </summary>
    private async void RootNavigationView_Loaded(object sender, RoutedEventArgs e)
    {
        if (_hasCheckedAppVersion)
        {
            return;
        }

        _hasCheckedAppVersion = true;
        await Task.Delay(500);
        await CheckAppVersionAsync();
    }

    /// <summary>
    /// Retries the node list while it has never loaded successfully and no load is running.
    /// </summary>
    private void ShowHome()
    {
        ContentHost.Content = _homeContent;
        if (!_isNodeLoading && !_hasLoadedNodes)
        {
            _ = LoadNodeListAsync();
        }
    }

    private void ShowSettings()
    {
        ContentHost.Content = _settingsContent;
        NavigateToSettingsRoute(SettingsRoute.Hub);
    }

    /// <summary>
    /// A second call while a load runs returns at once. On success the list is replaced and the
    /// previous selection is kept by id. On failure the earlier items stay and a message is shown.
    /// The finally block refreshes all state either way.
    /// </summary>
    private async Task LoadNodeListAsync()
    {
        if (_isNodeLoading)
        {
            return;
        }

        _isNodeLoading = true;
        _nodeStatusMessage = "正在加载节点列表...";
        UpdateNodeListState();

        try
        {
            // A null Items list from the server is treated as empty.
            var response = await _apiClient.GetAsync<NodeListResponseData>("/node/list/v2", CancellationToken.None);
            // Captured before clearing, because clearing can remove the selected item and so run
            // NodeListView_SelectionChanged, which would overwrite _selectedNodeId with null.
            var previousSelectedNodeId = _selectedNodeId;
            _nodeItems.Clear();
            foreach (var item in response.Items ?? new List<NodeItem>())
            {
                _nodeItems.Add(item);
            }

            _hasLoadedNodes = true;
            _nodeStatusMessage = _nodeItems.Count == 0 ? "暂无节点。" : string.Empty;

            // SelectNodeById clears the selection when the remembered node is no longer in the new
            // list.
            if (previousSelectedNodeId.HasValue)
            {
                SelectNodeById(previousSelectedNodeId.Value);
            }
            else
            {
                ClearSelectedNode();
            }
        }
        catch (ApiException ex)
        {
            _hasLoadedNodes = false;
            _nodeStatusMessage = string.IsNullOrWhiteSpace(ex.Message) ? DefaultNodeLoadErrorMessage : ex.Message;
        }
        catch (Exception ex)
        {
            _hasLoadedNodes = false;
            _nodeStatusMessage = NetworkErrorMessages.GetUserMessageOrDefault(ex, DefaultNetworkErrorMessage);
        }
        finally
        {
            _isNodeLoading = false;
            UpdateAllState();
        }
    }

    /// <summary>
    /// Runs for every selection change, including those made by code, and saves the new id
    /// (possibly null) right away.
    /// </summary>
    private void NodeListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedNodeId = (_nodeListView?.SelectedItem as NodeItem)?.Id;
        SaveSelectedNodePreference();
        UpdateHomeState();
    }

    private async void RefreshNodesButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadNodeListAsync();
    }

    private async void VpnActionButton_Click(object sender, RoutedEventArgs e)
    {
        await ToggleVpnConnectionAsync();
    }

    private async void SwitchNodeButton_Click(object sender, RoutedEventArgs e)
    {
        await SwitchConnectedNodeAsync();
    }

    /// <summary>
    /// Disconnects when connected, otherwise connects, and ignores calls while busy. Connecting
    /// needs a session; without one the login dialog opens instead and the user has to press
    /// connect again. Any exception becomes a Failed status with a message, and an authorization
    /// failure also logs out.
    /// </summary>
    private async Task ToggleVpnConnectionAsync()
    {
        if (_isBusy)
        {
            return;
        }

        // Disconnecting needs no login, so a disconnect still works after the session has been
        // cleared.
        if (!_isConnected && _currentSession is null)
        {
            await ShowLoginDialogAsync("连接 VPN 前请先登录。");
            return;
        }

        _isBusy = true;
        _vpnMessage = string.Empty;
        // Set before the work so the status text and buttons show progress during the awaits.
        _status = _isConnected ? VpnStatus.Disconnecting : VpnStatus.Connecting;
        UpdateAllState();

        try
        {
            if (_isConnected)
            {
                await DisconnectVpnAsync();
            }
            else
            {
                await ConnectVpnAsync();
            }
        }
        catch (ApiException ex)
        {
            // An authorization failure means the saved token no longer works, so the session is
            // dropped and the next attempt asks for a login.
            if (ex.IsAuthorizationFailure)
            {
                ClearSession();
            }

            _isConnected = false;
            _status = VpnStatus.Failed;
            ResetRouteMode();
            _vpnMessage = string.IsNullOrWhiteSpace(ex.Message) ? DefaultNetworkErrorMessage : ex.Message;
        }
        catch (Exception ex)
        {
            _isConnected = false;
            _status = VpnStatus.Failed;
            ResetRouteMode();
            // Uses a friendly network message when NetworkErrorMessages recognizes the exception,
            // otherwise the exception's own message, otherwise the default.
            _vpnMessage = NetworkErrorMessages.TryGetUserMessage(ex, out var userMessage)
                ? userMessage
                : string.IsNullOrWhiteSpace(ex.Message) ? DefaultNetworkErrorMessage : ex.Message;
        }
        finally
        {
            // Runs on every path. It clears busy, refreshes the UI, then carries out a tray exit
            // that was requested during the operation.
            _isBusy = false;
            UpdateAllState();
            if (_isExitPending)
            {
                await ExitApplicationAsync();
            }
        }
    }

    /// <summary>
    /// Steps in order: check mode and privileges, fetch node config, write the runtime config, stop
    /// leftover sing-box processes, prepare the proxy, start sing-box, enable and verify the system
    /// proxy, then apply the route mode. Any failure stops sing-box, restores the proxy when in
    /// system proxy mode, resets connection state and rethrows to ToggleVpnConnectionAsync.
    /// </summary>
    private async Task ConnectVpnAsync()
    {
        if (_currentSession is null)
        {
            throw new InvalidOperationException("连接 VPN 前请先登录。");
        }

        var connectionMode = NormalizeVpnConnectionMode(_appSettings.VpnConnectionMode);
        _vpnConnectionMode = connectionMode;
        _appSettings.VpnConnectionMode = connectionMode;

        // Tun mode needs administrator rights. If the user agrees and an elevated copy launches,
        // this instance exits and returns without error; if the user declines or the launch fails,
        // the connect fails with a message.
        if (connectionMode == VpnConnectionModeTun && !IsRunningAsAdministrator())
        {
            if (await PromptRestartAsAdministratorAsync())
            {
                ExitApplicationForRestart();
                return;
            }

            throw new InvalidOperationException("虚拟网卡模式需要管理员权限。");
        }

        try
        {
            // Sends -1 when nothing is selected; the node's id and name are then taken from the
            // response.
            var vipInfo = await _apiClient.PostAsync<VipConnectionInfoRequest, VipConnectionInfoData>(
                "/node/vip-connection-info/v2",
                new VipConnectionInfoRequest { Id = _selectedNodeId.GetValueOrDefault(-1) },
                CancellationToken.None);
            if (vipInfo.Config is null)
            {
                throw new InvalidOperationException("服务端未返回有效的节点配置。");
            }

            var runtimeConfigPath = _singboxRuntimeConfigService.BuildRuntimeConfig(vipInfo.Config, _appSettings);
            // Selects the node the server actually returned, which may differ from the request,
            // for example when -1 was sent.
            SelectNodeById(vipInfo.Id);

            // A false result means old processes could not be stopped in time. Starting now could
            // clash with them on the proxy or API port.
            if (!_singboxProcessService.StopResidualProcesses(new[] { NormalizeProxyPort(_appSettings.ProxyPort), ClashApiPort }))
            {
                throw new InvalidOperationException("连接前清理残留 sing-box 超时，请稍后重试或手动结束 sing-box.exe。");
            }

            var proxyAddress = BuildProxyAddress(_appSettings.ProxyPort);
            if (connectionMode == VpnConnectionModeSystemProxy)
            {
                // Only system proxy mode touches Windows proxy settings; tun mode leaves them
                // alone.
                _systemProxyService.PrepareForConnect(proxyAddress);
            }

            await _singboxProcessService.StartAsync(runtimeConfigPath);
            // Set right after the process starts, so the exit handler and the close handler
            // restore the right proxy settings if something fails after this point.
            _activeVpnConnectionMode = connectionMode;

            if (connectionMode == VpnConnectionModeSystemProxy)
            {
                _systemProxyService.Enable(proxyAddress, _appSettings.LanBypassCidrs);
                // Reads the proxy settings back, because Enable alone does not prove they took
                // effect.
                if (!_systemProxyService.IsProxyEnabled(proxyAddress))
                {
                    throw new InvalidOperationException("连接失败：系统代理未成功启用。");
                }
            }

            _connectedNodeName = vipInfo.Name;
            _connectedNodeId = vipInfo.Id;
            _isConnected = true;
            _status = VpnStatus.Connected;
            // Runs after the connected flags are set, so ChangeRouteModeAsync and the UI treat the
            // core as live.
            await ApplySavedRouteModeAndRefreshAsync();
            _vpnMessage = $"VPN 已连接，当前节点：{vipInfo.Name}。";
        }
        catch
        {
            await _singboxProcessService.StopAsync();
            _systemProxyService.RestoreIfNeeded(IsSystemProxyMode(connectionMode));
            _connectedNodeName = string.Empty;
            _connectedNodeId = null;
            _isConnected = false;
            _activeVpnConnectionMode = string.Empty;
            ResetRouteMode();
            throw;
        }
    }

    /// <summary>
    /// Moves a live connection to the selected node. The new config is fetched and built before the
    /// old process is stopped, so an API or config failure leaves the current connection running.
    /// Failures after the stop leave the VPN disconnected and Failed.
    /// </summary>
    private async Task SwitchConnectedNodeAsync()
    {
        if (_isBusy || !_isConnected || !HasPendingNodeSwitch())
        {
            UpdateHomeState();
            return;
        }

        if (_currentSession is null)
        {
            await ShowLoginDialogAsync("切换节点前请先登录。");
            return;
        }

        var targetNodeId = _selectedNodeId!.Value;
        var previousConnectedNodeId = _connectedNodeId;
        var previousConnectedNodeName = _connectedNodeName;
        // Keeps the mode of the running connection. The saved preference is used only when no
        // active mode is recorded.
        var connectionMode = NormalizeVpnConnectionMode(string.IsNullOrWhiteSpace(_activeVpnConnectionMode)
            ? _appSettings.VpnConnectionMode
            : _activeVpnConnectionMode);
        // Tells HandleNodeSwitchFailureAsync whether the old connection may already be gone.
        var oldConnectionStopped = false;

        _isBusy = true;
        _status = VpnStatus.Switching;
        _vpnMessage = string.Empty;
        UpdateAllState();

        try
        {
            // Fetched first, so a failure here returns with the current connection still running.
            var vipInfo = await _apiClient.PostAsync<VipConnectionInfoRequest, VipConnectionInfoData>(
                "/node/vip-connection-info/v2",
                new VipConnectionInfoRequest { Id = targetNodeId },
                CancellationToken.None);
            if (vipInfo.Config is null)
            {
                throw new InvalidOperationException("服务端未返回有效的节点配置。");
            }

            var runtimeConfigPath = _singboxRuntimeConfigService.BuildRuntimeConfig(vipInfo.Config, _appSettings);
            var proxyAddress = BuildProxyAddress(_appSettings.ProxyPort);

            // Suppresses VpnProcess_Exited during the intended stop, so the normal exit is not
            // reported as a crash.
            _isDisconnecting = true;
            try
            {
                // Set before StopAsync, so a timeout or an exception from the stop is also handled
                // as if the old connection were gone.
                oldConnectionStopped = true;
                if (!await _singboxProcessService.StopAsync())
                {
                    throw new InvalidOperationException("切换节点时停止当前 sing-box 超时，请重新连接。");
                }
            }
            finally
            {
                _isDisconnecting = false;
            }

            // Marks the gap between stop and start as disconnected.
            _isConnected = false;
            await _singboxProcessService.StartAsync(runtimeConfigPath);
            _activeVpnConnectionMode = connectionMode;

            if (connectionMode == VpnConnectionModeSystemProxy)
            {
                _systemProxyService.Enable(proxyAddress, _appSettings.LanBypassCidrs);
                if (!_systemProxyService.IsProxyEnabled(proxyAddress))
                {
                    throw new InvalidOperationException("切换节点失败：系统代理未成功启用。");
                }
            }

            _connectedNodeName = vipInfo.Name;
            _connectedNodeId = vipInfo.Id;
            _isConnected = true;
            _status = VpnStatus.Connected;
            // The list selection follows the node that is now connected.
            SelectNodeById(vipInfo.Id);
            await ApplySavedRouteModeAndRefreshAsync();
            _vpnMessage = $"已切换节点：{vipInfo.Name}。";
        }
        catch (ApiException ex)
        {
            if (ex.IsAuthorizationFailure)
            {
                ClearSession();
            }

            // Authorization failures also log out; both catch blocks pass the same arguments and
            // differ only in how the message is chosen.
            await HandleNodeSwitchFailureAsync(
                oldConnectionStopped,
                connectionMode,
                previousConnectedNodeId,
                previousConnectedNodeName,
                string.IsNullOrWhiteSpace(ex.Message) ? DefaultNetworkErrorMessage : ex.Message);
        }
        catch (Exception ex)
        {
            await HandleNodeSwitchFailureAsync(
                oldConnectionStopped,
                connectionMode,
                previousConnectedNodeId,
                previousConnectedNodeName,
                NetworkErrorMessages.TryGetUserMessage(ex, out var userMessage)
                    ? userMessage
                    : string.IsNullOrWhiteSpace(ex.Message) ? DefaultNetworkErrorMessage : ex.Message);
        }
        finally
        {
            // Same finally pattern as ToggleVpnConnectionAsync: clear busy, refresh the UI, and
            // finish any exit requested in the meantime.
            _isBusy = false;
            UpdateAllState();
            if (_isExitPending)
            {
                await ExitApplicationAsync();
            }
        }
    }

    /// <summary>
    /// If the old process was never stopped, the previous node is restored as connected and the
    /// message says nothing changed. Otherwise everything is torn down as in a failed connect, the
    /// status becomes Failed, and the user is told to reconnect.
    /// </summary>
    private async Task HandleNodeSwitchFailureAsync(
        bool oldConnectionStopped,
        string connectionMode,
        int? previousConnectedNodeId,
        string previousConnectedNodeName,
        string errorMessage)
    {
        if (!oldConnectionStopped)
        {
            _connectedNodeId = previousConnectedNodeId;
            _connectedNodeName = previousConnectedNodeName;
            _isConnected = true;
            _status = VpnStatus.Connected;
            _vpnMessage = $"切换节点失败，当前连接未变：{errorMessage}";
            return;
        }

        await _singboxProcessService.StopAsync();
        _systemProxyService.RestoreIfNeeded(IsSystemProxyMode(connectionMode));
        _connectedNodeId = null;
        _connectedNodeName = string.Empty;
        _isConnected = false;
        _activeVpnConnectionMode = string.Empty;
        _status = VpnStatus.Failed;
        ResetRouteMode();
        _vpnMessage = $"切换节点失败，请重新连接：{errorMessage}";
    }

    /// <summary>
    /// StopAsync returning false means the stop timed out, and the message says so. The proxy
    /// restore uses the mode of the active connection, not the preference. _isDisconnecting keeps
    /// the exit handler quiet during the stop and is cleared even if the stop throws.
    /// </summary>
    private async Task DisconnectVpnAsync()
    {
        _isDisconnecting = true;
        try
        {
            var stopped = await _singboxProcessService.StopAsync();
            _systemProxyService.RestoreIfNeeded(IsSystemProxyMode(_activeVpnConnectionMode));
            _connectedNodeName = string.Empty;
            _connectedNodeId = null;
            _isConnected = false;
            _status = VpnStatus.Disconnected;
            _activeVpnConnectionMode = string.Empty;
            ResetRouteMode();
            _vpnMessage = stopped
                ? _vpnConnectionMode == VpnConnectionModeSystemProxy ? "VPN 已断开，系统代理已恢复。" : "VPN 已断开。"
                : "断开超时，已尝试强制结束 sing-box，请稍后重试或重新连接。";
        }
        finally
        {
            _isDisconnecting = false;
        }
    }

    /// <summary>
    /// Maps the selected index to a route mode. Index -1 or an unknown index does nothing, and
    /// changes made by code are ignored through the guard flag.
    /// </summary>
    private async void RouteModeRadioButtons_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingSelectionControls || _routeModeRadioButtons is null)
        {
            return;
        }

        var routeMode = _routeModeRadioButtons.SelectedIndex switch
        {
            0 => RouteModeRule,
            1 => RouteModeGlobal,
            _ => string.Empty,
        };

        if (!string.IsNullOrWhiteSpace(routeMode))
        {
            await ChangeRouteModeAsync(routeMode);
        }
    }

    /// <summary>
    /// Maps the selected index to a connection mode. Index 0 is system proxy and 1 is tun; changes
    /// made by code are ignored.
    /// </summary>
    private void VpnConnectionModeRadioButtons_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingSelectionControls || _vpnConnectionModeRadioButtons is null)
        {
            return;
        }

        var connectionMode = _vpnConnectionModeRadioButtons.SelectedIndex switch
        {
            0 => VpnConnectionModeSystemProxy,
            1 => VpnConnectionModeTun,
            _ => string.Empty,
        };

        if (!string.IsNullOrWhiteSpace(connectionMode))
        {
            ChangeVpnConnectionMode(connectionMode);
        }
    }

    private async void UserCenterLoginButton_Click(object sender, RoutedEventArgs e)
    {
        await ShowLoginDialogAsync();
    }

    /// <summary>
    /// Logging out does not disconnect a running VPN; only the session and token are cleared.
    /// </summary>
    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        ClearSession();
        UpdateAllState();
        await ShowSettingsMessageAsync("已退出登录。", InfoBarSeverity.Success);
    }

    /// <summary>
    /// Unlike the startup refresh, this shows success or the error in the settings InfoBar.
    /// </summary>
    private async void RefreshUserInfoButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentSession is null || _isUserInfoRefreshing)
        {
            return;
        }

        var message = string.Empty;
        var severity = InfoBarSeverity.Success;

        try
        {
            await RefreshUserInfoAsync(true);
            message = "用户信息已刷新。";
        }
        catch (ApiException ex)
        {
            message = string.IsNullOrWhiteSpace(ex.Message) ? DefaultNetworkErrorMessage : ex.Message;
            severity = InfoBarSeverity.Error;
        }
        catch (Exception ex)
        {
            message = NetworkErrorMessages.GetUserMessageOrDefault(ex, DefaultNetworkErrorMessage);
            severity = InfoBarSeverity.Error;
        }

        await ShowSettingsMessageAsync(message, severity);
    }

    /// <summary>
    /// Silent background refresh at startup. Errors are swallowed, so a network or token problem
    /// does not show anything at launch.
    /// </summary>
    private async Task RefreshUserInfoOnStartupAsync()
    {
        if (_currentSession is null)
        {
            return;
        }

        try
        {
            await RefreshUserInfoAsync(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The flag stops overlapping refreshes. The session is checked again after the await because a
    /// logout may have happened during the request; in that case the result is dropped. Exceptions
    /// reach the caller after the finally block clears the flag.
    /// </summary>
    private async Task RefreshUserInfoAsync(bool updateSettingsState)
    {
        if (_currentSession is null || _isUserInfoRefreshing)
        {
            return;
        }

        _isUserInfoRefreshing = true;
        if (updateSettingsState)
        {
            UpdateSettingsState();
        }

        try
        {
            var userInfo = await _apiClient.GetAsync<UserInfoResponseData>("/user/info", CancellationToken.None);
            if (_currentSession is null)
            {
                return;
            }

            _currentSession.VipEndTime = userInfo.VipEndTime;
            _currentSession.Mb = userInfo.Mb;
            // Stores the new expiry and traffic values so they survive a restart.
            _sessionStore.Save(_currentSession);
            UpdateAllState();
        }
        finally
        {
            _isUserInfoRefreshing = false;
            if (updateSettingsState)
            {
                UpdateSettingsState();
            }
        }
    }

    /// <summary>
    /// Opens the user center directly when logged in. Otherwise the login dialog opens first, and
    /// cancelling it stays on the hub.
    /// </summary>
    private async void UserCenterButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentSession is null && !await ShowLoginDialogAsync())
        {
            return;
        }

        NavigateToSettingsRoute(SettingsRoute.UserCenter);
    }

    /// <summary>
    /// Reloads the editors from saved settings each time, so edits left unsaved last time are
    /// dropped.
    /// </summary>
    private void RouteRulesButton_Click(object sender, RoutedEventArgs e)
    {
        PopulateRouteRulesInputs();
        NavigateToSettingsRoute(SettingsRoute.RouteRules);
    }

    /// <summary>
    /// ParseProxyPort reports invalid input by throwing RouteRulesValidationException, which
    /// becomes an error message; other exceptions are not caught here. A running connection keeps
    /// its old port until the next connect.
    /// </summary>
    private async void SaveProxyPortButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var proxyPort = _routeRulesService.ParseProxyPort(_proxyPortTextBox?.Text, MinCustomProxyPort, MaxCustomProxyPort);
            _appSettings.ProxyPort = proxyPort;
            _appSettingsStore.Save(_appSettings);
            PopulateProxyPortInput();
            await ShowSettingsMessageAsync(
                _isConnected ? "代理端口已保存，将在下次连接 VPN 时生效。" : "代理端口已保存。",
                InfoBarSeverity.Success);
        }
        catch (RouteRulesValidationException ex)
        {
            await ShowSettingsMessageAsync(ex.Message, InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Parses both domain lists and refuses a domain that appears in both, comparing without case
    /// and naming at most five; "a.com" and "A.COM" count as a duplicate. An empty LAN list is
    /// saved as the default ranges. Setting RouteRulesInitialized stops the template merge in
    /// PopulateRouteRulesInputs from then on.
    /// </summary>
    private async void SaveRouteRulesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var directDomainSuffixes = _routeRulesService.ParseDomainRules(_directDomainRulesTextBox?.Text, "直连域名");
            var proxyDomainSuffixes = _routeRulesService.ParseDomainRules(_proxyDomainRulesTextBox?.Text, "代理域名");
            var duplicatedDomains = directDomainSuffixes
                .Intersect(proxyDomainSuffixes, StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToList();
            if (duplicatedDomains.Count > 0)
            {
                throw new RouteRulesValidationException($"直连域名和代理域名不能重复：{string.Join("、", duplicatedDomains)}");
            }

            var lanBypassCidrs = _routeRulesService.ParseCidrRules(_lanBypassRulesTextBox?.Text, "局域网");
            if (lanBypassCidrs.Count == 0)
            {
                lanBypassCidrs = DefaultLanBypassCidrs.ToList();
            }

            _appSettings.DirectDomainSuffixes = directDomainSuffixes;
            _appSettings.ProxyDomainSuffixes = proxyDomainSuffixes;
            _appSettings.LanBypassCidrs = lanBypassCidrs;
            _appSettings.RouteRulesInitialized = true;
            _appSettingsStore.Save(_appSettings);
            PopulateRouteRulesInputs();
            await ShowSettingsMessageAsync(
                _isConnected ? "路由规则已保存，将在下次连接 VPN 时生效。" : "路由规则已保存。",
                InfoBarSeverity.Success);
        }
        catch (RouteRulesValidationException ex)
        {
            await ShowSettingsMessageAsync(ex.Message, InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Only refills the text box; nothing is saved until the save button is pressed.
    /// </summary>
    private async void RestoreDefaultLanBypassButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lanBypassRulesTextBox is not null)
        {
            _lanBypassRulesTextBox.Text = _routeRulesService.FormatRouteRuleLines(DefaultLanBypassCidrs);
        }

        await ShowSettingsMessageAsync("已恢复默认局域网，请点击保存生效。", InfoBarSeverity.Informational);
    }

    /// <summary>
    /// The flag disables the button and blocks re-entry. The time returned by the service is saved
    /// in round-trip format and shown by GetSrsRulesUpdatedAtDisplayText. The new files are used
    /// from the next connection.
    /// </summary>
    private async void UpdateSrsRulesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isSrsRulesUpdating)
        {
            return;
        }

        _isSrsRulesUpdating = true;
        UpdateSettingsState();

        try
        {
            var updatedAt = await _srsRuleSetUpdateService.UpdateAsync();
            _appSettings.SrsRulesUpdatedAt = updatedAt.ToString("O");
            _appSettingsStore.Save(_appSettings);
            UpdateSettingsState();
            await ShowSettingsMessageAsync("规则文件已更新，将在下次连接 VPN 时生效。", InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            var message = string.IsNullOrWhiteSpace(ex.Message)
                ? "规则文件更新失败，请检查网络后重试。"
                : $"规则文件更新失败：{ex.Message}";
            await ShowSettingsMessageAsync(message, InfoBarSeverity.Error);
        }
        finally
        {
            _isSrsRulesUpdating = false;
            UpdateSettingsState();
        }
    }

    private void BackToSettingsHubButton_Click(object sender, RoutedEventArgs e)
    {
        NavigateToSettingsRoute(SettingsRoute.Hub);
    }

    /// <summary>
    /// Both a false launch result and an exception show the same error.
    /// </summary>
    private async void WebsiteButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!await Windows.System.Launcher.LaunchUriAsync(new Uri(GetEffectiveOfficialWebsite())))
            {
                await ShowSettingsMessageAsync("无法打开官网链接。", InfoBarSeverity.Error);
            }
        }
        catch
        {
            await ShowSettingsMessageAsync("无法打开官网链接。", InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Flush keeps the copied text available after the app exits.
    /// </summary>
    private async void SupportEmailButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dataPackage = new DataPackage();
            dataPackage.SetText(GetEffectiveSupportEmail());
            Clipboard.SetContent(dataPackage);
            Clipboard.Flush();
            await ShowSettingsMessageAsync("已复制客服邮箱。", InfoBarSeverity.Success);
        }
        catch
        {
            await ShowSettingsMessageAsync("复制邮箱失败，请手动复制。", InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Shows a modal login dialog and returns true only after a successful VIP login, which also
    /// stores the session. The email box is prefilled with the last email used, and initialMessage,
    /// when given, explains why the dialog opened.
    /// </summary>
    private async Task<bool> ShowLoginDialogAsync(string? initialMessage = null)
    {
        EnsureWindowVisibleForDialog();

        var emailTextBox = new TextBox
        {
            PlaceholderText = "邮箱",
            Text = _lastLoginEmail,
            Width = 360,
        };
        var passwordBox = new PasswordBox
        {
            PlaceholderText = "密码",
            Width = 360,
        };
        var messageTextBlock = new TextBlock
        {
            Text = initialMessage ?? string.Empty,
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = string.IsNullOrWhiteSpace(initialMessage) ? Visibility.Collapsed : Visibility.Visible,
        };
        var progressRing = new ProgressRing
        {
            Width = 18,
            Height = 18,
            IsActive = false,
            Visibility = Visibility.Collapsed,
        };

        var content = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "邮箱" },
                emailTextBox,
                new TextBlock { Text = "密码" },
                passwordBox,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        progressRing,
                        messageTextBlock,
                    },
                },
            },
        };

        var dialog = new ContentDialog
        {
            Title = "登录",
            PrimaryButtonText = "登录",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Content = content,
            XamlRoot = RootNavigationView.XamlRoot,
        };

        var loginSucceeded = false;
        // The dialog is held open by default (Cancel = true) and a deferral makes it wait for the
        // async login. Only a successful VIP login sets Cancel back to false to close it; every
        // error keeps it open with a message.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            args.Cancel = true;
            var deferral = args.GetDeferral();

            try
            {
                var email = emailTextBox.Text.Trim();
                var password = passwordBox.Password;
                // Remembered even when the login fails, so the next dialog opens with it.
                _lastLoginEmail = email;

                if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
                {
                    messageTextBlock.Text = "请输入邮箱和密码。";
                    messageTextBlock.Visibility = Visibility.Visible;
                    return;
                }

                dialog.IsPrimaryButtonEnabled = false;
                dialog.PrimaryButtonText = "登录中...";
                progressRing.Visibility = Visibility.Visible;
                progressRing.IsActive = true;
                messageTextBlock.Visibility = Visibility.Collapsed;

                var response = await _apiClient.PutAsync<LoginRequest, LoginResponseData>(
                    "/user/login",
                    new LoginRequest { Email = email, Password = password },
                    CancellationToken.None);

                // A valid login without VIP is refused: no session is stored and the password is
                // cleared.
                if (!response.IsVip)
                {
                    passwordBox.Password = string.Empty;
                    messageTextBlock.Text = "请先前往官网购买会员。";
                    messageTextBlock.Visibility = Visibility.Visible;
                    return;
                }

                SetSession(new UserSession
                {
                    Email = email,
                    Token = response.Token,
                    VipEndTime = response.VipEndTime,
                    IsVip = response.IsVip,
                    Mb = response.Mb,
                });
                // Connecting does not start automatically after a login; this message asks the
                // user to press connect again.
                _vpnMessage = "登录成功，请重新点击连接 VPN。";
                loginSucceeded = true;
                args.Cancel = false;
            }
            catch (ApiException ex)
            {
                passwordBox.Password = string.Empty;
                messageTextBlock.Text = ex.Message;
                messageTextBlock.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                passwordBox.Password = string.Empty;
                messageTextBlock.Text = NetworkErrorMessages.GetUserMessageOrDefault(ex, DefaultNetworkErrorMessage);
                messageTextBlock.Visibility = Visibility.Visible;
            }
            finally
            {
                // Restores the button and spinner on every path and completes the deferral, so the
                // dialog resumes whether it stays open or closes.
                progressRing.IsActive = false;
                progressRing.Visibility = Visibility.Collapsed;
                dialog.IsPrimaryButtonEnabled = true;
                dialog.PrimaryButtonText = "登录";
                deferral.Complete();
            }
        };

        // Returns once the dialog closes, either after a successful login or when the user
        // cancels.
        await dialog.ShowAsync();

        if (loginSucceeded)
        {
            UpdateAllState();
        }

        return loginSucceeded;
    }

    private static string NormalizeRouteMode(string? routeMode)
        => ClashRouteService.NormalizeRouteMode(routeMode);

    /// <summary>
    /// Trims, then matches exactly with case. Null, blank and any other spelling, such as "TUN",
    /// map to systemProxy.
    /// </summary>
    private static string NormalizeVpnConnectionMode(string? connectionMode) => connectionMode?.Trim() switch
    {
        VpnConnectionModeSystemProxy => VpnConnectionModeSystemProxy,
        VpnConnectionModeTun => VpnConnectionModeTun,
        _ => VpnConnectionModeSystemProxy,
    };

    /// <summary>
    /// An empty or unknown mode counts as system proxy, so teardown after no active connection
    /// still asks RestoreIfNeeded to restore.
    /// </summary>
    private static bool IsSystemProxyMode(string? connectionMode)
        => string.Equals(NormalizeVpnConnectionMode(connectionMode), VpnConnectionModeSystemProxy, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the port unchanged when valid, else the default. For example 8080 stays 8080, while
    /// 80, 70000 and 39090 all become 32081.
    /// </summary>
    private static int NormalizeProxyPort(int port)
        => IsValidProxyPort(port) ? port : DefaultProxyPort;

    private static bool IsValidProxyPort(int port)
        => port >= MinCustomProxyPort && port <= MaxCustomProxyPort && port != ClashApiPort;

    /// <summary>
    /// The proxy always listens on loopback; the port is normalized again here.
    /// </summary>
    private static string BuildProxyAddress(int proxyPort)
        => $"127.0.0.1:{NormalizeProxyPort(proxyPort)}";

    /// <summary>
    /// Anything that does not normalize to system proxy is shown as virtual adapter mode.
    /// </summary>
    private static string GetVpnConnectionModeDisplayText(string? connectionMode)
        => NormalizeVpnConnectionMode(connectionMode) == VpnConnectionModeSystemProxy
            ? "系统代理模式"
            : "虚拟网卡模式";

    /// <summary>
    /// Exact, case-sensitive match; anything else shows as unknown.
    /// </summary>
    private static string GetRouteModeDisplayText(string routeMode) => routeMode switch
    {
        RouteModeRule => "规则模式",
        RouteModeGlobal => "全局模式",
        _ => "未知",
    };

    /// <summary>
    /// Returns true only when the user confirms and the elevated process was actually launched; the
    /// caller then exits this instance.
    /// </summary>
    private async Task<bool> PromptRestartAsAdministratorAsync()
    {
        EnsureWindowVisibleForDialog();

        var dialog = new ContentDialog
        {
            Title = "需要管理员权限",
            Content = new TextBlock
            {
                Text = "虚拟网卡模式需要管理员权限。请以管理员身份重启应用后继续连接。",
                TextWrapping = TextWrapping.WrapWholeWords,
            },
            PrimaryButtonText = "以管理员身份重启",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootNavigationView.XamlRoot,
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return false;
        }

        return RestartAsAdministrator();
    }

    /// <summary>
    /// Checks whether the current Windows identity is in the built-in Administrators role.
    /// </summary>
    private static bool IsRunningAsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Relaunches the executable with the "runas" verb through the shell, which brings up the
    /// elevation prompt, passing Program.ElevatedRestartArgument. If the process path cannot be
    /// found, or the launch throws (for example because the prompt was declined), it returns false.
    /// </summary>
    private static bool RestartAsAdministrator()
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            processPath = Process.GetCurrentProcess().MainModule?.FileName;
        }

        if (string.IsNullOrWhiteSpace(processPath))
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = processPath,
                Arguments = Program.ElevatedRestartArgument,
                UseShellExecute = true,
                Verb = "runas",
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks at most once every 24 hours, measured from the last successful check. A newer remote
    /// version opens the update dialog. Every exception is swallowed, dialog failures included, so
    /// the check never disturbs startup.
    /// </summary>
    private async Task CheckAppVersionAsync()
    {
        try
        {
            var lastCheckedAt = GetLastAppVersionCheckedAt();
            if (lastCheckedAt.HasValue && DateTimeOffset.UtcNow - lastCheckedAt.Value < TimeSpan.FromHours(24))
            {
                return;
            }

            var versionInfo = await _apiClient.GetRawAsync<AppVersionResponseData>("/app/version?platform=windows", CancellationToken.None);
            // Server-provided contact details are saved along with the check time, then shown by
            // UpdateSettingsState.
            UpdateContactSettingsFromVersionInfo(versionInfo);
            _appSettings.AppVersionCheckedAt = DateTimeOffset.UtcNow.ToString("O");
            _appSettingsStore.Save(_appSettings);
            UpdateSettingsState();

            if (IsRemoteVersionNewer(versionInfo.Version, AppDisplayVersion))
            {
                await ShowAppUpdateDialogAsync(versionInfo);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Converted to UTC so the 24-hour comparison with UtcNow is correct. An unparsable value
    /// counts as never checked.
    /// </summary>
    private DateTimeOffset? GetLastAppVersionCheckedAt()
    {
        if (DateTimeOffset.TryParse(_appSettings.AppVersionCheckedAt, out var checkedAt))
        {
            return checkedAt.ToUniversalTime();
        }

        return null;
    }

    /// <summary>
    /// Overwrites a stored value only when the server's value normalizes; bad or missing values
    /// keep what was there.
    /// </summary>
    private void UpdateContactSettingsFromVersionInfo(AppVersionResponseData versionInfo)
    {
        if (TryNormalizeOfficialWebsite(versionInfo.OfficialWebsite, out var officialWebsite))
        {
            _appSettings.OfficialWebsite = officialWebsite;
        }

        if (TryNormalizeSupportEmail(versionInfo.SupportEmail, out var supportEmail))
        {
            _appSettings.SupportEmail = supportEmail;
        }
    }

    /// <summary>
    /// Waits once, half a second, for the XamlRoot, then throws, which CheckAppVersionAsync
    /// swallows. The download link is the server's URL when it normalizes, otherwise the effective
    /// website. A forced update has no close button, and its primary button keeps the dialog open
    /// after opening the link.
    /// </summary>
    private async Task ShowAppUpdateDialogAsync(AppVersionResponseData versionInfo)
    {
        var xamlRoot = RootNavigationView.XamlRoot;
        if (xamlRoot is null)
        {
            await Task.Delay(500);
            xamlRoot = RootNavigationView.XamlRoot;
        }

        if (xamlRoot is null)
        {
            throw new InvalidOperationException("App update dialog cannot be shown before XamlRoot is ready.");
        }

        var updateUrl = TryNormalizeOfficialWebsite(versionInfo.Url, out var normalizedUrl)
            ? normalizedUrl
            : GetEffectiveOfficialWebsite();
        var notes = string.IsNullOrWhiteSpace(versionInfo.Notes)
            ? "发现新版本，建议前往下载更新。"
            : versionInfo.Notes.Trim();

        var content = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = "当前版本：" + AppDisplayVersion,
                    TextWrapping = TextWrapping.WrapWholeWords,
                },
                new TextBlock
                {
                    Text = $"最新版本：{versionInfo.Version}",
                    TextWrapping = TextWrapping.WrapWholeWords,
                },
                new TextBlock
                {
                    Text = notes,
                    TextWrapping = TextWrapping.WrapWholeWords,
                },
            },
        };

        var dialog = new ContentDialog
        {
            Title = versionInfo.IsForceUpdate ? "需要更新后继续使用" : "发现新版本",
            Content = content,
            PrimaryButtonText = versionInfo.IsForceUpdate ? "前往更新" : "前往下载",
            XamlRoot = xamlRoot,
        };

        if (!versionInfo.IsForceUpdate)
        {
            dialog.CloseButtonText = "稍后再说";
        }

        dialog.PrimaryButtonClick += async (_, args) =>
        {
            if (versionInfo.IsForceUpdate)
            {
                args.Cancel = true;
            }

            // The deferral makes the dialog wait for the link to launch; launch errors are
            // ignored.
            var deferral = args.GetDeferral();
            try
            {
                await Windows.System.Launcher.LaunchUriAsync(new Uri(updateUrl));
            }
            catch
            {
            }
            finally
            {
                deferral.Complete();
            }
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Both versions must parse, and only a strictly greater remote version counts. For example
    /// "1.3" against "1.2.9" compares [1,3,0,0] with [1,2,9,0] and is newer.
    /// </summary>
    private static bool IsRemoteVersionNewer(string? remoteVersion, string localVersion)
        => TryParseVersionParts(remoteVersion, out var remoteParts)
            && TryParseVersionParts(localVersion, out var localParts)
            && CompareVersionParts(remoteParts, localParts) > 0;

    /// <summary>
    /// Accepts one to four dot-separated integers from 0 to 65535; missing parts stay 0. Blank
    /// input, more than four parts, or a part such as "8-beta" fails.
    /// </summary>
    private static bool TryParseVersionParts(string? version, out int[] parts)
    {
        parts = new int[4];
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        var segments = version.Trim().Split('.');
        if (segments.Length is < 1 or > 4)
        {
            return false;
        }

        for (var index = 0; index < segments.Length; index++)
        {
            if (!int.TryParse(segments[index], out var value) || value < 0 || value > 65535)
            {
                return false;
            }

            parts[index] = value;
        }

        return true;
    }

    /// <summary>
    /// Compares all four slots in order and the first difference decides; equal in every slot gives
    /// 0.
    /// </summary>
    private static int CompareVersionParts(IReadOnlyList<int> left, IReadOnlyList<int> right)
    {
        for (var index = 0; index < 4; index++)
        {
            var comparison = left[index].CompareTo(right[index]);
            if (comparison != 0)
            {
                return comparison;
            }
        }

        return 0;
    }

    /// <summary>
    /// Shows the message, then hides it after 2.5 seconds unless a newer message arrived meanwhile.
    /// For example, A at 0 s (version 1) and B at 1 s (version 2): A's timer ends at 2.5 s, sees
    /// version 2 and leaves the bar open, and B hides it at 3.5 s.
    /// </summary>
    private async Task ShowSettingsMessageAsync(string message, InfoBarSeverity severity)
    {
        if (_settingsInfoBar is null)
        {
            return;
        }

        _settingsMessageVersion++;
        var currentVersion = _settingsMessageVersion;
        _settingsInfoBar.Message = message;
        _settingsInfoBar.Severity = severity;
        _settingsInfoBar.Visibility = Visibility.Visible;
        _settingsInfoBar.IsOpen = true;

        await Task.Delay(2500);

        if (currentVersion == _settingsMessageVersion)
        {
            _settingsInfoBar.IsOpen = false;
            _settingsInfoBar.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Stores the session in memory and on disk, hands the token to the API client, and refreshes
    /// the UI.
    /// </summary>
    private void SetSession(UserSession session)
    {
        _currentSession = session;
        _lastLoginEmail = session.Email;
        _apiClient.BearerToken = session.Token;
        _sessionStore.Save(session);
        UpdateAllState();
    }

    /// <summary>
    /// Keeps the email so the next login dialog is prefilled. Clears the token and the stored
    /// session, then refreshes the UI.
    /// </summary>
    private void ClearSession()
    {
        _lastLoginEmail = _currentSession?.Email ?? _lastLoginEmail;
        _currentSession = null;
        _apiClient.BearerToken = null;
        _sessionStore.Clear();
        UpdateAllState();
    }

    /// <summary>
    /// Selects the node if it is in the list, otherwise clears the selection; either way the result
    /// is saved. When the list view exists, setting SelectedItem can also run
    /// NodeListView_SelectionChanged.
    /// </summary>
    private void SelectNodeById(int nodeId)
    {
        if (_nodeListView is not null)
        {
            var selectedItem = _nodeItems.FirstOrDefault(item => item.Id == nodeId);
            _selectedNodeId = selectedItem?.Id;
            _nodeListView.SelectedItem = selectedItem;
            SaveSelectedNodePreference();
            return;
        }

        _selectedNodeId = _nodeItems.Any(item => item.Id == nodeId) ? nodeId : null;
        SaveSelectedNodePreference();
    }

    /// <summary>
    /// Clears both the remembered id and the list selection, and saves the cleared value.
    /// </summary>
    private void ClearSelectedNode()
    {
        _selectedNodeId = null;
        if (_nodeListView is not null)
        {
            _nodeListView.SelectedItem = null;
        }

        SaveSelectedNodePreference();
    }

    /// <summary>
    /// Unless an exit was requested or the tray is unavailable, closing only hides the window to
    /// the tray. On a real close the tray icon is removed, sing-box is stopped synchronously, and
    /// the proxy is restored for the active mode. _isDisconnecting keeps VpnProcess_Exited quiet
    /// during the stop.
    /// </summary>
    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        if (!_isExplicitExitRequested && _trayIconService.IsAvailable)
        {
            args.Handled = true;
            _trayIconService.HideWindowToTray();
            return;
        }

        _trayIconService.Dispose();
        _isDisconnecting = true;
        try
        {
            _singboxProcessService.Stop();
            _systemProxyService.RestoreIfNeeded(IsSystemProxyMode(_activeVpnConnectionMode));
            _activeVpnConnectionMode = string.Empty;
        }
        finally
        {
            _isDisconnecting = false;
        }
    }

    /// <summary>
    /// Ignores exits caused by a deliberate stop. For any other exit, the cleanup is queued on the
    /// window's dispatcher queue so fields and controls are changed there: the proxy is restored,
    /// connection state is reset, and the user is told the VPN dropped.
    /// </summary>
    private void VpnProcess_Exited(object? sender, EventArgs e)
    {
        if (_isDisconnecting)
        {
            return;
        }

        DispatcherQueue.TryEnqueue(() =>
        {
            _systemProxyService.RestoreIfNeeded(IsSystemProxyMode(_activeVpnConnectionMode));
            _connectedNodeName = string.Empty;
            _connectedNodeId = null;
            _isConnected = false;
            _status = VpnStatus.Disconnected;
            _activeVpnConnectionMode = string.Empty;
            ResetRouteMode();
            _vpnMessage = "sing-box 已退出，VPN 已断开。";
            UpdateAllState();
        });
    }

    /// <summary>
    /// Which settings sub-panel NavigateToSettingsRoute shows.
    /// </summary>
    private enum SettingsRoute
    {
        Hub = 0,
        UserCenter = 1,
        RouteRules = 2,
    }

    /// <summary>
    /// Drives the status texts and the switch button label. Failed is set after a failed connect
    /// and after a node switch that failed once the old connection had stopped.
    /// </summary>
    private enum VpnStatus
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Switching = 3,
        Disconnecting = 4,
        Failed = 5,
    }
}
