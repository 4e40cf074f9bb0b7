/*
 * These tests cover the transport rules that the typed clients share, reached through the
 * dashboard, secrets, tenants and registration clients. They check how error statuses and bodies
 * turn into exception types, and how continuation-token paging proceeds and when it stops. They
 * also check the response size cap, bad success bodies, and a client timeout versus a caller's
 * cancellation. Finally they check argument and configuration checks that fail before any request
 * is sent.
 */
using System.Net;
using System.Text;
using HiVault.Api.Client.Clients;
using HiVault.Api.Client.Exceptions;
using HiVault.Contracts.Models;

namespace HiVault.Api.Client.Tests;

/// <summary>
/// The shared transport's rules: status mapping, paging, the size cap, bodies, timeouts, refusals.
/// </summary>
public sealed class TransportTests
{
    /// <summary>
    /// Queues a single reply and calls the plain dashboard GET, then returns the exception for
    /// further checks. Assert.ThrowsAsync demands the exact type, so each use also proves that no
    /// more specific subclass was chosen.
    /// </summary>
    private static async Task<TException> FailAsync<TException>(HttpStatusCode status, string json, params (string Name, string Value)[] headers)
        where TException : Exception
    {
        var vault = new FakeVault().Answer(status, json, headers);
        return await Assert.ThrowsAsync<TException>(() => vault.Get<IHiVaultDashboardClient>().GetSnapshotAsync());
    }

    [Fact]
    public async Task Error_statuses_map_to_typed_exceptions()
    {
        var unauthorized = await FailAsync<HiVaultUnauthorizedException>(HttpStatusCode.Unauthorized, """{"code":"bad_key","correlationId":"c1"}""");
        Assert.Equal(("bad_key", "c1"), (unauthorized.ErrorCode, unauthorized.CorrelationId));

        // A 403 is split by its body code. plan_limit_exceeded yields the plan-limit type with
        // resource, limit, current and plan filled in. tenant_suspended yields the suspended type.
        // Any other code, here no_scope, yields plain HiVaultForbiddenException.
        var limit = await FailAsync<HiVaultPlanLimitExceededException>(
            HttpStatusCode.Forbidden,
            """{"code":"plan_limit_exceeded","resource":"secrets","limit":25,"current":25,"plan":"Free"}""");
        Assert.Equal(("secrets", 25, 25, "Free"), (limit.Resource, limit.Limit, limit.Current, limit.Plan));
        await FailAsync<HiVaultTenantSuspendedException>(HttpStatusCode.Forbidden, """{"code":"tenant_suspended"}""");
        var forbidden = await FailAsync<HiVaultForbiddenException>(HttpStatusCode.Forbidden, """{"code":"no_scope"}""");
        Assert.Equal(typeof(HiVaultForbiddenException), forbidden.GetType());
        Assert.Equal("no_scope", forbidden.ErrorCode);

        await FailAsync<HiVaultConflictException>(HttpStatusCode.Conflict, """{"code":"name_taken"}""");
        // An unreadable error body still maps by status.
        var limited = await FailAsync<HiVaultRateLimitedException>(HttpStatusCode.TooManyRequests, "<html>", ("Retry-After", "30"));
        // The header value "30" becomes a RetryAfter of 30 seconds.
        Assert.Equal(TimeSpan.FromSeconds(30), limited.RetryAfter);

        // The header's correlation ID wins over the body's.
        var other = await FailAsync<HiVaultApiException>(HttpStatusCode.BadGateway, """{"code":"down","correlationId":"b1"}""", ("X-Correlation-ID", "h1"));
        // A 502 has no dedicated type, so the base exception carries the status along with the
        // header correlation ID and the body code.
        Assert.Equal((HttpStatusCode.BadGateway, "h1", "down"), (other.StatusCode, other.CorrelationId, other.ErrorCode));
    }

    [Fact]
    public async Task Paging_follows_escaped_tokens_and_stops_on_repeats_and_limits()
    {
        // Each X-Continuation-Token header is sent back as the continuationToken query parameter,
        // escaped, so "a b&c" becomes a%20b%26c. pageSize stays first. The third reply has no
        // token, which ends the paging.
        var vault = new FakeVault()
            .Ok("[1]", ("X-Continuation-Token", "a b&c"))
            .Ok("[2]", ("X-Continuation-Token", "d"))
            .Ok("[3]");
        Assert.Equal([1, 2, 3], await vault.Get<IHiVaultSecretsClient>().ListVersionsAsync("s"));
        Assert.Equal(
            [
                "GET /v1/secret-versions/s?pageSize=100",
                "GET /v1/secret-versions/s?pageSize=100&continuationToken=a%20b%26c",
                "GET /v1/secret-versions/s?pageSize=100&continuationToken=d",
            ],
            vault.Lines);

        // The same token twice is a protocol error, so paging does not loop forever.
        var repeated = new FakeVault().Ok("[1]", ("X-Continuation-Token", "t")).Ok("[2]", ("X-Continuation-Token", "t"));
        await Assert.ThrowsAsync<HiVaultProtocolException>(() => repeated.Get<IHiVaultSecretsClient>().ListVersionsAsync("s"));

        // With MaxPages 2, both pages still hand out tokens, so the limit is hit. Exactly two
        // requests go out, and the exception reports 2 pages and 2 items.
        var pages = new FakeVault(options => options.MaxPages = 2).Ok("[1]", ("X-Continuation-Token", "1")).Ok("[2]", ("X-Continuation-Token", "2"));
        var pageLimit = await Assert.ThrowsAsync<HiVaultPaginationLimitException>(() => pages.Get<IHiVaultSecretsClient>().ListVersionsAsync("s"));
        Assert.Equal((2, 2), (pageLimit.PagesRead, pageLimit.ItemsRead));
        Assert.Equal(2, pages.Requests.Count);

        // With MaxItems 3, the first page brings 2 items and the second would raise the total to
        // 4. The exception reports 2 pages but 2 items, so the items of the page that overflows
        // are not counted.
        var items = new FakeVault(options => options.MaxItems = 3).Ok("[1,2]", ("X-Continuation-Token", "1")).Ok("[3,4]");
        var itemLimit = await Assert.ThrowsAsync<HiVaultPaginationLimitException>(() => items.Get<IHiVaultSecretsClient>().ListVersionsAsync("s"));
        Assert.Equal((2, 2), (itemLimit.PagesRead, itemLimit.ItemsRead));
    }

