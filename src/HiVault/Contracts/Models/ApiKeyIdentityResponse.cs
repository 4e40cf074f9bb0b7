/*
 * The key ID, name and scopes that a presented API key maps to.
 */
namespace HiVault.Contracts.Models;

public sealed record ApiKeyIdentityResponse(Guid KeyId, string Name, IReadOnlyList<string> Scopes);
