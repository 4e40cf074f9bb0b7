/*
 * Each test builds a FakeVault with canned replies queued in call order, resolves one typed
 * client, and makes its calls in that same order. It then checks the returned models against
 * records by value, and checks the recorded request lines, JSON bodies and headers. Shared
 * constants supply a fixed ID, a fixed timestamp and the wire JSON for a tenant and an API key.
 * Variants of those replies are made by string replacement, so reply and expected record stay in
 * step.
 */
using System.Net;
using HiVault.Api.Client.Clients;
using HiVault.Contracts.Models;

namespace HiVault.Api.Client.Tests;

/// <summary>
/// One test a job: what each client sends and what it gives back.
/// </summary>
public sealed class JobTests
{
    private static readonly Guid ID = Guid.Parse("0b1c2d3e-4f50-6172-8394-a5b6c7d8e9f0");
    private static readonly Guid OTHER_ID = Guid.Parse("1a2b3c4d-5e6f-7081-92a3-b4c5d6e7f801");
    private static readonly DateTimeOffset WHEN = new(2027, 1, 2, 3, 4, 5, TimeSpan.Zero);
    /// <summary>
    /// WHEN written in round-trip form with a zero offset. It must parse back to WHEN for record
    /// equality to hold.
    /// </summary>
    private const string WHEN_JSON = "2027-01-02T03:04:05+00:00";
    /// <summary>
    /// The wire form of TENANT, with the plan sent as its name. Tests derive variants by replacing
    /// "Pro" or "active" in this string.
    /// </summary>
    private static readonly string TENANT_JSON = $$"""{"id":"{{ID}}","name":"acme","plan":"Pro","status":"active","createdAt":"{{WHEN_JSON}}"}""";
    private static readonly TenantResponse TENANT = new(ID, "acme", TenantPlan.Pro, "active", WHEN);
    /// <summary>
    /// The create reply carries the plain key "hv_1". The rotate test swaps it for "hv_2".
    /// </summary>
    private static readonly string KEY_JSON = $$"""{"id":"{{ID}}","name":"ci","key":"hv_1","scopes":["secrets:read"],"createdAt":"{{WHEN_JSON}}"}""";

    [Fact]
    public async Task Secrets_are_written_read_listed_and_deleted_with_the_default_key()
    {
        // "k1" is set as the default key. The last assertion requires it on every request in the
        // X-API-Key header.
        var vault = new FakeVault(options => options.ApiKey = "k1")
            .Ok("""{"path":"app/db pass","version":2}""")
            .Ok($$"""{"path":"app/db pass","version":1,"value":"old","createdAt":"{{WHEN_JSON}}"}""")
            .Answer(HttpStatusCode.NotFound)
            .Ok("""["app/a","app/db pass"]""")
            .Ok("[1,2]")
            .Ok("""["app/db pass"]""")
            .Answer(HttpStatusCode.NoContent)
            .Answer(HttpStatusCode.NoContent);
        var secrets = vault.Get<IHiVaultSecretsClient>();

        // The path "/app/db pass/" is trimmed of its outer slashes. The space becomes %20 in the
        // route, as the first expected line shows.
        Assert.Equal(new SecretWriteResponse("app/db pass", 2), await secrets.WriteAsync("/app/db pass/", new WriteSecretRequest("s3")));
        Assert.Equal(new SecretReadResponse("app/db pass", 1, "old", WHEN), await secrets.ReadAsync("app/db pass", 1));
        // The queued 404 makes ReadAsync return null instead of throwing.
        Assert.Null(await secrets.ReadAsync("app/gone"));
        // The prefix " /app/ " is trimmed of spaces and slashes to "app" and sent as a query
        // parameter. List calls also add pageSize=100.
        Assert.Equal(["app/a", "app/db pass"], await secrets.ListAsync(" /app/ "));
        Assert.Equal([1, 2], await secrets.ListVersionsAsync("app/db pass"));
        Assert.Equal(["app/db pass"], await secrets.GetRecentAsync(5));
        await secrets.DeleteAsync("app/db pass");
        // DestroyAsync is reached through the concrete type. It differs from DeleteAsync only in
        // sending destroy=true instead of destroy=false.
        await ((HiVaultSecretsClient)secrets).DestroyAsync("app/db pass");

        Assert.Equal(
            [
                "PUT /v1/secrets/app/db%20pass",
                "GET /v1/secrets/app/db%20pass?version=1",
                "GET /v1/secrets/app/gone",
                "GET /v1/secrets?prefix=app&pageSize=100",
                "GET /v1/secret-versions/app/db%20pass?pageSize=100",
                "GET /v1/recent-secrets?limit=5",
                "DELETE /v1/secrets/app/db%20pass?destroy=false",
                "DELETE /v1/secrets/app/db%20pass?destroy=true",
            ],
            vault.Lines);
        // Only the value goes in the write body, because the path travels in the URL.
        Assert.Equal("""{"value":"s3"}""", vault.Requests[0].Body);
        Assert.All(vault.Requests, r => Assert.Equal("k1", r.Headers["X-API-Key"]));
    }

