namespace HiVault.Api.Client.Exceptions;

/// <summary>
/// A 403 whose body names the plan limit that was reached.
/// </summary>
public sealed class HiVaultPlanLimitExceededException(string? correlationId, string? resource, int? limit, int? current, string? plan)
    : HiVaultForbiddenException(correlationId, "plan_limit_exceeded")
{
    public string? Resource { get; } = resource;
    public int? Limit { get; } = limit;
    public int? Current { get; } = current;
    public string? Plan { get; } = plan;
}
