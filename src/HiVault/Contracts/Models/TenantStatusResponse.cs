/*
 * A tenant's ID paired with its current status text.
 */
namespace HiVault.Contracts.Models;

public sealed record TenantStatusResponse(Guid TenantId, string Status);
