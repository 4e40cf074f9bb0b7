/*
 * Calls the tenant administration endpoints over HTTP. Each method builds its route with
 * HiVaultRouteBuilder, sends it through the base-class helpers, and reads the typed body with
 * ReadRequiredAsync. The first-setup calls (CreateInitialAsync, GetInitialAsync, HasAnyAsync) also
 * attach the constructor's bootstrap token as the X-HiVault-Bootstrap-Token header. They throw
 * before sending if that token is missing or blank. Single-tenant and initial-tenant lookups turn
 * a 404 into null.
 */
using System.Net;
using HiVault.Contracts;
using HiVault.Contracts.Models;
using Microsoft.Extensions.Options;

namespace HiVault.Api.Client.Clients;

internal sealed class HiVaultTenantsClient : HiVaultHttpClientBase, IHiVaultTenantsClient
{
    /// <summary>
    /// Only the first-setup calls read this token. When it is null or blank, those calls throw
    /// InvalidOperationException, while every other operation still works.
    /// </summary>
    private readonly string? _bootstrapToken;

    public HiVaultTenantsClient(HttpClient http, IOptions<HiVaultClientOptions> options, string? bootstrapToken = null)
        : base(http, options)
    {
        _bootstrapToken = bootstrapToken;
    }

    public async Task<TenantResponse> CreateAsync(
        CreateTenantRequest request,
        CancellationToken cancellationToken = default)
    {
        // The using declaration keeps the response open until ReadRequiredAsync has read the body,
        // and disposes it when the method returns.
        using var response = await PostJsonAsync(
            HiVaultRouteBuilder.Absolute("admin/tenants"), request, cancellationToken);
        return await ReadRequiredAsync<TenantResponse>(response, cancellationToken);
    }

    /// <summary>
    /// Listing goes to the base helper ReadAllPagesAsync, on the same admin/tenants route that
    /// CreateAsync posts to.
    /// </summary>
    public Task<IReadOnlyList<TenantResponse>> ListAsync(CancellationToken cancellationToken = default)
        => ReadAllPagesAsync<TenantResponse>(HiVaultRouteBuilder.Absolute("admin/tenants"), cancellationToken);

    public async Task<TenantResponse?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var response = await SendGetAsync(HiVaultRouteBuilder.Tenant(id), cancellationToken);
        // The 404 check comes before ReadRequiredAsync, so a missing tenant comes back as null
        // rather than going down the required-read path.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        return await ReadRequiredAsync<TenantResponse>(response, cancellationToken);
    }

    public async Task<TenantStatusResponse> GetStatusAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        // Unlike GetAsync, this method handles no 404 case, so every status code goes to
        // ReadRequiredAsync.
        using var response = await SendGetAsync(HiVaultRouteBuilder.TenantStatus(id), cancellationToken);
        return await ReadRequiredAsync<TenantStatusResponse>(response, cancellationToken);
    }

    public async Task<TenantPlanSummary> GetPlanSummaryAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendGetAsync(HiVaultRouteBuilder.TenantPlanSummary(id), cancellationToken);
        return await ReadRequiredAsync<TenantPlanSummary>(response, cancellationToken);
    }

    public async Task RefreshPlanAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The POST has no content, and no response body is read; EnsureSuccessAsync only checks
        // the outcome.
        using var message = new HttpRequestMessage(HttpMethod.Post, HiVaultRouteBuilder.RefreshTenantPlan(id));
        using var response = await SendRequestAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<TenantResponse> CreateInitialAsync(
        CreateTenantRequest request,
        CancellationToken cancellationToken = default)
    {
        // The token is checked before any request is built, so a missing token fails locally
        // without a network call.
        if (string.IsNullOrWhiteSpace(_bootstrapToken))
        {
            throw new InvalidOperationException("The BootstrapToken client option is required for the initial tenant setup.");
        }

        using var message = new HttpRequestMessage(HttpMethod.Post, HiVaultRouteBuilder.Absolute("admin/tenants/bootstrap"))
        {
            Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(request, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)),
                System.Text.Encoding.UTF8,
                "application/json")
        };
        // This request is built by hand rather than through CreateBootstrapRequest because it
        // needs a JSON body, which is why it repeats that helper's token check.
        message.Headers.Add("X-HiVault-Bootstrap-Token", _bootstrapToken);

        using var response = await SendRequestAsync(message, cancellationToken);
        return await ReadRequiredAsync<TenantResponse>(response, cancellationToken);
    }

    public async Task<TenantResponse?> GetInitialAsync(CancellationToken cancellationToken = default)
    {
        using var message = CreateBootstrapRequest(HttpMethod.Get, HiVaultRouteBuilder.Absolute("admin/tenants/bootstrap/tenant"));
        using var response = await SendRequestAsync(message, cancellationToken);
        // A 404 means no initial tenant exists yet and becomes null; any other status goes to
        // ReadRequiredAsync.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        return await ReadRequiredAsync<TenantResponse>(response, cancellationToken);
    }

    public async Task<bool> HasAnyAsync(CancellationToken cancellationToken = default)
    {
        using var message = CreateBootstrapRequest(HttpMethod.Get, HiVaultRouteBuilder.Absolute("admin/tenants/bootstrap/status"));
        using var response = await SendRequestAsync(message, cancellationToken);
        // The response body is deserialized straight to a bool.
        return await ReadRequiredAsync<bool>(response, cancellationToken);
    }

    public async Task<TenantResponse> UpdatePlanAsync(
        Guid id,
        TenantPlan plan,
        CancellationToken cancellationToken = default)
    {
        // The plan is wrapped in UpdateTenantPlanRequest and sent as a PATCH to the tenant's plan
        // route.
        using var response = await PatchJsonAsync(
            HiVaultRouteBuilder.TenantPlan(id), new UpdateTenantPlanRequest(plan), cancellationToken);
        return await ReadRequiredAsync<TenantResponse>(response, cancellationToken);
    }

    /// <summary>
    /// Builds a request with no body that carries the bootstrap header. A null, empty or
    /// whitespace-only token such as "  " throws before the message is created.
    /// </summary>
    private HttpRequestMessage CreateBootstrapRequest(HttpMethod method, string uri)
    {
        if (string.IsNullOrWhiteSpace(_bootstrapToken))
        {
            throw new InvalidOperationException("The BootstrapToken client option is required for the initial tenant setup.");
        }

        return new HttpRequestMessage(method, uri)
        {
            Headers = { { "X-HiVault-Bootstrap-Token", _bootstrapToken } }
        };
    }
}