    [Fact]
    public async Task Size_cap_refuses_declared_and_undeclared_lengths_unless_turned_off()
    {
        // The body is just over 2000 bytes, which is beyond the cap of 1 KB, or 1024 bytes.
        var body = "[\"" + new string('x', 2000) + "\"]";
        var declared = new FakeVault(options => options.MaxResponseKb = 1).Ok(body);
        var tooLarge = await Assert.ThrowsAsync<HiVaultResponseTooLargeException>(() => declared.Get<IHiVaultSecretsClient>().GetRecentAsync());
        Assert.Equal(1024, tooLarge.MaximumBytes);

        var undeclared = new FakeVault(options => options.MaxResponseKb = 1).Answer(_ =>
        {
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            // With Content-Length removed, the cap cannot be judged from the header and has to be
            // enforced while the body is read.
            content.Headers.ContentLength = null;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        });
        await Assert.ThrowsAsync<HiVaultResponseTooLargeException>(() => undeclared.Get<IHiVaultSecretsClient>().GetRecentAsync());

        // A MaxResponseKb of 0 turns the cap off, so the same body parses.
        var off = new FakeVault(options => options.MaxResponseKb = 0).Ok(body);
        Assert.Single(await off.Get<IHiVaultSecretsClient>().GetRecentAsync());
    }

    /// <summary>
    /// A 200 reply whose body is empty, the literal null, or truncated JSON must each raise a
    /// protocol error rather than return a default.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("null")]
    [InlineData("{\"secretCount\":")]
    public async Task Empty_null_or_invalid_bodies_are_protocol_errors(string json)
        => await FailAsync<HiVaultProtocolException>(HttpStatusCode.OK, json);

    [Fact]
    public async Task Client_timeout_becomes_a_hivault_error_but_the_callers_cancellation_does_not()
    {
        // Waits until the token is cancelled. The continuation then runs anyway and returns 200,
        // so only the cancellation decides the outcome.
        static Task<HttpResponseMessage> Hang(CancellationToken token)
            => Task.Delay(Timeout.Infinite, token).ContinueWith(_ => new HttpResponseMessage(HttpStatusCode.OK), TaskScheduler.Default);
        var request = new InternalRegistrationTenantRequest("acme", "o@acme.test", TenantPlan.Free);

        // The 100 ms HttpClient timeout cancels the handler's token, and the client reports it as
        // HiVaultTimeoutException.
        var slow = new FakeVault(timeout: TimeSpan.FromMilliseconds(100)).Answer(Hang);
        await Assert.ThrowsAsync<HiVaultTimeoutException>(
            () => slow.Get<IHiVaultRegistrationClient>().CreatePendingAsync("reg", request, default));

        // Here the caller's own token fires. ThrowsAnyAsync accepts any
        // OperationCanceledException, including subclasses, to show it is not wrapped.
        var cancelled = new FakeVault().Answer(Hang);
        using var source = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => cancelled.Get<IHiVaultRegistrationClient>().CreatePendingAsync("reg", request, source.Token));
    }

    [Fact]
    public async Task Refusals_send_no_request()
    {
        var vault = new FakeVault();
        var secrets = vault.Get<IHiVaultSecretsClient>();
        // GetRecentAsync accepts limits from 1 to 200, so 0 and 201 are both refused.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => secrets.GetRecentAsync(0));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => secrets.GetRecentAsync(201));

        var tenants = vault.Get<IHiVaultTenantsClient>();
        // No BootstrapToken is configured, so each bootstrap call is refused before sending.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tenants.CreateInitialAsync(new CreateTenantRequest("acme", TenantPlan.Free)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => tenants.GetInitialAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => tenants.HasAnyAsync());
        // An empty request list proves that every refusal above happened before any HTTP traffic.
        Assert.Empty(vault.Requests);

        // A negative limit is refused when a client is built; 0 would turn the check off.
        Assert.Throws<ArgumentOutOfRangeException>(() => new FakeVault(options => options.MaxPages = -1).Get<IHiVaultSecretsClient>());
    }
}
