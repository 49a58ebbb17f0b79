using System.Text.Json;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// Validation target for a managed building package.
///
/// <para>Holds the building id, package version, package SHA-256, the identity
/// of the primary prefab and the preview descriptor.</para>
/// </summary>
public sealed record ManagedPackageValidationTarget(
    string BuildingId,
    string PackageVersion,
    string PackageSha256,
    ValidationSessionFileIdentity PrimaryPrefab,
    ManagedPackagePreviewDescriptor Preview);
