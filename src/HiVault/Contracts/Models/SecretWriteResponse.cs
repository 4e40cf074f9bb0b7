/*
 * The path written and the version number that write produced.
 */
namespace HiVault.Contracts.Models;

public sealed record SecretWriteResponse(string Path, int Version);
