/*
 * Defines the session record, its pointer and identity records, the two interfaces a runtime host
 * implements, and JSON codecs for sessions, pointers and evidence. All three codecs share one
 * options object, so camelCase naming and the rejection of unknown members apply to each.
 * Serializing a session runs Validate first, so a session that breaks the schema, id, timestamp,
 * target or profile rules throws instead of being written. Deserialize does not call Validate; a
 * caller that needs those checks on bytes it reads must call Validate itself. Pointers pass
 * through a blank-field check on both write and read, while evidence is written and read with no
 * checks.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// One immutable validation session: exactly one target, named by <see cref="TargetKind"/>, and
/// the profile it is validated under.
/// </summary>
public sealed record ValidationSession(
    int SchemaVersion,
    string SessionKind,
    string SessionId,
    DateTimeOffset CreatedAtUtc,
    string TargetKind,
    ManagedPackageValidationTarget? ManagedPackage,
    LegacyCandidateValidationTarget? LegacyCandidate,
    string ValidationProfileId,
    int ValidationProfileVersion);

/// <summary>The pointer file that names the current session and the SHA-256 of its exact bytes.</summary>
public sealed record ValidationSessionPointer(string SessionId, string SessionFilePath, string SessionSha256);

/// <summary>A session id together with the hash of its exact bytes.</summary>
public sealed record ValidationRuntimeIdentity(string SessionId, string SessionSha256);

/// <summary>Replaces the validator running in the runtime host; the host hands it in.</summary>
public interface IValidationSessionRuntimeAdapter
{
    /// <summary>
    /// The current plan is nullable, so an implementation has to handle the case where no plan is
    /// running yet.
    /// </summary>
    BuildingLibraryResult<ValidationSessionRuntimeApplyReceipt> Replace(ValidationSessionRuntimePlan? current, ValidationSessionRuntimePlan next);
}

/// <summary>Prepares and publishes a session for one target kind.</summary>
public interface IValidationSessionTargetPreparer
{
    string TargetKind { get; }

    BuildingLibraryResult<ValidationSession> Prepare(ValidationSessionPreparationRequest request);
}

/// <summary>
/// Canonical session JSON: one fixed options object, camelCase, no indentation and no unknown
/// members, so that reading and writing a session again gives the same bytes.
/// </summary>
public static class ValidationSessionJson
{
    /// <summary>
    /// Internal so the pointer and evidence codecs reuse it; with Disallow, any JSON member that
    /// has no matching property makes deserialization throw.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public static byte[] Serialize(ValidationSession session)
    {
        // Runs before any bytes are produced, so an invalid session throws InvalidDataException
        // and nothing is returned.
        Validate(session);
        return JsonSerializer.SerializeToUtf8Bytes(session, Options);
    }

    /// <summary>
    /// A JSON literal null deserializes to null and becomes an InvalidDataException; the result is
    /// not passed through Validate.
    /// </summary>
    public static ValidationSession Deserialize(byte[] bytes) =>
        JsonSerializer.Deserialize<ValidationSession>(bytes, Options)
        ?? throw new InvalidDataException("Validation session JSON is empty.");

    public static void Validate(ValidationSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Only schema version 2 with this exact kind string passes; for example, version 1 throws.
        if (session.SchemaVersion != 2 || session.SessionKind != "genesis-validation-session")
            throw new InvalidDataException("Unsupported validation-session schema or kind.");
        // A GUID that parses but is uppercase or braced fails, because its "D" string no longer
        // equals the input.
        if (!IsCanonicalGuid(session.SessionId))
            throw new InvalidDataException("Validation-session ID must be a canonical GUID.");
        // An unset timestamp fails, and so does any non-zero offset: a +02:00 value throws even
        // though it names the same instant.
        if (session.CreatedAtUtc == default || session.CreatedAtUtc.Offset != TimeSpan.Zero)
            throw new InvalidDataException("Validation-session timestamp must be UTC.");
        // Exactly the one target that the kind names is present.
        switch (session.TargetKind)
        {
            // The when guard makes this case match only when the managed target is present and the
            // legacy one is null; any other combination falls through to default.
            case "managed-package" when session.ManagedPackage is { } managed && session.LegacyCandidate is null:
                // Preview is only required to be non-null; its contents are not checked here.
                if (string.IsNullOrWhiteSpace(managed.BuildingId) || string.IsNullOrWhiteSpace(managed.PackageVersion)
                    || !IsSha256(managed.PackageSha256) || managed.Preview is null)
                    throw new InvalidDataException("Managed-package target is incomplete.");
                ValidateFile(managed.PrimaryPrefab);
                break;
            // Mirrors the managed case: it matches only when the legacy target is present and the
            // managed target is null.
            case "legacy-candidate" when session.LegacyCandidate is { } legacy && session.ManagedPackage is null:
                if (string.IsNullOrWhiteSpace(legacy.CandidateId))
                    throw new InvalidDataException("Legacy-candidate target is incomplete.");
                // All five files are required, so a single null entry throws.
                foreach (var file in new[] { legacy.CandidateManifest, legacy.SourceFbx, legacy.ModelDoc, legacy.InspectionMaterial, legacy.OrientationRecord })
                    ValidateFile(file);
                break;
            default:
                throw new InvalidDataException("Validation session must carry exactly the target its kind names.");
        }

        // The profile must suit this target kind, and its version must equal the supported version
        // exactly.
        if (!BuildingValidationProfiles.SupportsTarget(session.TargetKind, session.ValidationProfileId)
            || session.ValidationProfileVersion != BuildingValidationProfiles.SupportedProfileVersion)
            throw new InvalidDataException("Validation profile is not supported for this target.");
    }

    /// <summary>Only the lowercase hyphenated "D" form counts.</summary>
    public static bool IsCanonicalGuid(string? value) =>
        value is not null && Guid.TryParseExact(value, "D", out var guid) && guid.ToString("D") == value;

    /// <summary>64 hexadecimal digits in either case.</summary>
    public static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    private static void ValidateFile(ValidationSessionFileIdentity? file)
    {
        // A valid path is relative and uses forward slashes only. For example, a rooted path,
        // "a\b", a ByteLength of 0 or a hash of 63 digits each throws.
        if (file is null || string.IsNullOrWhiteSpace(file.ResourcePath) || Path.IsPathRooted(file.ResourcePath)
            || file.ResourcePath.Contains('\\') || file.ByteLength <= 0 || !IsSha256(file.Sha256))
            throw new InvalidDataException("Validation-session file identity is invalid.");
    }
}

public static class ValidationSessionPointerJson
{
    public static byte[] Serialize(ValidationSessionPointer pointer) =>
        JsonSerializer.SerializeToUtf8Bytes(Checked(pointer), ValidationSessionJson.Options);

    public static ValidationSessionPointer Deserialize(byte[] bytes) =>
        Checked(JsonSerializer.Deserialize<ValidationSessionPointer>(bytes, ValidationSessionJson.Options));

    /// <summary>
    /// Checks only that each field is non-blank; the hash format and GUID form are not checked
    /// here.
    /// </summary>
    private static ValidationSessionPointer Checked(ValidationSessionPointer? pointer) =>
        pointer is null || string.IsNullOrWhiteSpace(pointer.SessionId) || string.IsNullOrWhiteSpace(pointer.SessionFilePath)
            || string.IsNullOrWhiteSpace(pointer.SessionSha256)
            ? throw new InvalidDataException("Validation-session pointer is incomplete.")
            : pointer;
}

/// <summary>
/// Evidence round-trips through the shared options without any field checks.
/// </summary>
public static class ValidationSessionEvidenceJson
{
    public static byte[] Serialize(ValidationSessionEvidence evidence) =>
        JsonSerializer.SerializeToUtf8Bytes(evidence, ValidationSessionJson.Options);

    /// <summary>
    /// A JSON null payload throws rather than returning null.
    /// </summary>
    public static ValidationSessionEvidence Deserialize(byte[] bytes) =>
        JsonSerializer.Deserialize<ValidationSessionEvidence>(bytes, ValidationSessionJson.Options)
        ?? throw new InvalidDataException("Validation evidence JSON is empty.");
}
