/*
 * Contract for resolving an API key string to the identity it belongs to.
 */
using HiVault.Contracts.Models;

namespace HiVault.Api.Client.Clients;

public interface IHiVaultApiKeyIdentityClient
{
    Task<ApiKeyIdentityResponse> AuthenticateAsync(string apiKey, CancellationToken cancellationToken = default);
}
