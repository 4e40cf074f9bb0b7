/*
 * A certificate authority's ID, common name and expiry time.
 */
namespace HiVault.Contracts.Models;

public sealed record CertificateAuthorityResponse(Guid Id, string CommonName, DateTimeOffset NotAfter);
