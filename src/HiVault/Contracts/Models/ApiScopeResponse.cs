/*
 * One scope a key can be granted, with its description.
 */
namespace HiVault.Contracts.Models;

public sealed record ApiScopeResponse(string Name, string Description);
