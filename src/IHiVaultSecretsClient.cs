/*
 * Contract for secrets addressed by path: write, read (optionally at a given version), list paths
 * under a prefix, list a path's version numbers, get recent paths, and delete. ReadAsync returns a
 * nullable result.
 */
using HiVault.Contracts.Models;

namespace HiVault.Api.Client.Clients;

public interface IHiVaultSecretsClient
{
    Task<SecretWriteResponse> WriteAsync(
        string path,
        WriteSecretRequest request,
        CancellationToken cancellationToken = default);

    Task<SecretReadResponse?> ReadAsync(
        string path,
        int? version = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> ListAsync(string pathPrefix, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<int>> ListVersionsAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// If the caller omits limit, it defaults to 10.
    /// </summary>
    Task<IReadOnlyList<string>> GetRecentAsync(int limit = 10, CancellationToken cancellationToken = default);

    Task DeleteAsync(string path, CancellationToken cancellationToken = default);
}
