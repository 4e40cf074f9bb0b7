/*
 * Asks for a new tenant with a name and a plan.
 */
namespace HiVault.Contracts.Models;

public sealed record CreateTenantRequest(string Name, TenantPlan Plan);
