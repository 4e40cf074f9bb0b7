/*
 * An issued certificate and its private key, both as PEM text.
 */
namespace HiVault.Contracts.Models;

public sealed record IssueCertificateResponse(Guid Id, string SerialNumber, string CertificatePem, string PrivateKeyPem, DateTimeOffset NotAfter);
