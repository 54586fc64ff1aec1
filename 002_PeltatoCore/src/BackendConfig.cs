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

    public static readonly Uri TranscribeUrl = new("https://api.dictation-service.example/v1/transcribe");
    public static readonly Uri AssistUrl     = new("https://api.dictation-service.example/v1/assist");
    public static readonly Uri ExportUrl     = new("https://api.dictation-service.example/v1/me/export");
    public static readonly Uri EventsUrl     = new("https://api.dictation-service.example/v1/events");
}
