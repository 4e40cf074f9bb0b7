/*
 * Shared string constants for the API's request header names and the client name, so every caller
 * uses one spelling.
 */
namespace HiVault.Api.Client;

public static class HiVaultClientConstants
{
    public const string API_KEY_HEADER_NAME = "X-API-Key";
    public const string ACTING_USER_HEADER_NAME = "X-Acting-User";
    public const string TENANT_ID_HEADER_NAME = "X-HiVault-Tenant-Id";
    public const string CLIENT_NAME = "HiVault";
}
