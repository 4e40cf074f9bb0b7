/*
 * A response body over the byte limit; MaximumBytes holds that limit, in bytes.
 */
namespace HiVault.Api.Client.Exceptions;

public sealed class HiVaultResponseTooLargeException(long maximumBytes)
    : HiVaultException($"hiVault API response is larger than {maximumBytes} bytes.")
{
    public long MaximumBytes { get; } = maximumBytes;
}
