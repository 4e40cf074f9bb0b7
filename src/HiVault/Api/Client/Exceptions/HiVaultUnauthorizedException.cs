/*
 * A 401 Unauthorized status, keeping the correlation ID and the API's error code.
 */
using System.Net;

namespace HiVault.Api.Client.Exceptions;

public sealed class HiVaultUnauthorizedException(string? correlationId, string? errorCode)
    : HiVaultApiException(HttpStatusCode.Unauthorized, correlationId, errorCode);
