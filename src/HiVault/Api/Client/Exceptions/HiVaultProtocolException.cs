namespace HiVault.Api.Client.Exceptions;

/// <summary>
/// A response that breaks the wire rules: an empty or unreadable body, or a looping listing.
/// </summary>
public sealed class HiVaultProtocolException(string message, Exception? innerException = null)
    : HiVaultException(message, innerException);
