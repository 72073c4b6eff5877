using System.Text.Json.Serialization;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Der unter einem Wiederherstellungsschlüssel gewickelte Repository-Schlüssel
/// samt Salt.
///
/// Das Salt liegt im Klartext in der Hülle selbst; es verrät nichts über den
/// Schlüssel.
/// </summary>
public sealed record RecoveryEnvelope(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("salt")] string Salt,
    [property: JsonPropertyName("wrappedKey")] string WrappedKey,
    [property: JsonPropertyName("label")] string? Label = null,
    [property: JsonPropertyName("created")] DateTimeOffset Created = default);
