/*
 * The settings window: sign in, create an account (and resend its confirmation mail) while signed
 * out; list, add, edit and delete the user's commands and export the user's data while signed in.
 * The command list follows the store's CommandsChanged. Every failure shows in the status line.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Peltato.App.Dictation;
using Peltato.Core.Auth;
using Peltato.Core.Commands;
using Peltato.Core.Gdpr;

namespace Peltato.App;

public partial class SettingsWindow : Window
{
    private readonly AuthService _auth;
    /// <summary>
    /// The store is taken from the pipeline's Commands, so commands saved or deleted here go
    /// through the same store that the pipeline refreshes.
    /// </summary>
    private readonly CommandStore _commands;
    private readonly Func<Task> _onSignedIn;
    /// <summary>The command being edited; null while a new one is written.</summary>
    private Guid? _selectedId;

    /// <param name="onSignedIn">Run after a sign-in here, so the rest of the app catches up.</param>
    public SettingsWindow(AuthService auth, DictationPipeline pipeline, Func<Task> onSignedIn)
    {
        InitializeComponent();
        _auth = auth;
        _commands = pipeline.Commands;
        _onSignedIn = onSignedIn;
        _commands.CommandsChanged += OnCommandsChanged;
        // The handler is removed on Closed because the store's event would otherwise keep a
        // reference to this window after it closes.
        Closed += (_, _) => _commands.CommandsChanged -= OnCommandsChanged;
        ShowAccount();
        ShowCommands();
    }

    /// <summary>
    /// BeginInvoke queues the redraw on this window's dispatcher, so ShowCommands touches the list
    /// on the UI thread whichever thread raises the event.
    /// </summary>
    private void OnCommandsChanged() => Dispatcher.BeginInvoke(ShowCommands);

    /// <summary>
    /// App calls this after sign-out as well. The resend button follows only
    /// PendingConfirmationEmail, so it can show while signed out.
    /// </summary>
    internal void ShowAccount()
    {
        var signedIn = _auth.HasSession;
        SignedOutPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInText.Text = signedIn ? $"Signed in as {_auth.UserEmail}" : "";
        ResendButton.Visibility = _auth.PendingConfirmationEmail is null ? Visibility.Collapsed : Visibility.Visible;
        AccountPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowCommands()
    {
        var all = _commands.All;
        CommandList.ItemsSource = all;
        // Reselects by Id in the new list. When _selectedId is null or no longer in the list,
        // FirstOrDefault gives null and nothing is selected.
        CommandList.SelectedItem = all.FirstOrDefault(c => c.Id == _selectedId);
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // Empty fields stop here with a status message, before any network call or busy state.
        if (!HasCredentials()) return;
        await Run("Signing in…", async () =>
        {
            await _auth.SignInAsync(EmailBox.Text.Trim(), PasswordBox.Password);
            await SignedIn();
        });
    }

    private async void CreateAccount_Click(object sender, RoutedEventArgs e)
    {
        if (!HasCredentials()) return;
        await Run("Creating your account…", async () =>
        {
            // A true result means the account is signed in at once. Otherwise ShowAccount brings
            // up the resend button for the pending address.
            if (await _auth.SignUpAsync(EmailBox.Text.Trim(), PasswordBox.Password))
            {
                await SignedIn();
                return;
            }
            ShowAccount();
            StatusText.Text = $"We sent a confirmation mail to {_auth.PendingConfirmationEmail}. Confirm it, then sign in.";
        });
    }

    private async void Resend_Click(object sender, RoutedEventArgs e)
    {
        // The address is captured at click time, so the lambda and both messages use the same
        // value.
        if (_auth.PendingConfirmationEmail is not { } email) return;
        await Run("Sending…", async () =>
        {
            StatusText.Text = await _auth.ResendConfirmationAsync(email)
                ? $"Sent the confirmation mail to {email} again."
                : "Could not resend the confirmation mail. Try again later.";
        });
    }

    private bool HasCredentials()
    {
        if (EmailBox.Text.Trim().Length > 0 && PasswordBox.Password.Length > 0) return true;
        StatusText.Text = "Enter your email and password.";
        return false;
    }

    /// <summary>
    /// Runs inside Run, so a failure in _onSignedIn (the app's account refresh) also lands in the
    /// status line.
    /// </summary>
    private async Task SignedIn()
    {
        PasswordBox.Clear();
        ShowAccount();
        StatusText.Text = "";
        await _onSignedIn();
    }

    private void CommandList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection (New, Delete, or a reload with no match) raises this with null;
        // the early return leaves the boxes as they are.
        if (CommandList.SelectedItem is not DictationCommand command) return;
        _selectedId = command.Id;
        NameBox.Text = command.Name;
        LetterBox.Text = command.Letter;
        PromptBox.Text = command.Prompt;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        _selectedId = null;
        CommandList.SelectedItem = null;
        NameBox.Text = LetterBox.Text = PromptBox.Text = "";
        NameBox.Focus();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (NameBox.Text.Trim().Length == 0)
        {
            StatusText.Text = "Give the command a name.";
            return;
        }
        // isNew is read before Run, because the add branch sets _selectedId to the new Id. A
        // second Save of the same form then updates instead of adding a duplicate.
        var isNew = _selectedId is null;
        var command = new DictationCommand
        {
            Id = _selectedId ?? Guid.NewGuid(),
            Name = NameBox.Text.Trim(),
            Letter = LetterBox.Text.Trim(),
            Prompt = PromptBox.Text.Trim(),
        };
        await Run("Saving…", async () =>
        {
            var jwt = await _auth.GetAccessTokenAsync();
            if (!isNew) await _commands.UpdateAsync(command, jwt);
            else
            {
                // A missing UserId becomes an AuthException, whose message Run shows.
                var userId = _auth.UserId ?? throw new AuthException("Not signed in.");
                // Set before AddAsync, so that when the list reloads, ShowCommands selects the new
                // command.
                _selectedId = command.Id;
                await _commands.AddAsync(command, userId, jwt);
            }
            StatusText.Text = "Saved.";
        });
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (CommandList.SelectedItem is not DictationCommand command) return;
        // _selectedId is cleared first, so the reload after the delete selects nothing.
        _selectedId = null;
        NameBox.Text = LetterBox.Text = PromptBox.Text = "";
        await Run("Deleting…", async () =>
        {
            await _commands.DeleteAsync(command.Id, await _auth.GetAccessTokenAsync());
            StatusText.Text = $"Deleted {command.Name}.";
        });
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { FileName = "peltato-export.zip", Filter = "Zip archive (*.zip)|*.zip" };
        // ShowDialog gives true only on OK; cancel or close leaves the method before any export
        // request.
        if (dialog.ShowDialog(this) != true) return;
        await Run("Exporting…", async () =>
        {
            // The export service is disposed when the lambda ends, after the file is written.
            using var export = new GdprExportService();
            var bytes = await export.FetchAsync(await _auth.GetAccessTokenAsync());
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            StatusText.Text = $"Saved your data to {dialog.FileName}.";
        });
    }

    /// <summary>Shows <paramref name="busy"/> while the work runs and any failure's message after.</summary>
    private async Task Run(string busy, Func<Task> work)
    {
        StatusText.Text = busy;
        // Disabling the whole window blocks every button while one operation runs, so no second
        // click can start overlapping work. finally turns it back on even when the work throws.
        IsEnabled = false;
        try { await work(); }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { IsEnabled = true; }
    }
}
