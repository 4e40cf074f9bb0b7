// Stand-in for the vault API server, which can't be had here. It serves every route of
// ../shared/CONTRACT.md from one in-memory store behind one lock, so that the library and its
// example run against real answers. Nothing is persisted; a restart starts empty.
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using HiVault.Api.Client;
using HiVault.Contracts;
using HiVault.Contracts.Models;
using Microsoft.AspNetCore.Mvc;

const string BOOTSTRAP_HEADER = "X-HiVault-Bootstrap-Token";
const string REGISTRATION_HEADER = "X-Registration-Token";

var app = WebApplication.CreateBuilder(args).Build();
var bootstrapToken = app.Configuration["BootstrapToken"];
var registrationToken = app.Configuration["RegistrationToken"];

var secrets = new Dictionary<string, Secret>(StringComparer.Ordinal);
var cas = new List<CertificateAuthority>();
var certificates = new List<CertificateSummary>();
var apiKeys = new List<ApiKey>();
var tenants = new List<TenantResponse>();
var audit = new List<AuditEntryResponse>();
long writes = 0;
var scopes = new Dictionary<string, string>
{
    ["secrets:read"] = "Read secrets",
    ["secrets:write"] = "Write and delete secrets",
    ["pki:issue"] = "Issue certificates",
    ["audit:read"] = "Read the audit log",
};
var planLimits = new Dictionary<TenantPlan, (int Secrets, int ApiKeys)>
{
    [TenantPlan.Free] = (25, 2),
    [TenantPlan.Pro] = (1000, 25),
    [TenantPlan.Enterprise] = (100000, 1000),
};

// The one lock: each request, its answer included, runs alone against the store.
var gate = new SemaphoreSlim(1, 1);
app.Use(async (context, next) =>
{
    await gate.WaitAsync();
    try { await next(context); }
    finally { gate.Release(); }
});

void Audit(string action, object target)
    => audit.Add(new AuditEntryResponse(Guid.NewGuid(), DateTimeOffset.UtcNow, action, target.ToString()!));
IEnumerable<KeyValuePair<string, Secret>> LiveSecrets() => secrets.Where(s => !s.Value.Deleted);
IEnumerable<ApiKey> LiveKeys() => apiKeys.Where(k => !k.Revoked);
bool Expiring(CertificateSummary certificate, int days)
    => certificate.NotAfter > DateTimeOffset.UtcNow && certificate.NotAfter <= DateTimeOffset.UtcNow.AddDays(days);
// A token that is not configured matches nothing.
static bool Matches(string? given, string? expected) => !string.IsNullOrEmpty(expected) && given == expected;
static IResult Error(int status, string code) => new ErrorResult(status, code);

// Secrets
app.MapPut("/v1/secrets/{**path}", (string path, WriteSecretRequest body) =>
{
    if (!secrets.TryGetValue(path, out var secret))
        secrets[path] = secret = new Secret();
    var version = new SecretReadResponse(path, secret.Versions.Count + 1, body.Value, DateTimeOffset.UtcNow);
    secret.Versions.Add(version);
    secret.Deleted = false;
    secret.LastWrite = ++writes;
    Audit("secret.write", path);
    return Results.Ok(new SecretWriteResponse(path, version.Version));
});
app.MapGet("/v1/secrets/{**path}", (string path, int? version) =>
{
    var found = secrets.GetValueOrDefault(path) is { Deleted: false } secret
        ? version is null ? secret.Versions[^1] : secret.Versions.ElementAtOrDefault(version.Value - 1)
        : null;
    return found is null ? Error(404, "secret_not_found") : Results.Ok(found);
});
app.MapDelete("/v1/secrets/{**path}", (string path, bool? destroy) =>
{
    if (!secrets.TryGetValue(path, out var secret))
        return Error(404, "secret_not_found");
    if (destroy == true)
        secrets.Remove(path);
    else
        secret.Deleted = true;
    Audit(destroy == true ? "secret.destroy" : "secret.delete", path);
    return Results.NoContent();
});
app.MapGet("/v1/secrets", (string? prefix) => new PageResult<string>(LiveSecrets()
    .Select(s => s.Key)
    .Where(path => prefix is null || path == prefix || path.StartsWith(prefix + "/", StringComparison.Ordinal))
    .Order(StringComparer.Ordinal)));
