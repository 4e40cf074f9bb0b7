namespace HiVault.Contracts.Models;

/// <summary>
/// Status is "active", or "pending" for a registration not yet activated.
/// </summary>
public sealed record TenantResponse(Guid Id, string Name, TenantPlan Plan, string Status, DateTimeOffset CreatedAt);
