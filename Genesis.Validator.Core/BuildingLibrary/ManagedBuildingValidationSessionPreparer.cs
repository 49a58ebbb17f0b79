/*
 * Turns a building id into a published validation session for the package copy that the library
 * holds for validation. The request must name the building only by library store, building id and
 * Assets root. The pending copy's manifest is parsed, and the validation profile comes from the
 * request or else from the manifest's access mode. The primary prefab is hashed and the preview
 * measurements are copied into the session target. The session is then handed to
 * ValidationSessionStore to publish. Problems become BuildingLibraryResult failures.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Genesis.BuildingContracts;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>Binds the immutable package copy of a ValidationPending library entry to a new session.</summary>
public sealed class ManagedBuildingValidationSessionPreparer : IValidationSessionTargetPreparer
{
    /// <summary>
    /// Written into every session this class publishes; ValidationSessionEvidenceStore.Read later
    /// requires the s&amp;box evidence to repeat this exact value.
    /// </summary>
    public string TargetKind { get; } = "managed-package";

    /// <summary>
    /// Each failure path returns early, so nothing is published unless every step before Publish
    /// succeeds.
    /// </summary>
    public BuildingLibraryResult<ValidationSession> Prepare(ValidationSessionPreparationRequest request)
    {
        // This target is named by the library store and building id only; legacy selectors are refused.
        if (request.BuildingLibraryStore is not { } store || string.IsNullOrWhiteSpace(request.BuildingId)
            || request.CandidateManifestPath is not null || request.ExpectedCandidateId is not null
            || request.ExpectedSourceFbxSha256 is not null || string.IsNullOrWhiteSpace(request.ProjectAssetsRoot))
        {
            // A missing field or any legacy selector fails here, before the library store is read
            // at all.
            return Failure("VALIDATION_SESSION_ARGUMENT_INVALID",
                "Managed-package preparation requires only the building library, a building id and the Assets root.");
        }

        // A failed read passes the store's own code and message through; a read that claims
        // success but carries no copy also fails, reusing the store's code.
        var pending = store.ReadPendingPackage(request.BuildingId);
        if (!pending.Succeeded || pending.Value is not { } copy)
            return Failure(pending.Code, pending.Message);

        try
        {
            // A manifest that cannot be decoded or parsed ends in the catch below, if it throws
            // one of the listed exception kinds.
            var package = BuildingPackageJson.Deserialize(ManagedBuildingValidationRunner.DecodeUtf8(copy.ManifestBytes));
            // An explicit profile id from the request wins; a profile is resolved from the access
            // mode only when none was given, and a failed resolution returns its own code.
            var profileId = request.ValidationProfileId;
            if (profileId is null)
            {
                var resolved = BuildingValidationProfiles.Resolve(package.AccessMode);
                if (!resolved.Succeeded || resolved.Value is null) return Failure(resolved.Code, resolved.Message);
                profileId = resolved.Value;
            }

            // The prefab's byte count and uppercase hex SHA-256 go into the session, so a 3-byte
            // prefab is recorded as length 3 plus a 64-character hash.
            var prefabBytes = File.ReadAllBytes(Path.Combine(copy.PackageRoot, package.PrimaryPrefab));
            var measurements = package.Measurements;
            // Manifest doubles are narrowed to float for the preview, so values are kept only to
            // single precision.
            var target = new ManagedPackageValidationTarget(
                copy.Entry.BuildingId,
                copy.Entry.PackageVersion,
                copy.Entry.PackageSha256,
                new ValidationSessionFileIdentity(package.PrimaryPrefab, prefabBytes.Length, Convert.ToHexString(SHA256.HashData(prefabBytes))),
                new ManagedPackagePreviewDescriptor(
                    package.DisplayName,
                    package.AccessMode.ToString(),
                    (float)package.PlayerReferenceHeight,
                    (float)measurements.Width,
                    (float)measurements.Depth,
                    (float)measurements.Height,
                    (float)measurements.GroundOffset,
                    (float)measurements.EntranceAnchor.X,
                    (float)measurements.EntranceAnchor.Y,
                    (float)measurements.EntranceAnchor.Z,
                    measurements.EntranceFacing));
            // The session id is formatted with "D", giving the 36-character hyphenated form; the
            // legacy candidate slot is null because this target is a managed package.
            var session = new ValidationSession(
                2,
                "genesis-validation-session",
                request.SessionId.ToString("D"),
                request.CreatedAtUtc,
                TargetKind,
                target,
                null,
                profileId,
                BuildingValidationProfiles.SupportedProfileVersion);
            return new ValidationSessionStore(request.ProjectAssetsRoot).Publish(session);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException or ArgumentException)
        {
            // Only the listed exception kinds become this failure; any other exception propagates
            // to the caller.
            return Failure("MANAGED_VALIDATION_SESSION_PREPARATION_FAILED", exception.Message);
        }
    }

    private static BuildingLibraryResult<ValidationSession> Failure(string code, string message) =>
        BuildingLibraryResult<ValidationSession>.Failure(code, message);
}
