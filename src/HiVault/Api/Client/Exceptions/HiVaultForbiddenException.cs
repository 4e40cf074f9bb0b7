/*
 * A 403 status; not sealed, since the plan-limit and tenant-suspended errors derive from it.
 */
using System.Net;

namespace HiVault.Api.Client.Exceptions;

public class HiVaultForbiddenException(string? correlationId, string? errorCode)
    : HiVaultApiException(HttpStatusCode.Forbidden, correlationId, errorCode);
