/*
 * Asks for a new certificate authority: common name and validity in days.
 */
namespace HiVault.Contracts.Models;

public sealed record CreateCaRequest(string CommonName, int ValidityDays);
