/*
 * Holds the tray menu's display state as six bindable properties, each starting with a
 * placeholder: a generic sign-in line, a checking subscription line, an empty glyph with a grey
 * brush, a dictation hint and a collapsed update notice. Every setter routes through Set, which
 * stores the new value and raises PropertyChanged with that setter's own name only when the value
 * differs, so listeners see no repeated notifications.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Peltato.App.Tray;

/// <summary>INotifyPropertyChanged backing for the tray flyout's account strip
/// and dictation-state line.</summary>
public sealed class TrayViewModel : System.ComponentModel.INotifyPropertyChanged
{
    // --- backing fields -------------------------------------------------

    private string _email = "Signed in";
    private string _subscriptionLine = "Checking…";
    private string _subscriptionGlyph = "";
    private Brush _subscriptionGlyphBrush = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
    private string _dictationState = "Hold Ctrl + Win to dictate";
    private Visibility _updateAvailableVisibility = Visibility.Collapsed;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string Email
    {
        get => _email;
        set => Set(ref _email, value);
    }

    public string SubscriptionLine
    {
        get => _subscriptionLine;
        set => Set(ref _subscriptionLine, value);
    }

    public string SubscriptionGlyph
    {
        get => _subscriptionGlyph;
        set => Set(ref _subscriptionGlyph, value);
    }

    public Brush SubscriptionGlyphBrush
    {
        get => _subscriptionGlyphBrush;
        set => Set(ref _subscriptionGlyphBrush, value);
    }

    public string DictationState
    {
        get => _dictationState;
        set => Set(ref _dictationState, value);
    }

    public Visibility UpdateAvailableVisibility
    {
        get => _updateAvailableVisibility;
        set => Set(ref _updateAvailableVisibility, value);
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // This is the static object.Equals, so a null field or value compares without throwing,
        // and enum values such as Visibility compare by value.
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
