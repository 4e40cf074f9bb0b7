/*
 * Asks a given CA to issue a certificate for one hostname.
 */
namespace HiVault.Contracts.Models;

public sealed record IssueCertificateRequest(Guid CaId, string Hostname, int ValidityDays);
