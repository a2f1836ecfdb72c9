using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Handoff.Core;

namespace Handoff.Ui;

/// <summary>The one window: the four pages by title, the shown one ticked twice a second.</summary>
public sealed class MainWindow : Window
{
    /// <summary>For store screenshots: no addresses are shown.</summary>
    public static bool StoreShots;

    private readonly List<PageBase> _pages = [new DevicesPage(), new PhonePage(), new HistoryPage(), new SettingsPage()];
    private readonly ScrollViewer _view = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(24, 18, 24, 24) };
    private readonly StackPanel _tabs;
    private PageBase? _page;
    /// <summary>Set by Exit in the tray menu; until then closing only hides the window.</summary>
    public bool Exiting;

    public MainWindow()
    {
        Title = "Handoff";
        (Width, Height, MinWidth, MinHeight) = (1020, 760, 720, 480);
        Background = UiKit.Back;
        Foreground = UiKit.Fg;
        // Pill i stands for _pages[i], and Open looks pages up by title, so titles must be
        // distinct.
        _tabs = UiKit.Pills(_pages.Select((p, i) => (p.Title, i)).ToArray(), 0, i => Open(_pages[i].Title));
        var top = new Border { Child = _tabs, Padding = new Thickness(24, 14, 24, 12), BorderBrush = UiKit.Line, BorderThickness = new Thickness(0, 0, 0, 1), Background = UiKit.Panel };
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(_view);
        Content = root;

        // Lets code outside the window, such as App.OfferSend, switch pages.
        UiKit.Navigate = Open;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) => TickNow();
        timer.Start();
        Closing += (_, e) =>
        {
            // Without Exiting, closing is cancelled and the window hidden, so the program goes on
            // in the tray.
            if (Exiting) return;
            e.Cancel = true;
            Hide();
        };
        // _page is still null here, so this first Open always goes through.
        Open(_pages[0].Title);
    }

    /// <summary>Shows the page of that title.</summary>
    public void Open(string title)
    {
        var i = _pages.FindIndex(p => p.Title == title);
        // Opening the shown page again does nothing, so it keeps its scroll and Shown isn't called
        // twice.
        if (i < 0 || _pages[i] == _page) return;
        _page = _pages[i];
        ((RadioButton)_tabs.Children[i]).IsChecked = true;
        _view.Content = _page;
        _view.ScrollToTop();
        _page.Shown();
        TickNow();
    }

    public void TickNow()
    {
        // The timer runs on while the window is hidden, but hidden pages do no work.
        if (!IsVisible || _page == null) return;
        // A failing tick is logged rather than thrown, and the next tick tries again.
        try { _page.Tick(); }
        catch (Exception ex) { Log.Write($"{_page.Title} page: {ex}"); }
    }
}
