namespace HiVault.Api.Client.Exceptions;

/// <summary>
/// Base of every error the HiVault clients raise, so callers can catch one type.
/// </summary>
public class HiVaultException(string message, Exception? innerException = null) : Exception(message, innerException);
