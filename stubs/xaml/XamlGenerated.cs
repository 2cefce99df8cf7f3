// Stand-in for what the WinUI XAML compiler generates from src/MainWindow.xaml and src/App.xaml:
// the x:Name fields and InitializeComponent (the app has its own Main, src/Program.cs). That
// compiler only runs on Windows, so src/selrodor.csproj compiles this file instead on other
// systems; it builds the same tree as the markup in code.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace selrodor;

public sealed partial class MainWindow : Window
{
    private NavigationView RootNavigationView = null!;
    private NavigationViewItem HomeNavigationItem = null!;
    private ContentControl ContentHost = null!;

    private void InitializeComponent()
    {
        HomeNavigationItem = new NavigationViewItem { Content = "首页", Tag = "Home" };
        ContentHost = new ContentControl();
        RootNavigationView = new NavigationView { IsSettingsVisible = false, Content = ContentHost };
        Canvas.SetZIndex(RootNavigationView, 2);
        RootNavigationView.MenuItems.Add(HomeNavigationItem);
        RootNavigationView.FooterMenuItems.Add(new NavigationViewItem { Content = "设置", Tag = "Settings" });
        RootNavigationView.SelectionChanged += RootNavigationView_SelectionChanged;
        Content = RootNavigationView;
    }
}

public partial class App
{
    private void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
    }
}
