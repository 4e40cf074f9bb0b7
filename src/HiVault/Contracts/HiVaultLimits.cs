/*
 * Turns an optional limit from HiVaultClientOptions into the value in use, with each public method
 * passing its option's name and default to one shared switch. For example, ResolveMaxPages(null)
 * gives 100, ResolveMaxPages(0) gives 0, and ResolveMaxPages(-1) throws, naming MaxPages.
 */
namespace HiVault.Contracts;

/// <summary>
/// Resolves the optional limits: null gives the default, 0 stays 0 (check off), negative throws.
/// </summary>
public static class HiVaultLimits
{
    private const int DEFAULT_MAX_RESPONSE_KB = 1024;
    private const int DEFAULT_MAX_PAGES = 100;
    private const int DEFAULT_MAX_ITEMS = 10_000;

    public static int ResolveMaxResponseKb(int? value) => Resolve(value, DEFAULT_MAX_RESPONSE_KB, "MaxResponseKb");

    public static int ResolveMaxPages(int? value) => Resolve(value, DEFAULT_MAX_PAGES, "MaxPages");

    public static int ResolveMaxItems(int? value) => Resolve(value, DEFAULT_MAX_ITEMS, "MaxItems");

    private static int Resolve(int? value, int defaultValue, string name) => value switch
    {
        null => defaultValue,
        < 0 => throw new ArgumentOutOfRangeException(name, value, "A limit must be 0 (off) or more."),
        _ => value.Value,
    };
}
