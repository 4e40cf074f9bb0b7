/*
 * Carries the reason text given when revoking a certificate.
 */
namespace HiVault.Contracts.Models;

public sealed record RevokeCertificateRequest(string Reason);
