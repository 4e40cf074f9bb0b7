/*
 * Contract for the PKI endpoints: list certificate authorities and certificates, find certificates
 * that expire soon, and issue new ones. The certificate list filters are optional and default to
 * null.
 */
using HiVault.Contracts.Models;

namespace HiVault.Api.Client.Clients;

public interface IHiVaultPkiClient
{
    Task<IReadOnlyList<CertificateAuthorityResponse>> ListCasAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CertificateSummary>> ListCertificatesAsync(
        string? hostname = null,
        bool? revoked = null,
        int? expiringInDays = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// If the caller omits daysAhead, it defaults to 30.
    /// </summary>
    Task<IReadOnlyList<CertificateSummary>> GetExpiringAsync(
        int daysAhead = 30,
        CancellationToken cancellationToken = default);
    Task<IssueCertificateResponse> IssueCertificateAsync(
        IssueCertificateRequest request,
        CancellationToken cancellationToken = default);
}
