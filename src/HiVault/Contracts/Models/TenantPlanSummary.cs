/*
 * A tenant's plan, with its secret and API key maximums and counts.
 */
namespace HiVault.Contracts.Models;

public sealed record TenantPlanSummary(Guid TenantId, TenantPlan Plan, int MaxSecrets, int SecretCount, int MaxApiKeys, int ApiKeyCount);
