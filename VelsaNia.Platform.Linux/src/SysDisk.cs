/*
 * Immutable record describing one disk: identity, device, size, sector size, model, serial, flags
 * and bus type.
 */
using VelsaNia.Engine.Volumes;
namespace VelsaNia.Platform.Linux;

/// <summary>
/// Positional record, so two instances compare equal when all ten fields match.
/// </summary>
internal sealed record SysDisk(
    int Number,
    string Name,
    string Device,
    long SizeBytes,
    int BytesPerSector,
    string Model,
    string SerialNumber,
    bool IsRemovable,
    bool IsReadOnly,
    StorageBusType BusType);
