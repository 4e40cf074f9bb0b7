using HiVault.Contracts.Models;

namespace HiVault.Api.Client.Clients;

/// <summary>
/// Tenant administration. The First Setup methods need the bootstrap token, and the implementation
/// throws InvalidOperationException when it is missing or whitespace.
/// </summary>
internal interface IHiVaultTenantsClient
{
    Task<TenantResponse> CreateAsync(CreateTenantRequest request, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TenantResponse>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when the service answers 404, instead of throwing.
    /// </summary>
    Task<TenantResponse?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    Task<TenantStatusResponse> GetStatusAsync(Guid id, CancellationToken cancellationToken = default);

    Task<TenantPlanSummary> GetPlanSummaryAsync(Guid id, CancellationToken cancellationToken = default);

    Task RefreshPlanAsync(Guid id, CancellationToken cancellationToken = default);

    Task<TenantResponse> UpdatePlanAsync(Guid id, TenantPlan plan, CancellationToken cancellationToken = default);

    /// <summary>First Setup: creates the first tenant.</summary>
    Task<TenantResponse> CreateInitialAsync(CreateTenantRequest request, CancellationToken cancellationToken = default);

    /// <summary>First Setup: returns the created tenant, or null when none exists yet.</summary>
    Task<TenantResponse?> GetInitialAsync(CancellationToken cancellationToken = default);

    /// <summary>First Setup: true once the first tenant exists.</summary>
    Task<bool> HasAnyAsync(CancellationToken cancellationToken = default);
}
