/*
 * A short use of Peltato.Core, run against the stand-in server (see README): sign in (or create
 * the account and say that its confirmation is pending), list the commands, transcribe a WAV file
 * and print the transcript and the subscription state.
 * Usage: dotnet run --project example -- EMAIL PASSWORD FILE.wav
 */
using Peltato.Core;
using Peltato.Core.Auth;
using Peltato.Core.Commands;
using Peltato.Core.Subscription;
using Peltato.Core.Transcribe;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- EMAIL PASSWORD FILE.wav");
    return 2;
}
var (email, password, wavPath) = (args[0], args[1], args[2]);

using var auth = new AuthService(new MemoryTokenStorage());
try
{
    await auth.SignInAsync(email, password);
}
catch (AuthException signInError)
{
    // No such account yet: create it. Any other refusal (a wrong password, an unconfirmed email)
    // makes the sign-up fail too, and the sign-in's reason is the one worth showing.
    try
    {
        if (!await auth.SignUpAsync(email, password))
        {
            Console.WriteLine($"Account created. Confirmation pending for {auth.PendingConfirmationEmail}: " +
                              "open the link the stand-in printed, then run this again.");
            return 0;
        }
    }
    catch (AuthException)
    {
        Console.Error.WriteLine(signInError.Message);
        return 1;
    }
}
Console.WriteLine($"Signed in as {auth.UserEmail} ({auth.UserId})");

var jwt = await auth.GetAccessTokenAsync();
using var commands = new CommandStore();
await commands.RefreshAsync(jwt);
Console.WriteLine($"{commands.All.Count} command(s)");
foreach (var command in commands.All)
    Console.WriteLine($"  {command.Letter}  {command.Name}: {command.Prompt}");

using var transcribe = new TranscribeClient(BackendConfig.TranscribeUrl);
try
{
    Console.WriteLine($"Transcript: {await transcribe.TranscribeAsync(await File.ReadAllBytesAsync(wavPath), jwt)}");
}
catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
{
    Console.WriteLine("The free trial is used up (HTTP 402).");
}

using var subscriptions = new SubscriptionService();
Console.WriteLine($"Subscription: {await subscriptions.FetchAsync(jwt)}");
return 0;

/// <summary>Keeps the refresh token for this run only.</summary>
sealed class MemoryTokenStorage : IRefreshTokenStorage
{
    private string? _token;
    public string? Read() => _token;
    public void Write(string refreshToken) => _token = refreshToken;
    public void Delete() => _token = null;
}
