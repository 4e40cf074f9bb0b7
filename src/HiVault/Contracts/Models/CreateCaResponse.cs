/*
 * A created certificate authority, with its certificate as PEM text.
 */
namespace HiVault.Contracts.Models;

public sealed record CreateCaResponse(Guid Id, string CommonName, string CertificatePem, DateTimeOffset NotAfter);
