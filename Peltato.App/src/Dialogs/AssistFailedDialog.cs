/*
 * Tells the user that the assist step failed after a successful transcription, so nothing was
 * pasted; OK closes the modal window.
 */
namespace Peltato.App.Dialogs;

public partial class AssistFailedDialog : System.Windows.Window
{
    public AssistFailedDialog()
    {
        InitializeComponent();
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
