/*
 * Fetches audit entries, optionally filtered by action and time range, and collects every result
 * page. It builds the filter query itself and then hands the route to the base class's paging
 * loop, which adds the page size and follows continuation tokens.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using HiVault.Api.Client.Exceptions;
using HiVault.Contracts;
using HiVault.Contracts.Models;
using Microsoft.Extensions.Options;

namespace HiVault.Api.Client.Clients;

internal sealed class HiVaultAuditClient(HttpClient http, IOptions<HiVaultClientOptions>? options = null)
    : HiVaultHttpClientBase(http, options), IHiVaultAuditClient
{
    public Task<IReadOnlyList<AuditEntryResponse>> QueryAsync(
        string? action = null,
        DateTimeOffset? from = null,
        DateTimeOffset? to = null,
        CancellationToken cancellationToken = default)
    {
        // The "O" format writes round-trip ISO 8601 timestamps with their offset. BuildQuery drops
        // any filter left null, so calling with no arguments gives an empty query.
        var query = BuildQuery(
            ("action", action),
            ("from", from?.ToString("O")),
            ("to", to?.ToString("O")));
        return ReadAllPagesAsync<AuditEntryResponse>(HiVaultRouteBuilder.Absolute("v1/audit") + query, cancellationToken);
    }
}
