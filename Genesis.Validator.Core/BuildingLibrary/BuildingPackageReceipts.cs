/*
 * Immutable records holding identifiers, SHA-256 strings and managed paths for imported building
 * packages and attached validation reports.
 */
namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// Record equality compares all four strings, so receipts are equal only when every field matches.
/// </summary>
public sealed record BuildingPackageImportReceipt(
    string BuildingId,
    string PackageVersion,
    string PackageSha256,
    string ManagedPackagePath);

public sealed record BuildingValidationAttachmentReceipt(
    string BuildingId,
    string PackageSha256,
    string ValidationReportSha256,
    string ManagedReportPath);
