/*
 * Contract for querying audit entries, where the action and the from/to time bounds are optional
 * filters that default to null.
 */
using HiVault.Contracts.Models;

namespace HiVault.Api.Client.Clients;

internal interface IHiVaultAuditClient
{
    Task<IReadOnlyList<AuditEntryResponse>> QueryAsync(
        string? action = null,
        DateTimeOffset? from = null,
        DateTimeOffset? to = null,
        CancellationToken cancellationToken = default);
}
