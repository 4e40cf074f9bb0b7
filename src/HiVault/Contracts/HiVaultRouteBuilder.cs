namespace HiVault.Contracts;

/// <summary>
/// Request paths from the root. Ids are written with format "D".
/// </summary>
public static class HiVaultRouteBuilder
{
    public static string Absolute(string relative) => "/" + relative;

    public static string SecretValue(string path) => "/v1/secrets/" + EscapePath(path);

    public static string SecretVersions(string path) => "/v1/secret-versions/" + EscapePath(path);

    public static string Tenant(Guid id) => $"/admin/tenants/{id:D}";

    public static string TenantStatus(Guid id) => Tenant(id) + "/status";

    public static string TenantPlanSummary(Guid id) => Tenant(id) + "/plan-summary";

    public static string TenantPlan(Guid id) => Tenant(id) + "/plan";

    public static string RefreshTenantPlan(Guid id) => TenantPlan(id) + "/refresh";

    public static string CertificateAuthority(Guid id) => $"/v1/pki/ca/{id:D}";

    public static string RevokeCertificate(Guid id) => $"/v1/pki/certificates/{id:D}/revoke";

    public static string ApiKey(Guid id) => $"/v1/api-keys/{id:D}";

    public static string RotateApiKey(Guid id) => ApiKey(id) + "/rotate";

    // Each segment is escaped on its own, so the '/' between segments stays a separator.
    private static string EscapePath(string path)
        => string.Join('/', path.Trim('/').Split('/').Select(Uri.EscapeDataString));
}
