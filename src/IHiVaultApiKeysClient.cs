/*
 * Contract for managing API keys: create, list, revoke and rotate them, and list the scopes that
 * can be granted. Create and rotate both return ApiKeyCreatedResponse.
 */
using HiVault.Contracts.Models;

namespace HiVault.Api.Client.Clients;

internal interface IHiVaultApiKeysClient
{
    Task<ApiKeyCreatedResponse> CreateAsync(CreateApiKeyRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ApiKeyResponse>> ListAsync(CancellationToken cancellationToken = default);
    Task RevokeAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ApiScopeResponse>> GetGrantableScopesAsync(CancellationToken cancellationToken = default);
    Task<ApiKeyCreatedResponse> RotateAsync(Guid id, CancellationToken cancellationToken = default);
}
