/*
 * Creates the process's tray icon and attaches a WPF popup control as its menu, routing each popup
 * button event to a callback the caller supplies. Everything is wired in the constructor: popup
 * events go to the action delegates, and the icon image is rendered once as a circular bitmap. Both
 * mouse paths open the popup through ShowTrayPopup, whose TrayPopupOpen event calls onPopupOpening
 * once. ShowBalloon and Dispose act on that same icon instance.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace Peltato.App.Tray;

/// <summary>
/// Owns the one-and-only tray icon for Peltato.App for the lifetime of the process. Hosts the
/// compact tray popup (bound to <see cref="TrayViewModel"/>) instead of a native context menu,
/// so Welcome/Settings/Sign out/Update/Quit live in one place.
/// </summary>
public sealed class TrayIconHost : IDisposable
{
    private readonly TaskbarIcon _icon;
    private readonly TrayPopupView _popup;
    private readonly Action _onPopupOpening;

    public TrayViewModel ViewModel { get; }

    public TrayIconHost(TrayViewModel viewModel,
                        Action openSettings,
                        Action openWelcome,
                        Action signOut,
                        Action quit,
                        Action onPopupOpening,
                        Action applyUpdate)
    {
        ViewModel = viewModel;
        // The view model becomes the popup's DataContext, so the popup's bindings resolve against
        // the same instance exposed as ViewModel.
        _popup = new TrayPopupView { DataContext = viewModel };
        _popup.OnSettings += openSettings;
        _popup.OnWelcome += openWelcome;
        _popup.OnSignOut += signOut;
        _popup.OnQuit += quit;
        _popup.OnUpdateRestart += applyUpdate;
        _onPopupOpening = onPopupOpening;

        // The icon image is rendered once here at 32 by 32 pixels and reused for the life of the
        // icon.
        _icon = new TaskbarIcon
        {
            // H.NotifyIcon turns an IconSource into an icon only from a URI, so the rendered circle is
            // handed over as a ready Icon instead.
            Icon = ToIcon(MakeCircularIcon("pack://application:,,,/Resources/peltato.png", 32)),
            ToolTipText = "Peltato",
            TrayPopup = _popup,
            // The icon's own activation opens the popup on double-click; a single left-click
            // is handled explicitly below.
            PopupActivation = PopupActivationMode.DoubleClick,
        };
        // A TaskbarIcon made in code (not placed in XAML) only appears once forced; false keeps the
        // process out of Efficiency Mode, which would slow the hotkey and the HUD.
        _icon.ForceCreate(enablesEfficiencyMode: false);

        // ShowTrayPopup raises TrayPopupOpen below, which runs onPopupOpening for this click.
        _icon.TrayLeftMouseDown += (_, _) =>
        {
            _icon.ShowTrayPopup(CursorPosition());
        };
        // Some clicks surface the popup through the icon's own PopupActivation rather than our
        // explicit ShowTrayPopup call; both raise TrayPopupOpen, so the opening callback fires
        // once whichever path opened the menu.
        _icon.TrayPopupOpen += (_, _) => onPopupOpening();
    }

    public void ShowBalloon(string title, string message)
    {
        // Every balloon uses the Info icon, whatever the message.
        _icon.ShowNotification(title, message, NotificationIcon.Info);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetCursorPos(out System.Drawing.Point point);

    private static System.Drawing.Point CursorPosition() => GetCursorPos(out var point) ? point : default;

    /// <summary>
    /// Disposing the TaskbarIcon removes it from the notification area.
    /// </summary>
    public void Dispose() => _icon.Dispose();

    // PNG-encodes the rendered bitmap and loads it back as a System.Drawing icon.
    private static System.Drawing.Icon ToIcon(ImageSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create((BitmapSource)image));
        using var stream = new System.IO.MemoryStream();
        encoder.Save(stream);
        using var bitmap = new System.Drawing.Bitmap(stream);
        return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
    }

    // Renders the source PNG into a square bitmap of the given size, clipped to a circle.
    private static ImageSource MakeCircularIcon(string sourceUri, int size)
    {
        // Must go through WPF's reserved `pack://application:,,,/` scheme so the embedded
        // resource resolves.
        var source = new BitmapImage(new Uri(sourceUri));
        // Drawing into a DrawingVisual and rendering that to a bitmap bakes the circular clip into
        // the pixels, giving an ordinary image.
        var visual = new System.Windows.Media.DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            // The centre and both radii are size / 2, so for size 32 the circle is centred at (16,
            // 16) with radius 16 and touches all four edges.
            var clip = new System.Windows.Media.EllipseGeometry(new Point(size / 2.0, size / 2.0), size / 2.0, size / 2.0);
            // The clip applies only until the matching Pop, so it covers just the DrawImage call.
            ctx.PushClip(clip);
            // The source is stretched to fill the whole size-by-size square, whatever its own
            // dimensions.
            ctx.DrawImage(source, new Rect(0, 0, size, size));
            ctx.Pop();
        }
        // At 96 DPI one device-independent unit is one pixel, so the 32-unit drawing fills exactly
        // 32 by 32 pixels, and the alpha channel keeps the corners outside the circle transparent.
        var target = new RenderTargetBitmap(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        target.Render(visual);
        // Freezing makes the bitmap immutable so it can be used from threads other than the one
        // that created it.
        target.Freeze();
        return target;
    }
}
