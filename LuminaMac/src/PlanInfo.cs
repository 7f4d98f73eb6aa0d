namespace Lumina.Mac;

/// <summary>
/// What the Settings → Subscription page needs to know about the account.
/// </summary>
public sealed record PlanInfo(string? Plan, bool Pro, DateTime? TrialEnds, int AiLeftToday, int AiDailyLimit);
