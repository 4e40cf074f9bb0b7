namespace HiVault.Contracts;

/// <summary>
/// An error body. Resource, Limit, Current and Plan come only with code "plan_limit_exceeded".
/// </summary>
public sealed record HiVaultErrorResponse(string? Code, string? CorrelationId, string? Resource, int? Limit, int? Current, string? Plan);