app.MapGet("/v1/secret-versions/{**path}", (string path) => secrets.TryGetValue(path, out var secret)
    ? new PageResult<int>(secret.Versions.Select(v => v.Version))
    : Error(404, "secret_not_found"));
app.MapGet("/v1/recent-secrets", (int? limit) => Results.Ok(LiveSecrets()
    .OrderByDescending(s => s.Value.LastWrite)
    .Take(limit ?? 10)
    .Select(s => s.Key)));

// PKI
app.MapPost("/v1/pki/ca", (CreateCaRequest body) =>
{
    var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest($"CN={body.CommonName}", key, HashAlgorithmName.SHA256);
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
    var now = DateTimeOffset.UtcNow;
    var certificate = request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(body.ValidityDays));
    var ca = new CertificateAuthority(
        new CertificateAuthorityResponse(Guid.NewGuid(), body.CommonName, certificate.NotAfter.ToUniversalTime()),
        certificate);
    cas.Add(ca);
    Audit("pki.ca.create", ca.Info.Id);
    return Results.Ok(new CreateCaResponse(ca.Info.Id, body.CommonName, certificate.ExportCertificatePem(), ca.Info.NotAfter));
});
app.MapGet("/v1/pki/ca", () => new PageResult<CertificateAuthorityResponse>(cas.Select(c => c.Info)));
app.MapDelete("/v1/pki/ca/{id:guid}", (Guid id) =>
{
    if (cas.RemoveAll(c => c.Info.Id == id) == 0)
        return Error(404, "ca_not_found");
    Audit("pki.ca.delete", id);
    return Results.NoContent();
});
app.MapPost("/v1/pki/issue", (IssueCertificateRequest body) =>
{
    var ca = cas.Find(c => c.Info.Id == body.CaId);
    if (ca is null)
        return Error(404, "ca_not_found");
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest($"CN={body.Hostname}", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(body.Hostname);
    request.CertificateExtensions.Add(names.Build());
    var now = DateTimeOffset.UtcNow;
    // A certificate can't outlive the CA that signs it.
    var notAfter = new[] { now.AddDays(body.ValidityDays), ca.Info.NotAfter }.Min();
    var serial = RandomNumberGenerator.GetBytes(16);
    serial[0] &= 0x7F; // serial numbers are positive
    using var certificate = request.Create(ca.Certificate, now, notAfter, serial);
    var summary = new CertificateSummary(
        Guid.NewGuid(), ca.Info.Id, body.Hostname, certificate.SerialNumber, certificate.NotAfter.ToUniversalTime(), false, null);
    certificates.Add(summary);
    Audit("pki.certificate.issue", summary.Id);
    return Results.Ok(new IssueCertificateResponse(
        summary.Id, summary.SerialNumber, certificate.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem(), summary.NotAfter));
});
app.MapGet("/v1/pki/certificates", (string? hostname, bool? revoked, int? expiringInDays) => new PageResult<CertificateSummary>(certificates
    .Where(c => hostname is null || string.Equals(c.Hostname, hostname, StringComparison.OrdinalIgnoreCase))
    .Where(c => revoked is null || c.Revoked == revoked)
    .Where(c => expiringInDays is null || Expiring(c, expiringInDays.Value))));
app.MapPost("/v1/pki/certificates/{id:guid}/revoke", (Guid id, RevokeCertificateRequest body) =>
{
    var index = certificates.FindIndex(c => c.Id == id);
    if (index < 0)
        return Error(404, "certificate_not_found");
    if (certificates[index].Revoked)
        return Error(409, "certificate_already_revoked");
    certificates[index] = certificates[index] with { Revoked = true, RevocationReason = body.Reason };
    Audit("pki.certificate.revoke", id);
    return Results.NoContent();
});

// Audit and dashboard
app.MapGet("/v1/audit", (string? action, DateTimeOffset? from, DateTimeOffset? to) => new PageResult<AuditEntryResponse>(audit
    .Where(e => action is null || e.Action == action)
    .Where(e => from is null || e.Timestamp >= from)
    .Where(e => to is null || e.Timestamp <= to)));
app.MapGet("/v1/dashboard", () => Results.Ok(new DashboardSnapshot(
    LiveSecrets().Count(),
    cas.Count,
    certificates.Count,
    certificates.Count(c => !c.Revoked && Expiring(c, 30)),
    LiveKeys().Count(),
    tenants.Count)));

// API keys
ApiKeyCreatedResponse Created(ApiKey key) => new(key.Info.Id, key.Info.Name, key.Secret, key.Info.Scopes, key.Info.CreatedAt);
ApiKey? LiveKey(Guid id) => LiveKeys().FirstOrDefault(k => k.Info.Id == id);
app.MapPost("/v1/api-keys", (CreateApiKeyRequest body) =>
{
    if (body.Scopes.Any(scope => !scopes.ContainsKey(scope)))
        return Error(400, "scope_not_grantable");
    var key = new ApiKey(new ApiKeyResponse(Guid.NewGuid(), body.Name, body.Scopes, DateTimeOffset.UtcNow));
    apiKeys.Add(key);
    Audit("apikey.create", key.Info.Id);
    return Results.Ok(Created(key));
});
app.MapGet("/v1/api-keys", () => new PageResult<ApiKeyResponse>(LiveKeys().Select(k => k.Info)));
app.MapGet("/v1/api-keys/scopes", () => Results.Ok(scopes.Select(s => new ApiScopeResponse(s.Key, s.Value))));
app.MapGet("/v1/api-keys/identity", ([FromHeader(Name = HiVaultClientConstants.API_KEY_HEADER_NAME)] string? apiKey)
    => LiveKeys().FirstOrDefault(k => k.Secret == apiKey) is { } key
        ? Results.Ok(new ApiKeyIdentityResponse(key.Info.Id, key.Info.Name, key.Info.Scopes))
        : Error(401, "invalid_api_key"));
app.MapDelete("/v1/api-keys/{id:guid}", (Guid id) =>
{
    if (LiveKey(id) is not { } key)
        return Error(404, "api_key_not_found");
    key.Revoked = true;
    Audit("apikey.revoke", id);
    return Results.NoContent();
});
app.MapPost("/v1/api-keys/{id:guid}/rotate", (Guid id) =>
{
    if (LiveKey(id) is not { } key)
        return Error(404, "api_key_not_found");
    key.Secret = ApiKey.NewSecret();
    Audit("apikey.rotate", id);
    return Results.Ok(Created(key));
});

// Tenants, first setup and registration
int TenantIndex(Guid id) => tenants.FindIndex(t => t.Id == id);
IResult WithTenant(Guid id, Func<TenantResponse, IResult> found)
    => TenantIndex(id) is var index and >= 0 ? found(tenants[index]) : Error(404, "tenant_not_found");
IResult AddTenant(string name, TenantPlan plan, string status, string action)
{
    var tenant = new TenantResponse(Guid.NewGuid(), name, plan, status, DateTimeOffset.UtcNow);
    tenants.Add(tenant);
    Audit(action, tenant.Id);
    return Results.Ok(tenant);
}
app.MapPost("/admin/tenants", (CreateTenantRequest body)
    => tenants.Any(t => string.Equals(t.Name, body.Name, StringComparison.OrdinalIgnoreCase))
        ? Error(409, "tenant_name_taken")
        : AddTenant(body.Name, body.Plan, "active", "tenant.create"));
app.MapGet("/admin/tenants", () => new PageResult<TenantResponse>(tenants));
app.MapGet("/admin/tenants/{id:guid}", (Guid id) => WithTenant(id, Results.Ok));
app.MapGet("/admin/tenants/{id:guid}/status", (Guid id) => WithTenant(id, t => Results.Ok(new TenantStatusResponse(id, t.Status))));
app.MapGet("/admin/tenants/{id:guid}/plan-summary", (Guid id) => WithTenant(id, t => Results.Ok(new TenantPlanSummary(
    id, t.Plan, planLimits[t.Plan].Secrets, LiveSecrets().Count(), planLimits[t.Plan].ApiKeys, LiveKeys().Count()))));
app.MapPatch("/admin/tenants/{id:guid}/plan", (Guid id, UpdateTenantPlanRequest body) => WithTenant(id, t =>
{
    tenants[TenantIndex(id)] = t = t with { Plan = body.Plan };
    Audit("tenant.plan.update", id);
    return Results.Ok(t);
}));
// No billing here: a refresh leaves the plan as it is.
app.MapPost("/admin/tenants/{id:guid}/plan/refresh", (Guid id) => WithTenant(id, _ =>
{
    Audit("tenant.plan.refresh", id);
    return Results.NoContent();
}));
app.MapPost("/admin/tenants/bootstrap", ([FromHeader(Name = BOOTSTRAP_HEADER)] string? token, CreateTenantRequest body)
    => !Matches(token, bootstrapToken) ? Error(401, "invalid_bootstrap_token")
        : tenants.Count > 0 ? Error(409, "tenant_exists")
        : AddTenant(body.Name, body.Plan, "active", "tenant.bootstrap"));
app.MapGet("/admin/tenants/bootstrap/tenant", ([FromHeader(Name = BOOTSTRAP_HEADER)] string? token)
    => !Matches(token, bootstrapToken) ? Error(401, "invalid_bootstrap_token")
        : tenants.Count == 0 ? Error(404, "tenant_not_found")
        : Results.Ok(tenants[0]));
app.MapGet("/admin/tenants/bootstrap/status", ([FromHeader(Name = BOOTSTRAP_HEADER)] string? token)
    => Matches(token, bootstrapToken) ? Results.Ok(tenants.Count > 0) : Error(401, "invalid_bootstrap_token"));
app.MapPost("/internal/registrations/tenants", ([FromHeader(Name = REGISTRATION_HEADER)] string? token, InternalRegistrationTenantRequest body)
    => Matches(token, registrationToken)
        ? AddTenant(body.Name, body.Plan, "pending", "registration.create")
        : Error(401, "invalid_registration_token"));
app.MapPost("/internal/registrations/tenants/{id:guid}/activate", ([FromHeader(Name = REGISTRATION_HEADER)] string? token, Guid id)
    => !Matches(token, registrationToken) ? Error(401, "invalid_registration_token") : WithTenant(id, t =>
    {
        tenants[TenantIndex(id)] = t with { Status = "active" };
        Audit("registration.activate", id);
        return Results.NoContent();
    }));
app.MapDelete("/internal/registrations/tenants/{id:guid}", ([FromHeader(Name = REGISTRATION_HEADER)] string? token, Guid id) =>
{
    if (!Matches(token, registrationToken))
        return Error(401, "invalid_registration_token");
    if (tenants.RemoveAll(t => t.Id == id && t.Status == "pending") == 0)
        return Error(404, "pending_tenant_not_found");
    Audit("registration.delete", id);
    return Results.NoContent();
});

app.Run();

sealed class Secret
{
    public List<SecretReadResponse> Versions { get; } = [];
    public bool Deleted { get; set; }
    public long LastWrite { get; set; }
}

sealed record CertificateAuthority(CertificateAuthorityResponse Info, X509Certificate2 Certificate);

sealed class ApiKey(ApiKeyResponse info)
{
    public ApiKeyResponse Info { get; } = info;
    public string Secret { get; set; } = NewSecret();
    public bool Revoked { get; set; }

    public static string NewSecret() => "hv_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
}

/// <summary>An error body and the X-Correlation-ID header, carrying the same ID.</summary>
sealed record ErrorResult(int Status, string Code) : IResult
{
    public Task ExecuteAsync(HttpContext context)
    {
        context.Response.Headers["X-Correlation-ID"] = context.TraceIdentifier;
        var body = new HiVaultErrorResponse(Code, context.TraceIdentifier, null, null, null, null);
        return Results.Json(body, statusCode: Status).ExecuteAsync(context);
    }
}

/// <summary>One page by pageSize and continuationToken; the token is the next offset while more remain.</summary>
sealed record PageResult<T>(IEnumerable<T> Items) : IResult
{
    public Task ExecuteAsync(HttpContext context)
    {
        var query = context.Request.Query;
        var size = int.TryParse(query["pageSize"], out var pageSize) && pageSize > 0 ? pageSize : 100;
        var offset = int.TryParse(query["continuationToken"], out var token) && token > 0 ? token : 0;
        var items = Items.ToList();
        if (offset + size < items.Count)
            context.Response.Headers["X-Continuation-Token"] = (offset + size).ToString(CultureInfo.InvariantCulture);
        return Results.Json(items.Skip(offset).Take(size)).ExecuteAsync(context);
    }
}
