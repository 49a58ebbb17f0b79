// Stand-in for the Genesis Building Contracts product, which cannot be had here: the building
// package manifest (building-package.json) as the Validator reads it.
namespace Genesis.BuildingContracts;

public enum BuildingPackageAccessMode
{
    NonEnterable,
    EnterableReserved,
}

public enum BuildingPackageResourceKind
{
    Prefab,
    Model,
    Material,
    Texture,
    Metadata,
}

/// <summary>A payload file the manifest binds by relative path, SHA-256 and byte length.</summary>
public sealed record BuildingPackageResource(
    string Path,
    BuildingPackageResourceKind Kind,
    string Sha256,
    long ByteLength);

public sealed record BuildingPackagePoint(double X, double Y, double Z);

public sealed record BuildingPackageMeasurements(
    string Unit,
    double Width,
    double Depth,
    double Height,
    double GroundOffset,
    BuildingPackagePoint EntranceAnchor,
    string EntranceFacing,
    string MeasurementBasis);

public sealed record BuildingPackage(
    int SchemaVersion,
    string BuildingId,
    string PackageVersion,
    string DisplayName,
    string GenreId,
    IReadOnlyList<string> CompatibleProfileIds,
    BuildingPackageAccessMode AccessMode,
    string PrimaryPrefab,
    double PlayerReferenceHeight,
    BuildingPackageMeasurements Measurements,
    IReadOnlyList<BuildingPackageResource> Resources);

/// <summary>One file found in a package folder; Text is set for metadata resources only.</summary>
public sealed record BuildingPackagePayloadEntry(
    string Path,
    string Sha256,
    long ByteLength,
    string? Text);
