namespace HiVault.Contracts;

public static class SecretPathRules
{
    /// <summary>
    /// Trims white space and surrounding '/'; null when nothing is left, so the listing is unfiltered.
    /// </summary>
    public static string? NormalizeOptionalPrefix(string? prefix)
    {
        var trimmed = prefix?.Trim().Trim('/');
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }
}
