/*
 * A 403 whose error code is always "tenant_suspended", with the correlation ID.
 */
namespace HiVault.Api.Client.Exceptions;

public sealed class HiVaultTenantSuspendedException(string? correlationId)
    : HiVaultForbiddenException(correlationId, "tenant_suspended");
