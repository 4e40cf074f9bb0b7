/*
 * One audit log entry: when, which action, and on what target.
 */
namespace HiVault.Contracts.Models;

public sealed record AuditEntryResponse(Guid Id, DateTimeOffset Timestamp, string Action, string Target);