    [Fact]
    public async Task Pki_creates_lists_issues_revokes_and_deletes()
    {
        // No key is configured here, so this test checks routes and bodies only.
        var vault = new FakeVault()
            .Ok($$"""{"id":"{{ID}}","commonName":"Root","certificatePem":"CA PEM","notAfter":"{{WHEN_JSON}}"}""")
            .Ok($$"""[{"id":"{{ID}}","commonName":"Root","notAfter":"{{WHEN_JSON}}"}]""")
            .Ok($$"""[{"id":"{{OTHER_ID}}","caId":"{{ID}}","hostname":"a.test","serialNumber":"0A","notAfter":"{{WHEN_JSON}}","revoked":true,"revocationReason":"old"}]""")
            .Ok("[]")
            .Ok($$"""{"id":"{{OTHER_ID}}","serialNumber":"0B","certificatePem":"PEM","privateKeyPem":"KEY","notAfter":"{{WHEN_JSON}}"}""")
            .Answer(HttpStatusCode.NoContent)
            .Answer(HttpStatusCode.NoContent);
        var pki = (HiVaultPkiClient)vault.Get<IHiVaultPkiClient>();

        Assert.Equal(new CreateCaResponse(ID, "Root", "CA PEM", WHEN), await pki.CreateCaAsync(new CreateCaRequest("Root", 365)));
        Assert.Equal([new CertificateAuthorityResponse(ID, "Root", WHEN)], await pki.ListCasAsync());
        // The filters become query parameters in the order hostname, revoked, expiringInDays, with
        // pageSize appended last.
        Assert.Equal(
            [new CertificateSummary(OTHER_ID, ID, "a.test", "0A", WHEN, true, "old")],
            await pki.ListCertificatesAsync("a.test", true, 7));
        // Called with no argument, this sends expiringInDays=30, as the fourth expected line
        // shows.
        Assert.Empty(await pki.GetExpiringAsync());
        Assert.Equal(
            new IssueCertificateResponse(OTHER_ID, "0B", "PEM", "KEY", WHEN),
            await pki.IssueCertificateAsync(new IssueCertificateRequest(ID, "a.test", 30)));
        // The reason travels in a JSON body posted to the certificate's revoke route, not in the
        // query.
        await pki.RevokeCertificateAsync(OTHER_ID, "superseded");
        await pki.DeleteCaAsync(ID);

        Assert.Equal(
            [
                "POST /v1/pki/ca",
                "GET /v1/pki/ca?pageSize=100",
                "GET /v1/pki/certificates?hostname=a.test&revoked=true&expiringInDays=7&pageSize=100",
                "GET /v1/pki/certificates?expiringInDays=30&pageSize=100",
                "POST /v1/pki/issue",
                $"POST /v1/pki/certificates/{OTHER_ID}/revoke",
                $"DELETE /v1/pki/ca/{ID}",
            ],
            vault.Lines);
        Assert.Equal("""{"commonName":"Root","validityDays":365}""", vault.Requests[0].Body);
        // The CA ID is written as a GUID string inside the issue body.
        Assert.Equal($$"""{"caId":"{{ID}}","hostname":"a.test","validityDays":30}""", vault.Requests[4].Body);
        Assert.Equal("""{"reason":"superseded"}""", vault.Requests[5].Body);
    }

    [Fact]
    public async Task Audit_is_queried_with_round_trip_timestamps()
    {
        var vault = new FakeVault().Ok($$"""[{"id":"{{ID}}","timestamp":"{{WHEN_JSON}}","action":"secret.write","target":"app/a"}]""");
        // This bound carries a +02:00 offset. The expected line shows it kept as written, not
        // shifted to UTC. It appears in round-trip form with seven fractional digits, colons
        // escaped as %3A and the plus sign as %2B.
        var from = new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.FromHours(2));

        var entries = await vault.Get<IHiVaultAuditClient>().QueryAsync("secret.write", from, WHEN);

