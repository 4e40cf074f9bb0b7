/*
 * A 409 Conflict status, keeping the API's correlation ID and error code.
 */
using System.Net;

namespace HiVault.Api.Client.Exceptions;

public sealed class HiVaultConflictException(string? correlationId, string? errorCode)
    : HiVaultApiException(HttpStatusCode.Conflict, correlationId, errorCode);
