/*
 * Calls internal tenant-registration endpoints to create a pending tenant, activate it, or delete
 * it. Each request carries the caller's registration token in a custom header and uses a route
 * relative to the client's base address. Activation and deletion treat 404 specially instead of
 * throwing.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HiVault.Contracts;
using HiVault.Contracts.Models;
using Microsoft.Extensions.Options;

namespace HiVault.Api.Client.Clients;

internal sealed class HiVaultRegistrationClient(HttpClient http, IOptions<HiVaultClientOptions> options)
    : HiVaultHttpClientBase(http, options), IHiVaultRegistrationClient
{
    /// <summary>
    /// Sent on every request built by Create. The token is passed per call rather than stored on
    /// the instance.
    /// </summary>
    private const string TOKEN_HEADER = "X-Registration-Token";

    public async Task<TenantResponse> CreatePendingAsync(
        string token,
        InternalRegistrationTenantRequest body,
        CancellationToken cancellationToken)
    {
        // The path is relative, so it resolves against HttpClient.BaseAddress.
        using var request = Create(HttpMethod.Post, "internal/registrations/tenants", token);
        // Web defaults match the base class's settings, so the body is camelCase JSON.
        request.Content = new StringContent(JsonSerializer.Serialize(body, new JsonSerializerOptions(JsonSerializerDefaults.Web)), Encoding.UTF8, "application/json");
        using var response = await SendRequestAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadRequiredAsync<TenantResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> ActivateAsync(string token, Guid tenantId, CancellationToken cancellationToken)
    {
        // The "D" format writes the GUID as 32 hex digits with hyphens and no braces.
        using var request = Create(HttpMethod.Post, $"internal/registrations/tenants/{tenantId:D}/activate", token);
        using var response = await SendRequestAsync(request, cancellationToken).ConfigureAwait(false);
        // Returns false for a missing tenant. It is checked before EnsureSuccessAsync, which would
        // otherwise throw for 404.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return false;
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task DeletePendingAsync(string token, Guid tenantId, CancellationToken cancellationToken)
    {
        using var request = Create(HttpMethod.Delete, $"internal/registrations/tenants/{tenantId:D}", token);
        using var response = await SendRequestAsync(request, cancellationToken).ConfigureAwait(false);
        // A missing tenant counts as already deleted, so repeating the call does not throw.
        if (response.StatusCode != HttpStatusCode.NotFound)
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the message with the token header attached. The caller disposes it.
    /// </summary>
    private static HttpRequestMessage Create(HttpMethod method, string path, string token)
        => new(method, path) { Headers = { { TOKEN_HEADER, token } } };
}
