using System.ComponentModel;
using System.Windows;
using TalroVia.Onboard.App.ViewModels;

namespace TalroVia.Onboard.App;

/// <summary>
/// Hosts the wizard. Closing the window, or the wizard finishing, hides it to the tray; the tray
/// icon offers Open, Check for updates and Quit.
/// </summary>
public partial class MainWindow : Window
{
    private System.Windows.Forms.NotifyIcon? _tray;
    private WizardViewModel? _wizard;
    private bool _allowClose;

    /// <summary>Set by the App; the tray's "Check for updates" runs it.</summary>
    public Action? UpdateCheckRequested { get; set; }

    public MainWindow()
    {
        InitializeComponent();
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowFromTray());
        menu.Items.Add("Check for updates", null, (_, _) => UpdateCheckRequested?.Invoke());
        menu.Items.Add("Quit", null, (_, _) => ForceQuit());
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "TalroVia Sync",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => ShowFromTray();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>Ends the app for real: the window may close and the tray icon goes away.</summary>
    public void ForceQuit()
    {
        _allowClose = true;
        DisposeTray();
        Application.Current.Shutdown();
    }

    /// <summary>Lets the window close during an update relaunch instead of hiding it.</summary>
    public void AllowCloseForUpdate() => _allowClose = true;

    public void BringToForeground()
    {
        ShowFromTray();
        // A brief Topmost flip lifts the window above others without keeping it pinned there.
        Topmost = true;
        Topmost = false;
    }

    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose)
        {
            // Closing returns to the tray; the app keeps syncing.
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        DisposeTray();
        base.OnClosed(e);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_wizard != null) _wizard.CloseRequested -= Hide;
        _wizard = DataContext as WizardViewModel;
        if (_wizard != null) _wizard.CloseRequested += Hide;
    }

    private void LoginLink_Click(object sender, RoutedEventArgs e)
        => (DataContext as WizardViewModel)?.GoToKey("login");

    private void DisposeTray()
    {
        // Disposed once only: the icon cannot be touched after its Dispose.
        if (_tray == null) return;
        _tray.Visible = false;
        _tray.Dispose();
        _tray = null;
    }
}
