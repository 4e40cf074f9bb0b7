namespace HiVault.Contracts;

/// <summary>
/// Settings for AddHiVaultClient. Null limits take the defaults of HiVaultLimits; 0 turns a check off.
/// </summary>
public sealed class HiVaultClientOptions
{
    public Uri? BaseAddress { get; set; }
    public string? ApiKey { get; set; }
    /// <summary>Only the tenants client's First Setup calls send it.</summary>
    public string? BootstrapToken { get; set; }
    public int? MaxResponseKb { get; set; }
    public int? MaxPages { get; set; }
    public int? MaxItems { get; set; }
}
