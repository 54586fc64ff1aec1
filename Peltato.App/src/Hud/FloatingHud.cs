/*
 * The small topmost pill near the bottom of the work area that shows the dictation state. It is
 * built in code, never takes focus or clicks (no activation, no taskbar entry, WS_EX_NOACTIVATE
 * and WS_EX_TRANSPARENT), and shows a few level bars while listening.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Peltato.App.Hud;

public sealed class FloatingHud : Window
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;
    private const double BarMaxHeight = 14;

    private readonly Border _pill;
    private readonly TextBlock _text;
    private readonly StackPanel _bars;

    public FloatingHud()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;

        _bars = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        for (var i = 0; i < 5; i++)
            _bars.Children.Add(new Rectangle { Width = 3, Height = 3, Margin = new Thickness(1, 0, 1, 0), Fill = Brushes.White, RadiusX = 1.5, RadiusY = 1.5 });
        _text = new TextBlock { Foreground = Brushes.White, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_bars);
        row.Children.Add(_text);
        _pill = new Border { CornerRadius = new CornerRadius(18), Padding = new Thickness(16, 8, 16, 8), Child = row };
        Content = _pill;
    }

    /// <summary>Creates the window handle ahead of the first press, so the pill shows at once.</summary>
    public void Prewarm() => new WindowInteropHelper(this).EnsureHandle();

    public void ShowState(HudState state, string? label = null, HudFlavor flavor = HudFlavor.Plain)
    {
        _text.Text = label ?? state switch
        {
            HudState.Listening when flavor == HudFlavor.ToolUse => "Tool use…",
            HudState.Listening => "Listening…",
            HudState.Transcribing => "Transcribing…",
            HudState.SignInRequired => "Sign in to dictate",
            _ => "Something went wrong",
        };
        _pill.Background = new SolidColorBrush(state is HudState.Error or HudState.SignInRequired
            ? Color.FromRgb(0xB0, 0x30, 0x30)
            : flavor switch
            {
                HudFlavor.ToolUse => Color.FromRgb(0x5B, 0x3F, 0xB5),
                HudFlavor.CustomCommand => Color.FromRgb(0x1F, 0x6F, 0xC0),
                _ => Color.FromRgb(0x22, 0x22, 0x22),
            });
        _bars.Visibility = state == HudState.Listening ? Visibility.Visible : Visibility.Collapsed;
        UpdateAudioLevelNow(0);
        if (!IsVisible) Show();
        UpdateLayout();
        var area = SystemParameters.WorkArea;
        Left = area.Left + (area.Width - ActualWidth) / 2;
        Top = area.Bottom - ActualHeight - 40;
    }

    public void HideOverlay() => Hide();

    /// <summary>Mic level 0..1 from any thread; the bars are redrawn on the HUD's dispatcher.</summary>
    public void UpdateAudioLevel(float level) => Dispatcher.BeginInvoke(() => UpdateAudioLevelNow(level));

    private void UpdateAudioLevelNow(float level)
    {
        // The middle bar is tallest, so even a steady level reads as a small wave.
        double[] shape = [0.5, 0.8, 1.0, 0.8, 0.5];
        for (var i = 0; i < _bars.Children.Count; i++)
            ((Rectangle)_bars.Children[i]).Height = 3 + (BarMaxHeight - 3) * Math.Clamp(level * 3, 0, 1) * shape[i];
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        SetWindowLong(hwnd, GwlExStyle, GetWindowLong(hwnd, GwlExStyle) | WsExNoActivate | WsExToolWindow | WsExTransparent);
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}
