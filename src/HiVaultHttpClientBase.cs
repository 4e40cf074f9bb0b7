/*
 * Shared HTTP plumbing for the API clients: sending requests, mapping error statuses to typed
 * exceptions, reading JSON bodies under a size cap, and draining paginated lists. Derived clients
 * send through SendGetAsync, SendDeleteAsync or the JSON helpers and own the response they get
 * back. They then pass that response to ReadRequiredAsync, or to EnsureSuccessAsync when no body
 * is needed. Limits are resolved once in the constructor and shared by every call on the instance.
 * ReadAllPagesAsync chains send, read and header inspection in a loop, stopping on an empty token
 * or a configured limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using HiVault.Api.Client.Exceptions;
using HiVault.Contracts;
using Microsoft.Extensions.Options;
using System.Text;
using System.Text.Json;

namespace HiVault.Api.Client.Clients;

internal abstract class HiVaultHttpClientBase
{
    /// <summary>
    /// One shared zero-length array, so EmptyStringArray hands back the same instance on every
    /// call.
    /// </summary>
    private static readonly string[] EMPTY_STRING_ARRAY = Array.Empty<string>();
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. Both request bodies
    /// and response bodies go through these settings.
    /// </summary>
    private static readonly JsonSerializerOptions JSON_OPTIONS = new(JsonSerializerDefaults.Web);

    protected HiVaultHttpClientBase(HttpClient http, IOptions<HiVaultClientOptions>? options = null)
    {
        Http = http;
        // A null options object, or one with no Value, falls back to a default options instance
        // before the limits are resolved.
        var resolved = options?.Value ?? new HiVaultClientOptions();
        _maxResponseKb = HiVaultLimits.ResolveMaxResponseKb(resolved.MaxResponseKb);
        _maxPages = HiVaultLimits.ResolveMaxPages(resolved.MaxPages);
        _maxItems = HiVaultLimits.ResolveMaxItems(resolved.MaxItems);
    }

    protected HttpClient Http { get; }
    private readonly int _maxResponseKb;
    private readonly int _maxPages;
    private readonly int _maxItems;

    /// <summary>
    /// Throws for non-success statuses before touching the body. It then deserializes through the
    /// size-limited stream and rejects a body that deserializes to null, such as the literal JSON
    /// null.
    /// </summary>
    protected async Task<T> ReadRequiredAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await EnsureSuccessAsync(response, cancellationToken);
        try
        {
            await using var stream = await OpenResponseStreamAsync(response.Content, cancellationToken).ConfigureAwait(false);
            var value = await JsonSerializer.DeserializeAsync<T>(stream, JSON_OPTIONS, cancellationToken).ConfigureAwait(false);
            return value ?? throw new HiVaultProtocolException("hiVault API returned an empty response body.");
        }
        catch (HiVaultException)
        {
            throw;
        }
        catch (JsonException ex)
        {
            throw new HiVaultProtocolException("hiVault API returned invalid JSON.", ex);
        }
        catch (NotSupportedException ex)
        {
            throw new HiVaultProtocolException("hiVault API returned an unsupported payload.", ex);
        }
    }

    /// <summary>
    /// Walks a paginated list endpoint. Each request asks for 100 items, and the
    /// X-Continuation-Token response header links to the next page. An empty or absent token ends
    /// the loop, and a token seen before raises a protocol error, so a server that repeats itself
    /// cannot make the loop run forever.
    /// </summary>
    protected async Task<IReadOnlyList<T>> ReadAllPagesAsync<T>(
        string requestPath,
        CancellationToken cancellationToken)
    {
        var items = new List<T>();
        var seenTokens = new HashSet<string>(StringComparer.Ordinal);
        // Appends with "&" when the route already has a query. For example, "v1/audit?action=x"
        // becomes "v1/audit?action=x&pageSize=100".
        var pagePath = requestPath + (requestPath.Contains('?') ? "&" : "?") + "pageSize=100";
        // The first request carries no token.
        var nextRequestPath = pagePath;
        var pages = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A limit of zero or less means unlimited. The check runs before sending, so with a
            // limit of 3 the fourth request is never made.
            if (_maxPages > 0 && pages >= _maxPages)
                throw new HiVaultPaginationLimitException(pages, items.Count);
            using var response = await SendGetAsync(nextRequestPath, cancellationToken);
            var pageItems = await ReadRequiredAsync<IReadOnlyList<T>>(response, cancellationToken);
            pages++;
            // pages is incremented first, so the exception counts the rejected page while
            // items.Count does not. For example, with a limit of 250 and 200 items held, a page of
            // 100 fails because 100 > 50. items.Count never exceeds the limit, so the subtraction
            // stays non-negative.
            if (_maxItems > 0 && pageItems.Count > _maxItems - items.Count)
                throw new HiVaultPaginationLimitException(pages, items.Count);
            items.AddRange(pageItems);
            // SingleOrDefault throws if the header carries more than one value.
            var next = response.Headers.TryGetValues("X-Continuation-Token", out var values)
                ? values.SingleOrDefault()
                : null;
            if (string.IsNullOrEmpty(next))
                return items;
            if (!seenTokens.Add(next))
                throw new HiVaultProtocolException("The API returned a repeated continuation token.");
            // Each continuation is built from pagePath rather than the previous path, so only one
            // token is ever present in the query.
            nextRequestPath = pagePath + "&continuationToken=" + Uri.EscapeDataString(next);
        }
    }

    /// <summary>
    /// Returns silently on 2xx. Otherwise it reads the correlation ID and error body and throws the
    /// exception matching the status code. Every failure path ends in a throw.
    /// </summary>
    protected async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;
        // A cancelled caller gets OperationCanceledException instead of an API error, and the
        // error body is never read.
        cancellationToken.ThrowIfCancellationRequested();
        var headerCorrelationId = response.Headers.TryGetValues("X-Correlation-ID", out var values)
            ? values.FirstOrDefault()
            : null;
        var error = await TryReadErrorAsync(response, cancellationToken);
        // The header value wins over the correlation ID in the body.
        var correlationId = headerCorrelationId ?? error?.CorrelationId;

        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new HiVaultUnauthorizedException(correlationId, error?.Code);
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            // This comparison is true only when error is non-null, so the dereferences inside are
            // reached only with a parsed body.
            if (string.Equals(error?.Code, "plan_limit_exceeded", StringComparison.Ordinal))
            {
                throw new HiVaultPlanLimitExceededException(
                    correlationId,
                    error.Resource,
                    error.Limit,
                    error.Current,
                    error.Plan);
            }
            if (string.Equals(error?.Code, "tenant_suspended", StringComparison.Ordinal))
                throw new HiVaultTenantSuspendedException(correlationId);
            throw new HiVaultForbiddenException(correlationId, error?.Code);
        }
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new HiVaultConflictException(correlationId, error?.Code);
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new HiVaultRateLimitedException(correlationId, error?.Code, ReadRetryAfter(response));

        // Any other non-success status, including 404, lands here.
        throw new HiVaultApiException(response.StatusCode, correlationId, error?.Code);
    }

    /// <summary>
    /// Skips pairs whose value is null or whitespace and escapes both names and values. For
    /// example, ("action","a b") and ("from",null) give "?action=a%20b". When nothing remains, it
    /// returns an empty string rather than "?".
    /// </summary>
    protected static string BuildQuery(params (string Name, string? Value)[] values)
    {
        var query = values
            .Where(x => !string.IsNullOrWhiteSpace(x.Value))
            .Select(x => $"{Uri.EscapeDataString(x.Name)}={Uri.EscapeDataString(x.Value!)}")
            .ToArray();
        return query.Length == 0 ? string.Empty : "?" + string.Join("&", query);
    }

    protected static string[] EmptyStringArray() => EMPTY_STRING_ARRAY;

    /// <summary>
    /// The caller owns and disposes the returned stream. With a limit of zero, the raw content
    /// stream is returned unbuffered.
    /// </summary>
    private async Task<Stream> OpenResponseStreamAsync(
        HttpContent content,
        CancellationToken cancellationToken)
    {
        if (_maxResponseKb == 0)
            return await content.ReadAsStreamAsync().ConfigureAwait(false);
        // checked turns an overflowing product into OverflowException. For example, a limit of 64
        // gives 65,536 bytes.
        var maximumBytes = checked(_maxResponseKb * 1024L);
        // A declared Content-Length over the cap fails before any byte is read. Bodies without a
        // length are still caught by the copy loop below.
        if (content.Headers.ContentLength is > 0 && content.Headers.ContentLength.Value > maximumBytes)
            throw new HiVaultResponseTooLargeException(maximumBytes);
        await using var source = await content.ReadAsStreamAsync().ConfigureAwait(false);
        // Starts at the smaller of the cap and 80 KiB, so small limits don't preallocate a large
        // buffer.
        var result = new MemoryStream((int)Math.Min(maximumBytes, 80 * 1024));
        try
        {
            var buffer = new byte[80 * 1024];
            while (true)
            {
                var read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                    break;
                // With a 65,536-byte cap, a chunk that would bring the total to 65,537 throws
                // before anything is written.
                if (result.Length + read > maximumBytes)
                    throw new HiVaultResponseTooLargeException(maximumBytes);
                await result.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
            }
            // Rewinds so the deserializer reads from the start.
            result.Position = 0;
            return result;
        }
        catch
        {
            // The buffer is disposed only on failure. On success the caller receives it and takes
            // ownership.
            await result.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Prefers a delta-seconds Retry-After. A date form is converted to a delay from now and
    /// clamped at zero for past dates. Returns null when the header is absent.
    /// </summary>
    private static TimeSpan? ReadRetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
            return delta;
        if (retryAfter?.Date is { } date)
        {
            var delay = date - DateTimeOffset.UtcNow;
            return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
        }
        return null;
    }

    protected Task<HttpResponseMessage> PostJsonAsync<TRequest>(string requestUri, TRequest request, CancellationToken cancellationToken)
        => SendJsonAsync(HttpMethod.Post, requestUri, request, cancellationToken);

    protected Task<HttpResponseMessage> PutJsonAsync<TRequest>(string requestUri, TRequest request, CancellationToken cancellationToken)
        => SendJsonAsync(HttpMethod.Put, requestUri, request, cancellationToken);

    protected Task<HttpResponseMessage> PatchJsonAsync<TRequest>(string requestUri, TRequest request, CancellationToken cancellationToken)
        => SendJsonAsync(HttpMethod.Patch, requestUri, request, cancellationToken);

    /// <summary>
    /// The request message is disposed once the send finishes, but the response is returned
    /// undisposed for the caller's using block.
    /// </summary>
    protected async Task<HttpResponseMessage> SendGetAsync(string requestUri, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, requestUri);
        return await SendRequestAsync(message, cancellationToken).ConfigureAwait(false);
    }

    protected async Task<HttpResponseMessage> SendDeleteAsync(string requestUri, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Delete, requestUri);
        return await SendRequestAsync(message, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every send path funnels through here, so timeout mapping applies to GET, DELETE and JSON
    /// requests alike.
    /// </summary>
    protected async Task<HttpResponseMessage> SendRequestAsync(HttpRequestMessage message, CancellationToken cancellationToken)
    {
        // HttpClient signals its own timeout with TaskCanceledException. The filter turns that
        // into HiVaultTimeoutException only when the caller's token was not cancelled, so real
        // cancellations still propagate as they are.
        try { return await Http.SendAsync(message, cancellationToken).ConfigureAwait(false); }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new HiVaultTimeoutException(ex);
        }
    }

    private async Task<HttpResponseMessage> SendJsonAsync<TRequest>(
        HttpMethod method,
        string requestUri,
        TRequest request,
        CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(method, requestUri) { Content = ToJsonContent(request) };
        return await SendRequestAsync(message, cancellationToken);
    }

    private static StringContent ToJsonContent<TRequest>(TRequest request)
    {
        // Uses the same web settings as reading, so request properties are sent in camelCase.
        var json = JsonSerializer.Serialize(request, JSON_OPTIONS);
        return new StringContent(json, Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Returns null when the error body is not usable JSON, including an empty body, which raises
    /// JsonException. Status mapping then proceeds without a code. A body over the size cap still
    /// throws, so that exception replaces the status-based one.
    /// </summary>
    private async Task<HiVaultErrorResponse?> TryReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = await OpenResponseStreamAsync(response.Content, cancellationToken).ConfigureAwait(false);
            return await JsonSerializer.DeserializeAsync<HiVaultErrorResponse>(stream, JSON_OPTIONS, cancellationToken);
        }
        catch (HiVaultException)
        {
            throw;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }
}
