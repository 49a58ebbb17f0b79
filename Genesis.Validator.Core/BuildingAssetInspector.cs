/*
 * Holds the result of inspecting one building model: the source file's path, format, size and
 * SHA-256 hash, lists of texture evidence, and issues graded by severity.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Genesis.Validator.Core;

public sealed record BuildingAssetInspectionResult(
    string LogicalId,
    string DisplayName,
    BuildingAccessMode AccessMode,
    string SourceModelPath,
    string SourceFormat,
    long SourceBytes,
    string SourceSha256,
    IReadOnlyList<string> CandidateTextureFiles,
    IReadOnlyList<string> ReferencedTextureFiles,
    IReadOnlyList<EmbeddedTextureEvidence> EmbeddedTextures,
    IReadOnlyList<string> UnmatchedCandidateTextureFiles,
    IReadOnlyList<string> TextureChannels,
    IReadOnlyList<BuildingAssetInspectionIssue> Issues)
{
    /// <summary>
    /// Only Error issues fail the inspection; other severities never do, and an empty issue list
    /// passes.
    /// </summary>
    public bool Passed => Issues.All(issue => issue.Severity != BuildingAssetInspectionSeverity.Error);
}

public sealed record BuildingAssetInspectionIssue(
    string Code,
    BuildingAssetInspectionSeverity Severity,
    string Message);
