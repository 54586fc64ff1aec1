using System;

namespace Peltato.Core;

public static class BackendConfig
{
    public const string CheckoutUrl =
        "https://shop.example/checkout/buy/00000000-0000-0000-0000-000000000000";

    public static string CheckoutUrlForEmail(string email)
    {
        if (string.IsNullOrEmpty(email)) return CheckoutUrl;
        // A bare '+' in the URL is decoded as a literal space by some servers,
        // so force %2B to keep the + intact.
        var raw = Uri.EscapeDataString(email);
        var encoded = raw.Replace("+", "%2B");
        return $"{CheckoutUrl}?checkout%5Bemail%5D={encoded}";
    }

    /// <summary>The dictation worker's base address; the setting <c>PELTATO_API_URL</c> points it elsewhere.</summary>
    private static readonly Uri ApiBase =
        new(Environment.GetEnvironmentVariable("PELTATO_API_URL") ?? "https://api.dictation-service.example");

    public static readonly Uri TranscribeUrl = new(ApiBase, "/v1/transcribe");
    public static readonly Uri AssistUrl     = new(ApiBase, "/v1/assist");
    public static readonly Uri ExportUrl     = new(ApiBase, "/v1/me/export");
    public static readonly Uri EventsUrl     = new(ApiBase, "/v1/events");
}
