/*
 * The value to store as a secret's next version.
 */
namespace HiVault.Contracts.Models;

public sealed record WriteSecretRequest(string Value);
