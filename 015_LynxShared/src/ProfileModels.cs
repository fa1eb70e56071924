/*
 * Immutable profile, subscription and testing-program records. Stage codes map to display labels,
 * and the program derives its progress and current stage from those stages.
 */
namespace Lynx.Shared;

public sealed record SubscriptionInfo(string PlanCode,string DisplayName,decimal? TradingLimit,bool IsLifetime,DateTimeOffset? ExpiresAt);
public sealed record Profile(string Name,string Email,string AccountType,SubscriptionInfo Subscription,string Coins,string Devices);
public sealed record Stage(string Id,string Name,string Description,string Status,string Notes="")
{
    public bool Complete=>Status is "APPROVED" or "COMPLETED";
    public string StatusLabel=>Status switch{"APPROVED" or "COMPLETED"=>"✓ Выполнено","SUBMITTED"=>"На проверке","IN_PROGRESS"=>"В процессе","PENDING"=>"Ожидает","AVAILABLE"=>"Доступно","LOCKED"=>"Недоступно","REJECTED"=>"Нужна доработка",_=>Status};
}
public sealed record TestingProgram(string Status,string Earned,string Pending,IReadOnlyList<Stage> Stages,IReadOnlyList<string> AllowedActions)
{
    /// <summary>
    /// With 5 stages and 2 complete, this gives round(40.0) = 40. With no stages it gives 0 and
    /// avoids dividing by zero.
    /// </summary>
    public int Progress=>Stages.Count==0?0:(int)Math.Round(100.0*Stages.Count(s=>s.Complete)/Stages.Count);
    /// <summary>
    /// Returns the first incomplete stage, the last stage when all are complete, and null when
    /// there are no stages.
    /// </summary>
    public Stage? Current=>Stages.FirstOrDefault(s=>!s.Complete)??Stages.LastOrDefault();
}
