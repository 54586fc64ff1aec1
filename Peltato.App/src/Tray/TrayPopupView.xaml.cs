/*
 * Each button's click handler re-raises a parameterless event that the tray host subscribes to.
 * The constructor fills the version label from the entry assembly.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Peltato.App.Tray;

/// <summary>
/// XAML code-behind for the tray popup. Exposes events the host wires to window launches
/// and quit; all dynamic state flows through the bound <see cref="TrayViewModel"/>.
/// </summary>
public partial class TrayPopupView : UserControl
{
    public event Action? OnSettings;
    public event Action? OnWelcome;
    public event Action? OnSignOut;
    public event Action? OnQuit;
    public event Action? OnUpdateRestart;

    public TrayPopupView()
    {
        InitializeComponent();
        // GetEntryAssembly can return null, for example when unmanaged code hosts the runtime,
        // hence the plain fallback label.
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        VersionText.Text = version is not null ? $"Peltato {version.Major}.{version.Minor}.{version.Build}" : "Peltato";
    }

    private void PeltatoAppLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute is needed on .NET Core so the URL opens in its registered handler
        // instead of being run as a program.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { /* shell refused (no default browser) */ }
        e.Handled = true;
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => OnSettings?.Invoke();
    private void Welcome_Click(object sender, RoutedEventArgs e) => OnWelcome?.Invoke();
    private void SignOut_Click(object sender, RoutedEventArgs e) => OnSignOut?.Invoke();
    private void Quit_Click(object sender, RoutedEventArgs e) => OnQuit?.Invoke();
    private void UpdateRestart_Click(object sender, RoutedEventArgs e) => OnUpdateRestart?.Invoke();
}