        Assert.Equal([new AuditEntryResponse(ID, WHEN, "secret.write", "app/a")], entries);
        Assert.Equal(
            "GET /v1/audit?action=secret.write&from=2027-01-01T00%3A00%3A00.0000000%2B02%3A00"
            + "&to=2027-01-02T03%3A04%3A05.0000000%2B00%3A00&pageSize=100",
            vault.Requests.Single().Line);
    }

    [Fact]
    public async Task Dashboard_snapshot_is_read()
    {
        var vault = new FakeVault().Ok("""{"secretCount":1,"certificateAuthorityCount":2,"certificateCount":3,"expiringCertificateCount":4,"apiKeyCount":5,"tenantCount":6}""");

        // A single GET with no pageSize, since the snapshot is one object rather than a list.
        Assert.Equal(new DashboardSnapshot(1, 2, 3, 4, 5, 6), await vault.Get<IHiVaultDashboardClient>().GetSnapshotAsync());
        Assert.Equal("GET /v1/dashboard", vault.Requests.Single().Line);
    }

    [Fact]
    public async Task Tenant_admin_calls_use_their_routes_and_no_bootstrap_token()
    {
        // A bootstrap token is configured, yet the final assertion requires that none of the admin
        // calls send it.
        var vault = new FakeVault(options => options.BootstrapToken = "boot")
            .Ok(TENANT_JSON)
            .Ok($"[{TENANT_JSON}]")
            .Answer(HttpStatusCode.NotFound)
            .Ok($$"""{"tenantId":"{{ID}}","status":"active"}""")
            .Ok($$"""{"tenantId":"{{ID}}","plan":"Pro","maxSecrets":1000,"secretCount":3,"maxApiKeys":25,"apiKeyCount":1}""")
            .Ok(TENANT_JSON.Replace("Pro", "Enterprise"))
            .Answer(HttpStatusCode.NoContent);
        var tenants = vault.Get<IHiVaultTenantsClient>();

        Assert.Equal(TENANT, await tenants.CreateAsync(new CreateTenantRequest("acme", TenantPlan.Pro)));
        Assert.Equal([TENANT], await tenants.ListAsync());
        // The queued 404 makes GetAsync return null.
        Assert.Null(await tenants.GetAsync(ID));
        Assert.Equal(new TenantStatusResponse(ID, "active"), await tenants.GetStatusAsync(ID));
        Assert.Equal(new TenantPlanSummary(ID, TenantPlan.Pro, 1000, 3, 25, 1), await tenants.GetPlanSummaryAsync(ID));
        // The update is a PATCH whose body holds only the new plan. The reply is TENANT_JSON with
        // the plan name replaced.
        Assert.Equal(TENANT with { Plan = TenantPlan.Enterprise }, await tenants.UpdatePlanAsync(ID, TenantPlan.Enterprise));
        await tenants.RefreshPlanAsync(ID);

        Assert.Equal(
            [
                "POST /admin/tenants",
                "GET /admin/tenants?pageSize=100",
                $"GET /admin/tenants/{ID}",
                $"GET /admin/tenants/{ID}/status",
                $"GET /admin/tenants/{ID}/plan-summary",
                $"PATCH /admin/tenants/{ID}/plan",
                $"POST /admin/tenants/{ID}/plan/refresh",
            ],
            vault.Lines);
        Assert.Equal("""{"name":"acme","plan":"Pro"}""", vault.Requests[0].Body);
        Assert.Equal("""{"plan":"Enterprise"}""", vault.Requests[5].Body);
        // RefreshPlanAsync posts with no content at all.
        Assert.Null(vault.Requests[6].Body);
        Assert.All(vault.Requests, r => Assert.False(r.Headers.ContainsKey("X-HiVault-Bootstrap-Token")));
    }

    [Fact]
    public async Task First_setup_sends_the_bootstrap_token_on_its_own_requests_only()
    {
        // Only the three calls under /admin/tenants/bootstrap carry the token. The ordinary
        // GetAsync that follows must not carry it.
        var vault = new FakeVault(options => options.BootstrapToken = "boot")
            .Ok(TENANT_JSON)
            .Answer(HttpStatusCode.NotFound)
            .Ok("true")
            .Ok(TENANT_JSON);
        var tenants = vault.Get<IHiVaultTenantsClient>();

        Assert.Equal(TENANT, await tenants.CreateInitialAsync(new CreateTenantRequest("acme", TenantPlan.Pro)));
        // The 404 from the bootstrap tenant route becomes null.
        Assert.Null(await tenants.GetInitialAsync());
        // The reply is a bare JSON true, read as the boolean result.
        Assert.True(await tenants.HasAnyAsync());
        Assert.Equal(TENANT, await tenants.GetAsync(ID));

        Assert.Equal(
            ["POST /admin/tenants/bootstrap", "GET /admin/tenants/bootstrap/tenant", "GET /admin/tenants/bootstrap/status", $"GET /admin/tenants/{ID}"],
            vault.Lines);
        Assert.Equal("""{"name":"acme","plan":"Pro"}""", vault.Requests[0].Body);
        Assert.All(vault.Requests.Take(3), r => Assert.Equal("boot", r.Headers["X-HiVault-Bootstrap-Token"]));
        Assert.False(vault.Requests[3].Headers.ContainsKey("X-HiVault-Bootstrap-Token"));
    }

    [Fact]
    public async Task Registration_resolves_against_the_base_address_and_treats_404_as_done()
    {
        // The base address has a path and a trailing slash. Every expected line keeps /base/, so
        // routes are resolved under that path rather than at the host root.
        var vault = new FakeVault(baseAddress: "http://vault.test/base/")
            .Ok(TENANT_JSON.Replace("active", "pending"))
            .Answer(HttpStatusCode.NoContent)
            .Answer(HttpStatusCode.NotFound)
            .Answer(HttpStatusCode.NotFound);
        var registration = vault.Get<IHiVaultRegistrationClient>();

        // The registration token is passed on each call rather than taken from options. It must
        // reach the server as X-Registration-Token.
        var pending = await registration.CreatePendingAsync("reg", new InternalRegistrationTenantRequest("acme", "o@acme.test", TenantPlan.Free), default);
        Assert.Equal(TENANT with { Status = "pending" }, pending);
        // The 204 reply yields true. The next call gets 404 and yields false instead of throwing.
        Assert.True(await registration.ActivateAsync("reg", ID, default));
        Assert.False(await registration.ActivateAsync("reg", ID, default));
        // The delete also gets a 404 and must complete without an exception.
        await registration.DeletePendingAsync("reg", ID, default);

        Assert.Equal(
            [
                "POST /base/internal/registrations/tenants",
                $"POST /base/internal/registrations/tenants/{ID}/activate",
                $"POST /base/internal/registrations/tenants/{ID}/activate",
                $"DELETE /base/internal/registrations/tenants/{ID}",
            ],
            vault.Lines);
        // The plan is serialized by name, here "Free".
        Assert.Equal("""{"name":"acme","ownerEmail":"o@acme.test","plan":"Free"}""", vault.Requests[0].Body);
        Assert.All(vault.Requests, r => Assert.Equal("reg", r.Headers["X-Registration-Token"]));
    }

    [Fact]
    public async Task Api_keys_are_created_listed_scoped_rotated_and_revoked()
    {
        var vault = new FakeVault()
            .Ok(KEY_JSON)
            .Ok($$"""[{"id":"{{ID}}","name":"ci","scopes":["secrets:read"],"createdAt":"{{WHEN_JSON}}"}]""")
            .Ok("""[{"name":"secrets:read","description":"Read secrets"}]""")
            .Ok(KEY_JSON.Replace("hv_1", "hv_2"))
            .Answer(HttpStatusCode.NoContent);
        var keys = vault.Get<IHiVaultApiKeysClient>();

        // The create reply includes the plain key. The list reply has no key field, so only the
        // create and rotate results expose one.
        var created = await keys.CreateAsync(new CreateApiKeyRequest("ci", ["secrets:read"]));
        var listed = Assert.Single(await keys.ListAsync());
        var scope = Assert.Single(await keys.GetGrantableScopesAsync());
        var rotated = await keys.RotateAsync(ID);
        await keys.RevokeAsync(ID);

        // The key and its scope are compared as single fields, with the only scope taken out of
        // Scopes.
        Assert.Equal((ID, "hv_1", "secrets:read"), (created.Id, created.Key, created.Scopes.Single()));
        Assert.Equal((ID, "ci", "secrets:read"), (listed.Id, listed.Name, listed.Scopes.Single()));
        Assert.Equal(new ApiScopeResponse("secrets:read", "Read secrets"), scope);
        Assert.Equal("hv_2", rotated.Key);
        Assert.Equal(
            ["POST /v1/api-keys", "GET /v1/api-keys?pageSize=100", "GET /v1/api-keys/scopes", $"POST /v1/api-keys/{ID}/rotate", $"DELETE /v1/api-keys/{ID}"],
            vault.Lines);
        Assert.Equal("""{"name":"ci","scopes":["secrets:read"]}""", vault.Requests[0].Body);
        // Rotation posts with no body. The new key comes back in the reply.
        Assert.Null(vault.Requests[3].Body);
    }

    [Fact]
    public async Task Identity_sends_the_given_key_in_place_of_the_default_one()
    {
        // A default key is configured, but AuthenticateAsync must send the caller's key instead.
        // Since FakeVault joins repeated header values with commas, sending both would record
        // "default-key,caller-key" and fail the last assertion.
        var vault = new FakeVault(options => options.ApiKey = "default-key")
            .Ok($$"""{"keyId":"{{ID}}","name":"ci","scopes":["audit:read"]}""");

        var identity = await vault.Get<IHiVaultApiKeyIdentityClient>().AuthenticateAsync("caller-key");

        Assert.Equal((ID, "ci", "audit:read"), (identity.KeyId, identity.Name, identity.Scopes.Single()));
        var request = vault.Requests.Single();
        Assert.Equal("GET /v1/api-keys/identity", request.Line);
        Assert.Equal("caller-key", request.Headers["X-API-Key"]);
    }
}
