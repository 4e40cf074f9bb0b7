/*
 * Reads the dashboard snapshot with a single GET request. Status errors, size limits and bad JSON
 * are all handled by the base class's ReadRequiredAsync.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HiVault.Api.Client.Exceptions;
using HiVault.Contracts;
using HiVault.Contracts.Models;
using Microsoft.Extensions.Options;

namespace HiVault.Api.Client.Clients;

internal sealed class HiVaultDashboardClient(HttpClient http, IOptions<HiVaultClientOptions>? options = null)
    : HiVaultHttpClientBase(http, options), IHiVaultDashboardClient
{
    public async Task<DashboardSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        // The response is disposed only after the body has been read. That is why both awaits sit
        // inside the same method.
        using var response = await SendGetAsync(HiVaultRouteBuilder.Absolute("v1/dashboard"), cancellationToken);
        return await ReadRequiredAsync<DashboardSnapshot>(response, cancellationToken);
    }
}
