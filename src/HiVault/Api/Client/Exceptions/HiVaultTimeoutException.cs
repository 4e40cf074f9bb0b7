namespace HiVault.Api.Client.Exceptions;

/// <summary>
/// The HttpClient timeout ran out; a caller's own cancellation is not turned into this.
/// </summary>
public sealed class HiVaultTimeoutException(Exception innerException)
    : HiVaultException("hiVault API request timed out.", innerException);
