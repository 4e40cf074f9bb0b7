/*
 * Registers one named HttpClient configured from HiVaultClientOptions, then registers eight typed
 * client interfaces, each built transiently over a new HttpClient of that name. Every client
 * shares the same base address and default key header, and only the tenants client also receives
 * the BootstrapToken. The returned builder lets a caller add handlers or settings to that named
 * client.
 */
using HiVault.Api.Client.Clients;
using HiVault.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace HiVault.Api.Client;

/// <summary>
/// The start of the library: the named HttpClient and the eight typed clients built on it.
/// </summary>
public static class HiVaultServiceCollectionExtensions
{
    public static IHttpClientBuilder AddHiVaultClient(this IServiceCollection services, Action<HiVaultClientOptions> configure)
    {
        services.Configure(configure);
        // This callback runs each time the factory creates the client, so options are read then,
        // and Configure calls made after this one still apply.
        var builder = services.AddHttpClient(HiVaultClientConstants.CLIENT_NAME, (provider, http) =>
        {
            var options = provider.GetRequiredService<IOptions<HiVaultClientOptions>>().Value;
            http.BaseAddress = options.BaseAddress;
            // A null or empty key adds no header; the identity client instead puts a key on each
            // of its own requests.
            if (!string.IsNullOrEmpty(options.ApiKey))
                http.DefaultRequestHeaders.Add(HiVaultClientConstants.API_KEY_HEADER_NAME, options.ApiKey);
        });
        AddClient<IHiVaultSecretsClient>(services, (http, options) => new HiVaultSecretsClient(http, options));
        AddClient<IHiVaultPkiClient>(services, (http, options) => new HiVaultPkiClient(http, options));
        AddClient<IHiVaultAuditClient>(services, (http, options) => new HiVaultAuditClient(http, options));
        AddClient<IHiVaultDashboardClient>(services, (http, options) => new HiVaultDashboardClient(http, options));
        AddClient<IHiVaultTenantsClient>(services, (http, options) => new HiVaultTenantsClient(http, options, options.Value.BootstrapToken));
        AddClient<IHiVaultRegistrationClient>(services, (http, options) => new HiVaultRegistrationClient(http, options));
        AddClient<IHiVaultApiKeysClient>(services, (http, options) => new HiVaultApiKeysClient(http, options));
        AddClient<IHiVaultApiKeyIdentityClient>(services, (http, options) => new HiVaultApiKeyIdentityClient(http, options));
        return builder;
    }

    // Transient, so each client takes a fresh HttpClient from the factory, which owns the handlers.
    private static void AddClient<TClient>(
        IServiceCollection services,
        Func<HttpClient, IOptions<HiVaultClientOptions>, TClient> create)
        where TClient : class
        => services.AddTransient(provider => create(
            provider.GetRequiredService<IHttpClientFactory>().CreateClient(HiVaultClientConstants.CLIENT_NAME),
            provider.GetRequiredService<IOptions<HiVaultClientOptions>>()));
}
