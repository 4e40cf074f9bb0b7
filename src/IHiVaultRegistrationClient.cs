/*
 * Contract for token-keyed registration: create a pending tenant, then activate it by id, which
 * returns a bool, or delete it.
 */
using HiVault.Contracts.Models;

namespace HiVault.Api.Client.Clients;

public interface IHiVaultRegistrationClient
{
    Task<TenantResponse> CreatePendingAsync(string token, InternalRegistrationTenantRequest request, CancellationToken cancellationToken);

    Task<bool> ActivateAsync(string token, Guid tenantId, CancellationToken cancellationToken);

    Task DeletePendingAsync(string token, Guid tenantId, CancellationToken cancellationToken);
}
