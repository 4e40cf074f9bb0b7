using HiVault.Contracts;
using HiVault.Contracts.Models;
using Microsoft.Extensions.Options;

namespace HiVault.Api.Client.Clients;

internal sealed class HiVaultApiKeyIdentityClient(HttpClient http, IOptions<HiVaultClientOptions>? options = null)
    : HiVaultHttpClientBase(http, options), IHiVaultApiKeyIdentityClient
{
    public async Task<ApiKeyIdentityResponse> AuthenticateAsync(string apiKey, CancellationToken cancellationToken = default)
    {
        // The key is set on this message only, so it stands in place of the HttpClient's default key.
        using var message = new HttpRequestMessage(HttpMethod.Get, HiVaultRouteBuilder.Absolute("v1/api-keys/identity"))
        {
            Headers = { { HiVaultClientConstants.API_KEY_HEADER_NAME, apiKey } }
        };
        using var response = await SendRequestAsync(message, cancellationToken);
        return await ReadRequiredAsync<ApiKeyIdentityResponse>(response, cancellationToken);
    }
}
