/*
 * Records which button was clicked and closes the modal window, so ShowDialog returns true after
 * Subscribe and false otherwise.
 */
namespace Peltato.App.Dialogs;

public partial class TrialExhaustedDialog : System.Windows.Window
{
    /// <summary>
    /// Starts false, so closing the window without clicking a button also reads as not subscribing.
    /// </summary>
    public bool UserChoseSubscribe
    {
        get; private set;
    }

    public TrialExhaustedDialog()
    {
        InitializeComponent();
    }

    private void Subscribe_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        UserChoseSubscribe = true;
        DialogResult = true;
    }

    private void NotNow_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        UserChoseSubscribe = false;
        DialogResult = false;
    }
}
