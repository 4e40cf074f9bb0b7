// Uses the library as a caller would: usage: [base address] [API key to authenticate]
using HiVault.Api.Client;
using HiVault.Api.Client.Clients;
using HiVault.Api.Client.Exceptions;
using HiVault.Contracts.Models;
using Microsoft.Extensions.DependencyInjection;

// With no arguments this targets the local default address, and no ApiKey is set, so the shared
// HttpClient sends no key header on any call.
var services = new ServiceCollection();
services.AddHiVaultClient(options => options.BaseAddress = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/"));
using var provider = services.BuildServiceProvider();
var secrets = provider.GetRequiredService<IHiVaultSecretsClient>();
var pki = provider.GetRequiredService<IHiVaultPkiClient>();
var identity = provider.GetRequiredService<IHiVaultApiKeyIdentityClient>();

// Writing the same path twice adds a version instead of a second secret, so first and second share
// a path but differ in Version.
var first = await secrets.WriteAsync("example/db/password", new WriteSecretRequest("first-password"));
var second = await secrets.WriteAsync("example/db/password", new WriteSecretRequest("second-password"));
var other = await secrets.WriteAsync("example/api/token", new WriteSecretRequest("api-token"));
Console.WriteLine($"wrote {first.Path} v{first.Version}, v{second.Version} and {other.Path} v{other.Version}");

var latest = await secrets.ReadAsync("example/db/password");
// Passing first.Version reads that older value back even though a newer version now exists.
var original = await secrets.ReadAsync("example/db/password", first.Version);
Console.WriteLine($"read latest: v{latest?.Version} = {latest?.Value}");
Console.WriteLine($"read v{original?.Version} = {original?.Value}");
Console.WriteLine($"listed under example: {string.Join(", ", await secrets.ListAsync("example"))}");
Console.WriteLine($"versions of {first.Path}: {string.Join(", ", await secrets.ListVersionsAsync(first.Path))}");
Console.WriteLine($"recent: {string.Join(", ", await secrets.GetRecentAsync(5))}");
// The ?? turns a null read result into the text null for printing.
Console.WriteLine($"read example/missing: {(await secrets.ReadAsync("example/missing"))?.Value ?? "null"}");

Console.WriteLine($"certificate authorities: {(await pki.ListCasAsync()).Count}");
Console.WriteLine($"certificates expiring in 30 days: {(await pki.GetExpiringAsync()).Count}");

// This key is sent only on the identity call, in place of any key configured on the client.
var apiKey = args.Length > 1 ? args[1] : "hv_unknown";
try
{
    var key = await identity.AuthenticateAsync(apiKey);
    Console.WriteLine($"key {key.KeyId} ({key.Name}) has scopes: {string.Join(", ", key.Scopes)}");
}
catch (HiVaultApiException ex)
{
    // Only status errors land here; timeout and protocol errors derive from HiVaultException
    // alone, so they pass through uncaught.
    Console.WriteLine($"key refused: {(int)ex.StatusCode} {ex.StatusCode} ({ex.ErrorCode})");
}
