/*
 * Positional records carry the inputs and outputs of building asset intake: a source model
 * request, a staging request that wraps an inspection result, and the results of staging and
 * preparation.
 */
namespace Genesis.Validator.Core;

public sealed record BuildingAssetIntakeRequest(
    string SourceModelPath,
    string LogicalId,
    string DisplayName,
    BuildingAccessMode AccessMode);

public sealed record BuildingCandidateStagingRequest(
    BuildingAssetInspectionResult Inspection,
    string StyleId,
    string ManagedCandidatesRoot);

/// <summary>
/// Records compare by value, but the list members compare by reference, so equal contents in
/// separate lists are not equal.
/// </summary>
public sealed record BuildingCandidateStagingResult(
    bool Passed,
    string CandidateId,
    string CandidateDirectory,
    string ManifestPath,
    string State,
    IReadOnlyList<string> ManagedFiles,
    IReadOnlyList<BuildingAssetInspectionIssue> Issues);

public sealed record BuildingCandidateSboxPreparationResult(
    bool Passed,
    string CandidateId,
    string State,
    string ManifestPath,
    string ModelResource,
    IReadOnlyList<BuildingAssetInspectionIssue> Issues);
