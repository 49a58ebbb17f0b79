/*
 * Reads the Approved or Rejected decision that s&box leaves in a session's folder. It accepts that
 * decision only when the decision repeats the verified session's id, hash, target and profile. It
 * also writes and checks a per-session marker for finished legacy validations. Every file path
 * comes from SessionFile, which places files under the absolute Assets root captured by the
 * constructor. IsLegacyValidationFinished reports true only after FinishLegacyValidation has
 * written a marker for the same session id and session hash.
 */
using System.Text.Json;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// Reads the decision that s&amp;box writes beside a session
/// (<c>gv/validation-sessions/&lt;sessionId&gt;/evidence.json</c>) and records finished legacy
/// validations in a marker file in the same folder.
/// </summary>
public sealed class ValidationSessionEvidenceStore
{
    private const string FinishedMarkerName = "legacy-finished.json";
    private readonly string projectAssetsRoot;

    public ValidationSessionEvidenceStore(string projectAssetsRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectAssetsRoot);
        // Resolving the root once means every later session path is built from the same absolute
        // folder, whatever the working directory is at that time.
        this.projectAssetsRoot = Path.GetFullPath(projectAssetsRoot);
    }

    public BuildingLibraryResult<ValidationSessionEvidence> Read(ValidationSessionStore.VerifiedValidationSession verified)
    {
        ArgumentNullException.ThrowIfNull(verified);
        try
        {
            // A missing file is reported as VALIDATION_EVIDENCE_MISSING, so callers can tell it
            // apart from a file that is present but wrong.
            var path = SessionFile(verified, "evidence.json");
            if (!File.Exists(path))
                return BuildingLibraryResult<ValidationSessionEvidence>.Failure("VALIDATION_EVIDENCE_MISSING", "No s&box decision was found for this session. Accept or reject the building in s&box first.");
            // Only the session hash comparison ignores case; the ids, target kind and profile
            // fields must match exactly.
            var evidence = ValidationSessionEvidenceJson.Deserialize(File.ReadAllBytes(path));
            var session = verified.Session;
            // The evidence must name this exact session and repeat its target and profile.
            if (evidence.SessionId != session.SessionId
                || !string.Equals(evidence.SessionSha256, verified.SessionSha256, StringComparison.OrdinalIgnoreCase)
                || evidence.TargetKind != session.TargetKind
                || !Equals(evidence.ManagedPackage, session.ManagedPackage)
                || !Equals(evidence.LegacyCandidate, session.LegacyCandidate)
                || evidence.ValidationProfileId != session.ValidationProfileId
                || evidence.ValidationProfileVersion != session.ValidationProfileVersion)
                throw new InvalidDataException("The s&box decision does not belong to this exact validation session.");
            // The match is case-sensitive, so "approved" is refused.
            if (evidence.Decision is not ("Approved" or "Rejected"))
                throw new InvalidDataException("The s&box decision must be Approved or Rejected.");
            // The pattern "is not > 0f" also rejects a null scale and NaN, so a scale of 0 or NaN
            // fails. Rejected decisions need neither value.
            if (evidence.Decision == "Approved" && (evidence.UniformScale is not > 0f || evidence.OrientationYawDegrees is null))
                throw new InvalidDataException("An approved s&box decision must record the uniform scale and orientation.");
            return BuildingLibraryResult<ValidationSessionEvidence>.Success(evidence, "VALIDATION_EVIDENCE_READ", "The s&box decision for this session was read.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or ArgumentException)
        {
            // Mismatches and bad decisions are thrown as InvalidDataException above, so they end
            // here as VALIDATION_EVIDENCE_INVALID.
            return BuildingLibraryResult<ValidationSessionEvidence>.Failure("VALIDATION_EVIDENCE_INVALID", exception.Message);
        }
    }

    /// <summary>Records that this exact session was finished; repeating it rewrites the same marker.</summary>
    public BuildingLibraryResult<string> FinishLegacyValidation(ValidationSessionStore.VerifiedValidationSession verified)
    {
        ArgumentNullException.ThrowIfNull(verified);
        try
        {
            var path = SessionFile(verified, FinishedMarkerName);
            // WriteAllBytes replaces any existing marker, so finishing the same session twice
            // leaves one marker with identical content.
            File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(new FinishedMarker(verified.Session.SessionId, verified.SessionSha256), ValidationSessionJson.Options));
            return BuildingLibraryResult<string>.Success(path, "LEGACY_VALIDATION_FINISHED", "The validation session was recorded as finished.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return BuildingLibraryResult<string>.Failure("LEGACY_VALIDATION_FINISH_FAILED", exception.Message);
        }
    }

    public bool IsLegacyValidationFinished(ValidationSessionStore.VerifiedValidationSession verified)
    {
        ArgumentNullException.ThrowIfNull(verified);
        try
        {
            var path = SessionFile(verified, FinishedMarkerName);
            // With no marker file the result is false. A marker whose session id or hash differs
            // also gives false, and so does an unreadable marker, through the catch.
            var marker = File.Exists(path) ? JsonSerializer.Deserialize<FinishedMarker>(File.ReadAllBytes(path), ValidationSessionJson.Options) : null;
            return marker is not null && marker.SessionId == verified.Session.SessionId
                && string.Equals(marker.SessionSha256, verified.SessionSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return false;
        }
    }

    private string SessionFile(ValidationSessionStore.VerifiedValidationSession verified, string name)
    {
        // GetSessionRelativePath accepts only canonical ids, so the folder stays under the root.
        var sessionFile = ValidationSessionStore.GetSessionRelativePath(verified.Session.SessionId);
        // The store's relative path uses '/' separators. These are converted before taking its
        // directory, so the named file sits beside the session file. The non-null assertion relies
        // on that path having a directory part.
        return Path.Combine(projectAssetsRoot, Path.GetDirectoryName(sessionFile.Replace('/', Path.DirectorySeparatorChar))!, name);
    }

    /// <summary>
    /// Holds the session id and session hash, which IsLegacyValidationFinished compares against the
    /// verified session.
    /// </summary>
    private sealed record FinishedMarker(string SessionId, string SessionSha256);
}
