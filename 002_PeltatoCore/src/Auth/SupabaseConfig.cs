namespace Peltato.Core.Auth;

public static class SupabaseConfig
{
    public const string PublishableKey =
        "YOUR_SUPABASE_PUBLISHABLE_KEY";

    public static readonly Uri ProjectUrl =
        new("https://your-project.example");
}
