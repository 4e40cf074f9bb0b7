/*
 * Counts of secrets, CAs, certificates, expiring certificates, API keys and tenants.
 */
namespace HiVault.Contracts.Models;

public sealed record DashboardSnapshot(int SecretCount, int CertificateAuthorityCount, int CertificateCount, int ExpiringCertificateCount, int ApiKeyCount, int TenantCount);
