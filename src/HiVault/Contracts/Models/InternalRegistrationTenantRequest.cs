/*
 * Registers a tenant with a name, an owner email and a plan.
 */
namespace HiVault.Contracts.Models;

public sealed record InternalRegistrationTenantRequest(string Name, string OwnerEmail, TenantPlan Plan);
