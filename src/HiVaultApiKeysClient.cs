/*
 * Manages API keys over the shared HiVault HttpClient: create, list, revoke, list grantable scopes
 * and rotate. Each method builds its route from HiVaultRouteBuilder and sends it through the base
 * class helpers. It then either reads a required JSON body or only checks for success, and
 * disposes the response once done. Create and rotate both return ApiKeyCreatedResponse, the only
 * answer that carries the key secret.
 */
using HiVault.Contracts;
using HiVault.Contracts.Models;
using Microsoft.Extensions.Options;

namespace HiVault.Api.Client.Clients;

internal sealed class HiVaultApiKeysClient(HttpClient http, IOptions<HiVaultClientOptions>? options = null)
    : HiVaultHttpClientBase(http, options), IHiVaultApiKeysClient
{
    public async Task<ApiKeyCreatedResponse> CreateAsync(
        CreateApiKeyRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await PostJsonAsync(HiVaultRouteBuilder.Absolute("v1/api-keys"), request, cancellationToken);
        return await ReadRequiredAsync<ApiKeyCreatedResponse>(response, cancellationToken);
    }

    /// <summary>
    /// Listing hands paging to ReadAllPagesAsync; the scope list below is read in a single request
    /// instead.
    /// </summary>
    public Task<IReadOnlyList<ApiKeyResponse>> ListAsync(CancellationToken cancellationToken = default)
        => ReadAllPagesAsync<ApiKeyResponse>(HiVaultRouteBuilder.Absolute("v1/api-keys"), cancellationToken);

    public async Task RevokeAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var response = await SendDeleteAsync(HiVaultRouteBuilder.ApiKey(id), cancellationToken);
        // Revoke gives back no body, so the response is only checked for success, not read.
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<ApiScopeResponse>> GetGrantableScopesAsync(CancellationToken cancellationToken = default)
    {
        // The scope list is short and comes in one read, not paged.
        using var response = await SendGetAsync(HiVaultRouteBuilder.Absolute("v1/api-keys/scopes"), cancellationToken);
        return await ReadRequiredAsync<IReadOnlyList<ApiScopeResponse>>(response, cancellationToken);
    }

    /// <summary>
    /// The key keeps its ID; the new secret is returned only here, because listed keys never carry
    /// it, so the caller must keep it.
    /// </summary>
    public async Task<ApiKeyCreatedResponse> RotateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // POST with no body; the answer carries the new secret.
        using var message = new HttpRequestMessage(HttpMethod.Post, HiVaultRouteBuilder.RotateApiKey(id));
        using var response = await SendRequestAsync(message, cancellationToken);
        return await ReadRequiredAsync<ApiKeyCreatedResponse>(response, cancellationToken);
    }
}
