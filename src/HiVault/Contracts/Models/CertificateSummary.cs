/*
 * An issued certificate's metadata, its signing CA, and its revocation state and reason.
 */
namespace HiVault.Contracts.Models;

public sealed record CertificateSummary(Guid Id, Guid CaId, string Hostname, string SerialNumber, DateTimeOffset NotAfter, bool Revoked, string? RevocationReason);
