/*
 * Shows a window whose single button's Click handler simply closes it.
 */
using System.Windows;

namespace Peltato.App;

public partial class WelcomeWindow : Window
{
    public WelcomeWindow()
    {
        InitializeComponent();
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
