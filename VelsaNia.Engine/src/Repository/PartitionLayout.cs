using System.Text.Json.Serialization;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// One partition, recorded exactly as its table recorded it.
/// </summary>
/// <param name="Offset">Where its partition starts, in bytes from the beginning of the disk.</param>
/// <param name="Length">Its length, in bytes.</param>
/// <param name="Role"><see cref="PartitionRole"/>'s name.</param>
/// <param name="TypeId">Raw type identifier: the GPT type GUID in braces, or the MBR type as <c>0xNN</c>.</param>
/// <param name="PartitionId">The partition's own GUID, when the table gives it one.</param>
/// <param name="Name">
/// The table's own name for the partition, when it has one.</param>
public sealed record PartitionLayout(
    [property: JsonPropertyName("number")] int Number,
    [property: JsonPropertyName("offset")] long Offset,
    [property: JsonPropertyName("length")] long Length,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("typeId")] string TypeId,
    [property: JsonPropertyName("partitionId")] Guid? PartitionId,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("bootable")] bool IsBootable,
    [property: JsonPropertyName("attributes")] ulong Attributes = 0);
