/*
 * Asks for a new API key with a name and scope names.
 */
namespace HiVault.Contracts.Models;

public sealed record CreateApiKeyRequest(string Name, IReadOnlyList<string> Scopes);
