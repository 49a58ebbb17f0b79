/*
 * Copies an inspected FBX model and its candidate texture files into a new folder under a managed
 * candidates root. It records them in a candidate.json manifest and points an
 * active-candidate.json file, one level above that root, at the new candidate. Stage first rejects
 * failing inspections, malformed style or building IDs, bad roots and sources whose SHA-256 no
 * longer matches the inspection, and returns a failed result listing error issues. Files are
 * assembled in a hidden temporary directory that is moved into place only after every copy is
 * hash-checked and the manifest is written. Staging the same ID and source hash again reports
 * AlreadyStaged and only rewrites the pointer.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Genesis.Validator.Core;

namespace Genesis.Validator.Intake;

public static partial class BuildingCandidateStager
{
    /// <summary>
    /// Used by WriteJsonAtomic for both the manifest and the pointer, so both get camelCase names,
    /// indentation and enums written as strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    public static BuildingCandidateStagingResult Stage(BuildingCandidateStagingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Inspection);

        var inspection = request.Inspection;
        var issues = new List<BuildingAssetInspectionIssue>();
        // A null style becomes empty, which fails the pattern check below, so it yields
        // STAGE_STYLE_ID_INVALID rather than an exception.
        var styleId = (request.StyleId ?? string.Empty).Trim();
        var id = inspection.LogicalId;
        // All three checks run before any return, so the caller sees every validation error at
        // once. Example: style "brick-row" accepts ID "brick-row.house_a" but rejects
        // "brick-rowhouse_a", because the dot is required.
        if (!inspection.Passed) issues.Add(Error("STAGE_INSPECTION_REQUIRED", "Asset staging requires a passing source inspection."));
        if (!StyleIdPattern().IsMatch(styleId)) issues.Add(Error("STAGE_STYLE_ID_INVALID", "Style ID must use lowercase letters or digits separated by hyphens."));
        if (!id.StartsWith(styleId + ".", StringComparison.Ordinal)) issues.Add(Error("STAGE_ID_STYLE_MISMATCH", "Building ID must begin with its selected style followed by '.'."));

        string fullRoot;
        try { fullRoot = Path.GetFullPath(request.ManagedCandidatesRoot); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            issues.Add(Error("STAGE_ROOT_INVALID", "Managed candidate root is invalid: " + exception.Message));
            return Failed(id, issues);
        }
        // Reached only when a check above failed; nothing on disk has been touched yet.
        if (issues.Count > 0) return Failed(id, issues);

        if (!File.Exists(inspection.SourceModelPath))
        {
            issues.Add(Error("STAGE_SOURCE_MISSING", "The inspected FBX no longer exists."));
            return Failed(id, issues);
        }
        // Rehashing catches edits made between inspection and staging. The ordinal comparison
        // matches only if the inspection stored the same uppercase hex form that HashFile
        // produces.
        if (!string.Equals(HashFile(inspection.SourceModelPath), inspection.SourceSha256, StringComparison.Ordinal))
        {
            issues.Add(Error("STAGE_SOURCE_CHANGED", "The FBX changed after inspection; inspect it again before staging."));
            return Failed(id, issues);
        }

        // Example: "brick-row.house_a" becomes folder "brick-row-house-a".
        var folderName = CandidateFolderName(id);
        var destination = Path.GetFullPath(Path.Combine(fullRoot, folderName));
        // The appended separator stops a sibling such as "candidates-old" from passing the prefix
        // test for root "candidates".
        var rootPrefix = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!destination.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            issues.Add(Error("STAGE_DESTINATION_ESCAPE", "Candidate destination escapes the managed candidate root."));
            return Failed(id, issues);
        }

        var manifestPath = Path.Combine(destination, "candidate.json");
        // An existing folder counts as an earlier staging. The same id and source hash makes the
        // call idempotent; anything else is a conflict, and nothing is overwritten.
        if (Directory.Exists(destination))
        {
            if (TryReadExistingIdentity(manifestPath, id, inspection.SourceSha256, out var conflict))
            {
                if (!TryWriteActivePointer(fullRoot, id, folderName, out var pointerConflict))
                {
                    issues.Add(Error("STAGE_ACTIVE_POINTER_FAILED", pointerConflict));
                    return Failed(id, issues, destination, manifestPath);
                }
                return new BuildingCandidateStagingResult(true, id, destination, manifestPath, "AlreadyStaged", EnumerateManagedFiles(destination), issues);
            }
            issues.Add(Error("STAGE_DESTINATION_CONFLICT", conflict));
            return Failed(id, issues, destination, manifestPath);
        }

        // The dot-prefixed name with a random GUID sits inside the root, so the final
        // Directory.Move renames within the same parent, and parallel runs never share a temporary
        // folder.
        var temporaryDirectory = Path.Combine(fullRoot, "." + folderName + ".staging-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(fullRoot);
            Directory.CreateDirectory(temporaryDirectory);
            var stagedSource = Path.Combine(temporaryDirectory, "source.fbx");
            // The copy is checked against the inspected hash, so a source changed during copying
            // aborts with an IOException.
            CopyAndVerify(inspection.SourceModelPath, stagedSource, inspection.SourceSha256);

            var sourceDirectory = Path.GetDirectoryName(inspection.SourceModelPath)!;
            var evidenceDirectory = Path.Combine(temporaryDirectory, "texture-evidence");
            var textures = new List<StagedTexture>();
            // Texture paths are relative to the FBX folder, and names come from list position.
            // Example: a third entry "Wall.PNG" becomes texture-evidence/texture-003.png. The
            // evidence folder exists only if there is at least one texture.
            for (var index = 0; index < inspection.CandidateTextureFiles.Count; index++)
            {
                var relative = inspection.CandidateTextureFiles[index];
                var source = Path.Combine(sourceDirectory, relative);
                if (!File.Exists(source)) throw new IOException("Inspected texture is missing: " + relative);
                Directory.CreateDirectory(evidenceDirectory);
                var extension = Path.GetExtension(relative).ToLowerInvariant();
                var targetName = $"texture-{index + 1:000}{extension}";
                var managedPath = "texture-evidence/" + targetName;
                var target = Path.Combine(temporaryDirectory, managedPath.Replace('/', Path.DirectorySeparatorChar));
                // Texture hashes are taken from the source just before copying, so the check
                // proves the copy is faithful, not that the file is unchanged since inspection.
                var hash = HashFile(source);
                CopyAndVerify(source, target, hash);
                textures.Add(new StagedTexture(relative, managedPath, hash));
            }

            var manifest = new CandidateManifest(
                1,
                id,
                styleId,
                inspection.DisplayName,
                inspection.AccessMode,
                "Staged",
                "source.fbx",
                inspection.SourceSha256,
                textures,
                new SboxPreparation("Pending", null, "PrepareSboxPreview"));
            // The manifest is written inside the temporary folder, so the move publishes the files
            // and the manifest together. A move that fails because the destination now exists
            // surfaces as an IOException.
            WriteJsonAtomic(Path.Combine(temporaryDirectory, "candidate.json"), manifest);
            Directory.Move(temporaryDirectory, destination);
            // The pointer is written after the move; if it fails, the staged folder remains in
            // place but the result reports failure.
            if (!TryWriteActivePointer(fullRoot, id, folderName, out var activeConflict))
            {
                issues.Add(Error("STAGE_ACTIVE_POINTER_FAILED", activeConflict));
                return Failed(id, issues, destination, manifestPath);
            }
            return new BuildingCandidateStagingResult(true, id, destination, manifestPath, "Staged", EnumerateManagedFiles(destination), issues);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only IO, access and JSON errors become issues; other exceptions propagate, although
            // the finally block still runs.
            issues.Add(Error("STAGE_WRITE_FAILED", "Candidate staging failed: " + exception.Message));
            return Failed(id, issues, destination, manifestPath);
        }
        finally
        {
            // After a successful move this path no longer exists, so only partial work is deleted.
            if (Directory.Exists(temporaryDirectory)) Directory.Delete(temporaryDirectory, recursive: true);
        }
    }

    /// <summary>
    /// Returns true only when the manifest exists, parses, and its id and sourceSha256 both match
    /// exactly. A missing property raises KeyNotFoundException, which is reported as an invalid
    /// manifest.
    /// </summary>
    private static bool TryReadExistingIdentity(string manifestPath, string id, string sourceSha256, out string issue)
    {
        if (!File.Exists(manifestPath)) { issue = "candidate directory exists without a manifest"; return false; }
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var root = document.RootElement;
            if (root.GetProperty("id").GetString() == id && string.Equals(root.GetProperty("sourceSha256").GetString(), sourceSha256, StringComparison.Ordinal)) { issue = string.Empty; return true; }
            issue = "candidate id '" + id + "' already exists for different or invalid source evidence";
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException)
        {
            issue = "existing candidate manifest is invalid: " + exception.Message;
            return false;
        }
    }

    private static bool TryWriteActivePointer(string managedRoot, string candidateId, string folderName, out string issue)
    {
        // Trailing separators are trimmed so GetParent returns the real parent rather than the
        // root itself. Example: root C:\b\gv\candidates\ gives a pointer at
        // C:\b\gv\active-candidate.json. A filesystem root has no parent and fails here.
        var buildingRoot = Directory.GetParent(managedRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName;
        if (string.IsNullOrWhiteSpace(buildingRoot))
        {
            issue = "managed candidate root has no parent for the active-candidate pointer";
            return false;
        }
        try
        {
            // This overwrites any earlier pointer, so the most recently staged or re-staged
            // candidate becomes active. The manifest path uses a fixed "gv/candidates/" prefix and
            // is not derived from managedRoot.
            WriteJsonAtomic(Path.Combine(buildingRoot, "active-candidate.json"), new ActiveCandidatePointer(1, candidateId, "gv/candidates/" + folderName + "/candidate.json"));
            issue = string.Empty;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            issue = exception.Message;
            return false;
        }
    }

    private static void CopyAndVerify(string source, string destination, string expectedHash)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // With overwrite disabled, an existing target makes the copy throw IOException instead of
        // replacing the file.
        File.Copy(source, destination, overwrite: false);
        if (!string.Equals(HashFile(destination), expectedHash, StringComparison.Ordinal)) throw new IOException("Copied file hash mismatch for " + Path.GetFileName(source));
    }

    /// <summary>
    /// Writes path.tmp, then moves it over the target, so readers see either the old file or the
    /// complete new one. A leftover .tmp is removed if serialization or the move fails. Output is
    /// UTF-8 without a BOM and ends with a newline.
    /// </summary>
    private static void WriteJsonAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        try
        {
            var json = JsonSerializer.Serialize(value, JsonOptions) + Environment.NewLine;
            File.WriteAllText(temporary, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Relative paths with forward slashes, sorted ordinally, give the same list on every platform,
    /// for example candidate.json, source.fbx, texture-evidence/texture-001.png.
    /// </summary>
    private static string[] EnumerateManagedFiles(string directory) => Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
        .Select(path => Path.GetRelativePath(directory, path).Replace('\\', '/'))
        .OrderBy(path => path, StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// Only dots and underscores are replaced; every other character passes through unchanged.
    /// </summary>
    private static string CandidateFolderName(string id) => id.Replace('.', '-').Replace('_', '-');

    /// <summary>
    /// Returns 64 uppercase hex characters. FileShare.Read lets other readers keep the file open
    /// meanwhile.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Failed results carry no file list, and the directory and manifest paths stay empty unless
    /// the destination was already known.
    /// </summary>
    private static BuildingCandidateStagingResult Failed(string id, IReadOnlyList<BuildingAssetInspectionIssue> issues, string directory = "", string manifest = "") =>
        new(false, id, directory, manifest, "Failed", Array.Empty<string>(), issues);

    private static BuildingAssetInspectionIssue Error(string code, string message) => new(code, BuildingAssetInspectionSeverity.Error, message);

    /// <summary>
    /// Accepts lowercase letter-or-digit runs joined by single hyphens: "a-b2" passes, while "-a",
    /// "a--b" and "A" fail.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex StyleIdPattern();


    private static JsonSerializerOptions CreateJsonOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Serialized with camelCase, so Id and SourceSha256 become the "id" and "sourceSha256" keys
    /// that TryReadExistingIdentity reads; renaming them breaks detection of already-staged
    /// candidates.
    /// </summary>
    private sealed record CandidateManifest(
        int SchemaVersion,
        string Id,
        string StyleId,
        string DisplayName,
        BuildingAccessMode AccessMode,
        string Status,
        string SourceFile,
        string SourceSha256,
        IReadOnlyList<StagedTexture> TextureEvidence,
        SboxPreparation SboxPreparation);

    /// <summary>
    /// ManagedPath is relative to the candidate folder and uses forward slashes.
    /// </summary>
    private sealed record StagedTexture(string OriginalName, string ManagedPath, string Sha256);
    private sealed record SboxPreparation(string Status, string? ModelResource, string RequiredNextStep);
    private sealed record ActiveCandidatePointer(int SchemaVersion, string CandidateId, string Manifest);
}
