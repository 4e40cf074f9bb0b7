/*
 * A listed API key: ID, name, scopes and creation time, but no secret.
 */
namespace HiVault.Contracts.Models;

public sealed record ApiKeyResponse(Guid Id, string Name, IReadOnlyList<string> Scopes, DateTimeOffset CreatedAt);
