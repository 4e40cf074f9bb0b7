using System.Net;

namespace HiVault.Api.Client.Exceptions;

/// <summary>
/// A non-success status, with the correlation ID and error code the API sent with it.
/// </summary>
public class HiVaultApiException(HttpStatusCode statusCode, string? correlationId, string? errorCode)
    : HiVaultException($"hiVault API returned {(int)statusCode} ({errorCode ?? "no error code"}); correlation ID {correlationId ?? "none"}.")
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public string? CorrelationId { get; } = correlationId;
    public string? ErrorCode { get; } = errorCode;
}
