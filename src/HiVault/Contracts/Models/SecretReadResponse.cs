/*
 * One version of a secret: path, version number, value and creation time.
 */
namespace HiVault.Contracts.Models;

public sealed record SecretReadResponse(string Path, int Version, string Value, DateTimeOffset CreatedAt);
