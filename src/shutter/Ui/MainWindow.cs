using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Shutter.Ui;

/// <summary>The pages, listed by their titles on the left, one shown at a time. Closing the window leaves Shutter in
/// the notification area.</summary>
public sealed class MainWindow : Window
{
    readonly PageBase[] _pages = [new CapturePage(), new LibraryPage(), new SettingsPage()];
    readonly Dictionary<PageBase, Button> _tabs = new();
    readonly Dictionary<PageBase, FrameworkElement> _hosts = new();
    readonly ContentControl _host = new() { Margin = new Thickness(24, 20, 12, 12) };
    PageBase _current;

    public MainWindow()
    {
        Title = "Shutter";
        Width = 1040; Height = 740; MinWidth = 640; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Kit.Dress(this);
        Icon = BitmapFrame.Create(new Uri(App.IconUri));

        var nav = new StackPanel { Width = 180, Margin = new Thickness(12, 20, 0, 12) };
        foreach (var page in _pages)
        {
            var tab = Kit.Ghost(page.Title, () => Open(page));
            tab.HorizontalContentAlignment = HorizontalAlignment.Left;
            tab.Margin = new Thickness(0, 0, 0, 6);
            _tabs[page] = tab;
            // A page that does not scroll by itself is wrapped in a ScrollViewer.
            _hosts[page] = page.Fills ? page : new ScrollViewer
            {
                Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 12, 0),
            };
            nav.Children.Add(tab);
        }
        var root = new DockPanel();
        DockPanel.SetDock(nav, Dock.Left);
        root.Children.Add(nav);
        root.Children.Add(_host);
        Content = root;

        _current = _pages[0];
        Open(_current);
        // Coming back from the notification area brings the page shown into view again.
        IsVisibleChanged += (_, _) => { if (IsVisible) _current.Shown(); };
        Closing += (_, e) =>
        {
            if (App.Quitting) return;
            e.Cancel = true;
            Hide();
        };
    }

    /// <summary>Shows the page in place of the one before.</summary>
    public void Open(PageBase page)
    {
        _current = page;
        _host.Content = _hosts[page];
        foreach (var (p, tab) in _tabs) tab.Background = p == page ? Kit.Selected : Kit.Panel2;
        if (IsVisible) page.Shown();
    }
}
