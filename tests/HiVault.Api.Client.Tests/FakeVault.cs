/*
 * Builds the client library through the same AddHiVaultClient registration a caller would use,
 * then acts as the primary HTTP handler underneath it, so tests can drive the typed clients and
 * still see the raw traffic. Each outgoing request is recorded as a method-and-path line with its
 * headers and body, then answered by the next queued reply in first-in, first-out order. A test
 * queues one reply per expected call before making the calls. The queue and the request list
 * belong to the instance, so several clients resolved from one fake share them.
 */
using System.Net;
using System.Text;
using HiVault.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace HiVault.Api.Client.Tests;

/// <summary>
/// Line holds "METHOD path?query" exactly as SendAsync builds it, with the query still escaped.
/// Each header maps to all of its values joined by commas. Body is null when the request had no
/// content.
/// </summary>
public sealed record RecordedRequest(string Line, IReadOnlyDictionary<string, string> Headers, string? Body);

/// <summary>
/// The library as a caller builds it, through AddHiVaultClient, with a primary handler that
/// records each request and gives the answers the test queued.
/// </summary>
internal sealed class FakeVault : HttpMessageHandler
{
    /// <summary>
    /// Each answer receives the handler's cancellation token, so an answer can wait on it, as the
    /// hanging replies in the timeout test do.
    /// </summary>
    private readonly Queue<Func<CancellationToken, Task<HttpResponseMessage>>> _answers = new();
    private readonly ServiceProvider _services;

    public FakeVault(Action<HiVaultClientOptions>? configure = null, string baseAddress = "http://vault.test/", TimeSpan? timeout = null)
    {
        var services = new ServiceCollection();
        // ConfigurePrimaryHttpMessageHandler returns this very instance, so the requests sent by
        // the registered client end up in SendAsync below.
        services.AddHiVaultClient(options =>
            {
                options.BaseAddress = new Uri(baseAddress);
                // This runs after BaseAddress is set, so a test's own option settings are applied
                // last.
                configure?.Invoke(options);
            })
            .ConfigurePrimaryHttpMessageHandler(() => this)
            .ConfigureHttpClient(http => http.Timeout = timeout ?? TimeSpan.FromSeconds(30));
        _services = services.BuildServiceProvider();
    }

    public List<RecordedRequest> Requests { get; } = [];

    /// <summary>
    /// This is a fresh array in send order, which tests compare against an expected list of lines.
    /// </summary>
    public string[] Lines => Requests.Select(r => r.Line).ToArray();

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// A null json leaves the response without content. Headers are added without validation, so a
    /// test can set any response header, such as Retry-After or X-Continuation-Token.
    /// </summary>
    public FakeVault Answer(HttpStatusCode status, string? json = null, params (string Name, string Value)[] headers)
        => Answer(_ =>
        {
            var response = new HttpResponseMessage(status);
            if (json is not null)
                response.Content = new StringContent(json, Encoding.UTF8, "application/json");
            foreach (var (name, value) in headers)
                response.Headers.TryAddWithoutValidation(name, value);
            return Task.FromResult(response);
        });

    public FakeVault Answer(Func<CancellationToken, Task<HttpResponseMessage>> answer)
    {
        _answers.Enqueue(answer);
        return this;
    }

    public FakeVault Ok(string json, params (string Name, string Value)[] headers) => Answer(HttpStatusCode.OK, json, headers);

    /// <summary>
    /// The body is read before the request is recorded so that it can be stored as text.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        // Only request headers are captured. Content headers such as Content-Type are not in this
        // collection.
        var headers = request.Headers.ToDictionary(h => h.Key, h => string.Join(",", h.Value));
        Requests.Add(new RecordedRequest($"{request.Method} {request.RequestUri!.PathAndQuery}", headers, body));
        // Dequeue throws InvalidOperationException on an empty queue, so a request the test did
        // not expect fails it.
        return await _answers.Dequeue()(cancellationToken);
    }
}
