/*
 * Contract for fetching a single dashboard snapshot.
 */
using HiVault.Contracts.Models;

namespace HiVault.Api.Client.Clients;

internal interface IHiVaultDashboardClient
{
    Task<DashboardSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
}
