// Stand-in for the Genesis Building Contracts product, which cannot be had here: only the catalog
// members the Validator calls.
namespace Genesis.BuildingContracts;

public enum BuildingCatalogOrigin
{
    ValidatorV2,
    FrameworkImporter,
}

public enum BuildingCatalogLifecycleState
{
    Draft,
    Registered,
    Preparing,
    ReadyForValidation,
    Validating,
    Validated,
    Failed,
    Imported,
    ValidationReady,
    ValidationPending,
    Approved,
    Unassigned,
    Inactive,
    Active,
    Archived,
}

/// <summary>One building known to a library catalog; the report hash is null until a report is bound.</summary>
public sealed record BuildingCatalogEntry(
    string BuildingId,
    string DisplayName,
    string PackageVersion,
    string PackageSha256,
    IReadOnlyList<string> ProfileIds,
    BuildingCatalogLifecycleState Lifecycle,
    BuildingCatalogOrigin Origin,
    string? ValidationReportSha256 = null);

public sealed record BuildingCatalogSnapshot(IReadOnlyList<BuildingCatalogEntry> Buildings);
