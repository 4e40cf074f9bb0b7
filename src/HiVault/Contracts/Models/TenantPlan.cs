using System.Text.Json.Serialization;

namespace HiVault.Contracts.Models;

/// <summary>
/// Travels as its name.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TenantPlan>))]
public enum TenantPlan
{
    Free,
    Pro,
    Enterprise,
}
