/*
 * A new or rotated API key, the only model carrying the secret Key.
 */
namespace HiVault.Contracts.Models;

public sealed record ApiKeyCreatedResponse(Guid Id, string Name, string Key, IReadOnlyList<string> Scopes, DateTimeOffset CreatedAt);
