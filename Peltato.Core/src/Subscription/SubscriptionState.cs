namespace Peltato.Core.Subscription;

/// <summary>
/// What <see cref="SubscriptionService.FetchAsync"/> learned about the signed-in user's plan:
/// one of four cases, matched by type.
/// </summary>
public abstract record SubscriptionState
{
    private SubscriptionState() { }

    /// <summary>An active <c>internal</c> subscription: an early user kept on for free.</summary>
    public sealed record Grandfathered : SubscriptionState;

    /// <summary>An active or trialing paid subscription.</summary>
    public sealed record Subscribed(string? ExpiryLabel, bool CancelAtPeriodEnd, DateTimeOffset? PeriodEnd)
        : SubscriptionState;

    /// <summary>No active subscription: the free trial, with the seconds used of its limit.</summary>
    public sealed record NotSubscribed(int TrialSecondsUsed, int TrialLimitSeconds) : SubscriptionState;

    /// <summary>The state could not be fetched.</summary>
    public sealed record Unknown : SubscriptionState;
}
