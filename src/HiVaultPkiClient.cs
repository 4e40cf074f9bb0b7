/*
 * Manages certificate authorities and certificates: creating, listing and deleting CAs, and
 * issuing, listing and revoking certificates. Each method picks a route, sends through the base
 * class, and either reads a typed body or just checks for success. List methods go through the
 * base paging loop, so they return every page rather than a single one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using HiVault.Contracts;
using HiVault.Contracts.Models;
using Microsoft.Extensions.Options;

namespace HiVault.Api.Client.Clients;

internal sealed class HiVaultPkiClient(HttpClient http, IOptions<HiVaultClientOptions>? options = null)
    : HiVaultHttpClientBase(http, options), IHiVaultPkiClient
{
    /// <summary>
    /// Posts the request body as camelCase JSON and reads the created CA back. Any non-success
    /// status throws before the body is parsed.
    /// </summary>
    internal async Task<CreateCaResponse> CreateCaAsync(
        CreateCaRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await PostJsonAsync(HiVaultRouteBuilder.Absolute("v1/pki/ca"), request, cancellationToken);
        return await ReadRequiredAsync<CreateCaResponse>(response, cancellationToken);
    }

    public Task<IReadOnlyList<CertificateAuthorityResponse>> ListCasAsync(CancellationToken cancellationToken = default)
        => ReadAllPagesAsync<CertificateAuthorityResponse>(HiVaultRouteBuilder.Absolute("v1/pki/ca"), cancellationToken);

    /// <summary>
    /// No body is read; success is the only result, and 404 throws like any other error status.
    /// </summary>
    internal async Task DeleteCaAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var response = await SendDeleteAsync(HiVaultRouteBuilder.CertificateAuthority(id), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<CertificateSummary>> ListCertificatesAsync(
        string? hostname = null,
        bool? revoked = null,
        int? expiringInDays = null,
        CancellationToken cancellationToken = default)
    {
        // bool.ToString gives "True" or "False", so it is lowercased to "true" or "false". The day
        // count uses invariant digits. Null filters are left out of the query.
        var query = BuildQuery(
            ("hostname", hostname),
            ("revoked", revoked?.ToString().ToLowerInvariant()),
            ("expiringInDays", expiringInDays?.ToString(CultureInfo.InvariantCulture)));
        return await ReadAllPagesAsync<CertificateSummary>(
            HiVaultRouteBuilder.Absolute("v1/pki/certificates") + query,
            cancellationToken);
    }

    /// <summary>
    /// Only the expiry filter is set, so hostname and revoked stay unfiltered. For example, the
    /// default sends "expiringInDays=30".
    /// </summary>
    public Task<IReadOnlyList<CertificateSummary>> GetExpiringAsync(
        int daysAhead = 30,
        CancellationToken cancellationToken = default)
        => ListCertificatesAsync(expiringInDays: daysAhead, cancellationToken: cancellationToken);

    public async Task<IssueCertificateResponse> IssueCertificateAsync(
        IssueCertificateRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await PostJsonAsync(HiVaultRouteBuilder.Absolute("v1/pki/issue"), request, cancellationToken);
        return await ReadRequiredAsync<IssueCertificateResponse>(response, cancellationToken);
    }

    internal async Task RevokeCertificateAsync(
        Guid id,
        string reason,
        CancellationToken cancellationToken = default)
    {
        // The reason is wrapped in a request body, and the certificate ID goes into the route.
        using var response = await PostJsonAsync(
            HiVaultRouteBuilder.RevokeCertificate(id),
            new RevokeCertificateRequest(reason),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
}
