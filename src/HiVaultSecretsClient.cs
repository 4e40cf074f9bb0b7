/*
 * Writes, reads, lists and deletes secrets stored by path, and lists versions and recent paths.
 * Routes come from HiVaultRouteBuilder, optional parameters go through BuildQuery, and list
 * endpoints run through the base paging loop. Reads return null for a missing secret, while the
 * other calls throw on any error status.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using HiVault.Contracts;
using HiVault.Contracts.Models;
using Microsoft.Extensions.Options;
using System.Globalization;

namespace HiVault.Api.Client.Clients;

internal sealed class HiVaultSecretsClient(HttpClient http, IOptions<HiVaultClientOptions>? options = null)
    : HiVaultHttpClientBase(http, options), IHiVaultSecretsClient
{
    /// <summary>
    /// Sends the request with PUT to the secret's route and returns the parsed write response.
    /// </summary>
    public async Task<SecretWriteResponse> WriteAsync(
        string path,
        WriteSecretRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await PutJsonAsync(
            HiVaultRouteBuilder.SecretValue(path),
            request,
            cancellationToken);
        return await ReadRequiredAsync<SecretWriteResponse>(response, cancellationToken);
    }

    /// <summary>
    /// A null version leaves the query empty. Otherwise the version is written in invariant digits,
    /// for example "?version=3".
    /// </summary>
    public async Task<SecretReadResponse?> ReadAsync(
        string path,
        int? version = null,
        CancellationToken cancellationToken = default)
    {
        var route = HiVaultRouteBuilder.SecretValue(path);
        var query = BuildQuery(("version", version?.ToString(CultureInfo.InvariantCulture)));
        using var response = await SendGetAsync(route + query, cancellationToken);
        // Checked before ReadRequiredAsync so that 404 yields null instead of an exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        return await ReadRequiredAsync<SecretReadResponse>(response, cancellationToken);
    }

    public Task<IReadOnlyList<string>> ListAsync(
        string pathPrefix,
        CancellationToken cancellationToken = default)
    {
        // If the normalized prefix is null or whitespace, BuildQuery drops it and the listing is
        // unfiltered.
        var query = BuildQuery(("prefix", SecretPathRules.NormalizeOptionalPrefix(pathPrefix)));
        return ReadAllPagesAsync<string>(HiVaultRouteBuilder.Absolute("v1/secrets") + query, cancellationToken);
    }

    public Task<IReadOnlyList<int>> ListVersionsAsync(
        string path,
        CancellationToken cancellationToken = default)
        => ReadAllPagesAsync<int>(HiVaultRouteBuilder.SecretVersions(path), cancellationToken);

    public async Task<IReadOnlyList<string>> GetRecentAsync(
        int limit = 10,
        CancellationToken cancellationToken = default)
    {
        // Rejects values outside 1 to 200 before any request is sent.
        if (limit is < 1 or > 200)
            throw new ArgumentOutOfRangeException(nameof(limit));
        // A single request with no paging loop; whatever the server returns for this limit is the
        // whole result.
        using var response = await SendGetAsync(
            HiVaultRouteBuilder.Absolute("v1/recent-secrets")
            + BuildQuery(("limit", limit.ToString(CultureInfo.InvariantCulture))),
            cancellationToken);
        return await ReadRequiredAsync<IReadOnlyList<string>>(response, cancellationToken);
    }

    public Task DeleteAsync(string path, CancellationToken cancellationToken = default)
        => DeleteCoreAsync(path, false, cancellationToken);

    internal Task DestroyAsync(string path, CancellationToken cancellationToken = default)
        => DeleteCoreAsync(path, true, cancellationToken);

    /// <summary>
    /// The destroy flag is always sent as "true" or "false", because neither string is empty.
    /// DeleteAsync and DestroyAsync differ only in this flag.
    /// </summary>
    private async Task DeleteCoreAsync(string path, bool destroy, CancellationToken cancellationToken)
    {
        using var response = await SendDeleteAsync(
            HiVaultRouteBuilder.SecretValue(path) + BuildQuery(("destroy", destroy.ToString().ToLowerInvariant())),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
}
