namespace Genesis.Validator.App;

/// <summary>
/// Minimal row for Your Buildings.
/// </summary>
public sealed record BuildingRegistryRow(
    string Id,
    string DisplayName,
    string StyleId,
    string AccessMode,
    string Status);
