namespace Peltato.Core.Auth;

public static class SupabaseConfig
{
    public const string PublishableKey =
        "YOUR_SUPABASE_PUBLISHABLE_KEY";

    /// <summary>The project's address; the setting <c>PELTATO_SUPABASE_URL</c> points it elsewhere.</summary>
    public static readonly Uri ProjectUrl =
        new(Environment.GetEnvironmentVariable("PELTATO_SUPABASE_URL") ?? "https://your-project.example");
}
