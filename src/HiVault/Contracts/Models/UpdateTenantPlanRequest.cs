/*
 * Asks to move a tenant to another plan.
 */
namespace HiVault.Contracts.Models;

public sealed record UpdateTenantPlanRequest(TenantPlan Plan);
