using System.Net;

namespace HiVault.Api.Client.Exceptions;

public sealed class HiVaultRateLimitedException(string? correlationId, string? errorCode, TimeSpan? retryAfter)
    : HiVaultApiException(HttpStatusCode.TooManyRequests, correlationId, errorCode)
{
    /// <summary>From the Retry-After header; null when the API sent none.</summary>
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
