/*
 * Builds and publishes a validation session for a generated legacy candidate that the caller names
 * explicitly by manifest path, candidate ID and source FBX hash. Prepare checks the request shape
 * and profile, reads the candidate manifest from under gv/candidates in the Assets root, derives
 * sibling paths for the source FBX, inspection material and orientation record, hashes each file,
 * and cross-checks the hashes and IDs before handing the session to ValidationSessionStore. Each
 * file access first refuses links and reparse points along the path and enforces a size cap.
 * Expected I/O, JSON and validation exceptions become a failure result instead of propagating.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>Binds an explicitly selected generated candidate manifest without accepting implicit or untrusted paths.</summary>
public sealed class LegacyCandidateValidationSessionPreparer : IValidationSessionTargetPreparer
{
    /// <summary>
    /// 1 MiB cap for JSON files that are read whole into memory; it also keeps the int cast in
    /// ReadBoundedJson in range.
    /// </summary>
    private const int MaximumJsonBytes = 1_048_576;
    /// <summary>
    /// 8 GiB cap for hashed resources, which are streamed rather than buffered.
    /// </summary>
    private const long MaximumResourceBytes = 8L * 1024L * 1024L * 1024L;

    public string TargetKind { get; } = "legacy-candidate";

    public BuildingLibraryResult<ValidationSession> Prepare(ValidationSessionPreparationRequest request)
    {
        // A legacy request must not carry a building library store or building ID, and must carry
        // a manifest path, a candidate ID and a well-formed SHA-256; managed-package fields are
        // refused rather than ignored.
        if (request.BuildingLibraryStore is not null || !string.IsNullOrWhiteSpace(request.BuildingId)
            || string.IsNullOrWhiteSpace(request.CandidateManifestPath)
            || string.IsNullOrWhiteSpace(request.ExpectedCandidateId)
            || !ValidationSessionJson.IsSha256(request.ExpectedSourceFbxSha256))
        {
            return Failure(
                "VALIDATION_SESSION_ARGUMENT_INVALID",
                "Legacy-candidate preparation requires only explicit candidate-manifest and source identity.");
        }

        // Only ExteriorV2 passes, and the comparison is ordinal, so case variants are refused too.
        if (!string.Equals(request.ValidationProfileId, BuildingValidationProfiles.ExteriorV2, StringComparison.Ordinal))
        {
            return Failure(
                "VALIDATION_SESSION_PROFILE_MISMATCH",
                "Legacy candidates require the exterior-only validation profile.");
        }

        // CreatedAtUtc must be non-default with a zero offset, so 10:00+02:00 is refused even
        // though it names a valid instant.
        if (string.IsNullOrWhiteSpace(request.ProjectAssetsRoot) || request.SessionId == Guid.Empty
            || request.CreatedAtUtc == default || request.CreatedAtUtc.Offset != TimeSpan.Zero)
        {
            return Failure(
                "VALIDATION_SESSION_ARGUMENT_INVALID",
                "Legacy-candidate Assets root, session ID, or timestamp is invalid.");
        }

        try
        {
            // Both paths are made absolute first so segments such as .. are resolved before the
            // containment check.
            var assetsRoot = Path.GetFullPath(request.ProjectAssetsRoot);
            var manifestPath = Path.GetFullPath(request.CandidateManifestPath);
            // Only the root is checked here; the manifest path is checked for links later, inside
            // ReadBoundedJson and Identity.
            RejectLinksInPath(assetsRoot, "project Assets root");
            var candidateResourcePath = GetContainedResourcePath(assetsRoot, manifestPath);
            // The relative path always uses forward slashes, so a manifest at
            // <Assets>/gv/candidates/abc/candidate.json yields gv/candidates/abc/candidate.json
            // and passes on every platform.
            if (!candidateResourcePath.StartsWith("gv/candidates/", StringComparison.Ordinal)
                || !candidateResourcePath.EndsWith("/candidate.json", StringComparison.Ordinal))
            {
                throw new InvalidDataException("The explicit candidate manifest is not under gv/candidates.");
            }
            // The manifest is read into memory once under the size cap, and the JsonDocument is
            // disposed when the try block ends.
            using var document = JsonDocument.Parse(ReadBoundedJson(manifestPath, "candidate manifest"));
            var candidate = document.RootElement;
            var candidateId = RequiredString(candidate, "id");
            var sourceFile = RequiredString(candidate, "sourceFile");
            var sourceSha256 = RequiredString(candidate, "sourceSha256");
            var modelResource = RequiredString(candidate, "modelResource");
            // The candidate ID and source hash must equal the caller's expected values character
            // for character, so the hash's letter case must match too.
            if (RequiredInt32(candidate, "schemaVersion") != 1
                || !string.Equals(candidateId, request.ExpectedCandidateId, StringComparison.Ordinal)
                || !string.Equals(sourceSha256, request.ExpectedSourceFbxSha256, StringComparison.Ordinal)
                || RequiredString(candidate, "accessMode") is not ("Enterable" or "NonEnterable")
                || RequiredString(candidate, "status") is not ("Staged" or "Prepared"))
            {
                throw new InvalidDataException("Candidate manifest identity, source, access mode, or status is invalid.");
            }
            // The prepared ModelDoc must be the very resource that the top-level modelResource
            // names.
            var preparation = candidate.GetProperty("sboxPreparation");
            if (RequiredString(preparation, "status") != "Prepared"
                || !string.Equals(RequiredString(preparation, "modelResource"), modelResource, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The selected legacy candidate has no existing prepared ModelDoc.");
            }
            // Strips the trailing file name: gv/candidates/abc/candidate.json becomes
            // gv/candidates/abc.
            var candidateDirectory = candidateResourcePath[..^"/candidate.json".Length];
            // sourceFile must be a bare name: "x/house.fbx" differs from its GetFileName
            // "house.fbx" and is refused, while the extension check ignores case, so house.FBX
            // passes.
            if (!string.Equals(sourceFile, Path.GetFileName(sourceFile), StringComparison.Ordinal)
                || !sourceFile.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Candidate sourceFile must be one FBX file name.");
            }
            // The companion resources are fixed siblings of the manifest, for example
            // gv/candidates/abc/house.fbx and gv/candidates/abc/inspection.vmat.
            var sourceResourcePath = $"{candidateDirectory}/{sourceFile}";
            var inspectionResourcePath = $"{candidateDirectory}/inspection.vmat";
            var orientationResourcePath = $"{candidateDirectory}/orientation.json";
            // modelResource must sit directly in the candidate directory, not in a subfolder,
            // because its parent must equal candidateDirectory exactly.
            if (!string.Equals(ResourceDirectory(modelResource), candidateDirectory, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Candidate ModelDoc must be in the selected candidate directory.");
            }
            var dependencies = candidate.GetProperty("runtimeDependencies");
            // A JSON null item becomes null and simply fails to match; any other non-string item,
            // or a value that is not an array, throws InvalidOperationException, which becomes the
            // failure result.
            var declaredDependencies = dependencies.EnumerateArray().Select(item => item.GetString()).ToArray();
            // orientation.json need not be declared as a dependency, yet it is still hashed and
            // checked below.
            if (!declaredDependencies.Contains(sourceResourcePath, StringComparer.Ordinal)
                || !declaredDependencies.Contains(modelResource, StringComparer.Ordinal)
                || !declaredDependencies.Contains(inspectionResourcePath, StringComparer.Ordinal))
            {
                throw new InvalidDataException("Candidate runtime dependencies do not bind its source, ModelDoc, and material.");
            }
            // ResolveContainedPath keeps each derived path under the Assets root, and Identity
            // refuses links, missing files and sizes outside the limits.
            var candidateFile = Identity(candidateResourcePath, manifestPath);
            var sourceFileIdentity = Identity(sourceResourcePath, ResolveContainedPath(assetsRoot, sourceResourcePath));
            var modelDocFile = Identity(modelResource, ResolveContainedPath(assetsRoot, modelResource));
            var inspectionMaterial = Identity(
                inspectionResourcePath,
                ResolveContainedPath(assetsRoot, inspectionResourcePath));
            var orientationPath = ResolveContainedPath(assetsRoot, orientationResourcePath);
            var orientationFile = Identity(orientationResourcePath, orientationPath);
            // Identity produces upper-case hex, so this ordinal comparison needs the manifest's
            // sourceSha256 in upper case as well.
            if (!string.Equals(sourceFileIdentity.Sha256, sourceSha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Candidate source FBX bytes do not match candidate metadata.");
            }
            // The orientation file is read from disk again here, after its bytes were hashed
            // above.
            ValidateOrientation(orientationPath, candidateId, sourceSha256);
            // Session format 2; the legacy target bundles the candidate ID with the five file
            // identities gathered above.
            var session = new ValidationSession(
                2,
                "genesis-validation-session",
                request.SessionId.ToString("D"),
                request.CreatedAtUtc,
                TargetKind,
                null,
                new LegacyCandidateValidationTarget(
                    candidateId,
                    candidateFile,
                    sourceFileIdentity,
                    modelDocFile,
                    inspectionMaterial,
                    orientationFile),
                BuildingValidationProfiles.ExteriorV2,
                BuildingValidationProfiles.SupportedProfileVersion);
            // The serialized output is discarded; running serialization before Publish means an
            // expected exception from it becomes a failure result before anything is published.
            ValidationSessionJson.Serialize(session);
            // The store is rooted at the same Assets root that every path was checked against.
            return new ValidationSessionStore(assetsRoot).Publish(session);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            // Exception types outside IsExpectedFailure propagate to the caller.
            return Failure("LEGACY_VALIDATION_SESSION_PREPARATION_FAILED", exception.Message);
        }
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns its resource path, its length and an upper-case
    /// hex hash.
    /// </summary>
    private static ValidationSessionFileIdentity Identity(string resourcePath, string path)
    {
        RejectLinksInPath(path, $"legacy resource '{resourcePath}'");
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("A required legacy candidate resource is missing.", path);
        }
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete,
            bufferSize: 81_920,
            FileOptions.SequentialScan);
        // Length is recorded before hashing and compared afterwards, so a file that grows or
        // shrinks during the read is refused.
        var expectedLength = stream.Length;
        // Zero-length files are refused as well as files over 8 GiB.
        if (expectedLength <= 0 || expectedLength > MaximumResourceBytes)
        {
            throw new InvalidDataException("A legacy candidate resource is empty or exceeds its size limit.");
        }
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        if (stream.Length != expectedLength)
        {
            throw new InvalidDataException("A legacy candidate resource changed while hashing.");
        }
        return new ValidationSessionFileIdentity(resourcePath, expectedLength, hash);
    }

    private static byte[] ReadBoundedJson(string path, string description)
    {
        RejectLinksInPath(path, description);
        // While this handle is open, other handles may read or delete the file but cannot open it
        // for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        if (stream.Length <= 0 || stream.Length > MaximumJsonBytes)
        {
            throw new InvalidDataException($"The {description} is empty or exceeds its size limit.");
        }
        // The cast cannot overflow because the length is at most MaximumJsonBytes.
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        // Any byte past the measured length means the file grew after Length was read.
        if (stream.ReadByte() != -1)
        {
            throw new InvalidDataException($"The {description} changed while reading.");
        }
        return bytes;
    }

    /// <summary>
    /// The orientation record must be schema version 2, name the same candidate ID and source hash
    /// as the manifest, and have status Selecting or Confirmed; any other status fails preparation.
    /// </summary>
    private static void ValidateOrientation(string path, string candidateId, string sourceSha256)
    {
        using var document = JsonDocument.Parse(ReadBoundedJson(path, "orientation record"));
        var orientation = document.RootElement;
        if (RequiredInt32(orientation, "schemaVersion") != 2
            || !string.Equals(RequiredString(orientation, "candidateId"), candidateId, StringComparison.Ordinal)
            || !string.Equals(RequiredString(orientation, "sourceSha256"), sourceSha256, StringComparison.Ordinal)
            || RequiredString(orientation, "status") is not ("Selecting" or "Confirmed"))
        {
            throw new InvalidDataException("Orientation record is not valid for the selected source identity.");
        }
    }

    /// <summary>
    /// GetProperty throws KeyNotFoundException when the property is missing, and IsExpectedFailure
    /// turns that exception into the preparation failure result.
    /// </summary>
    private static string RequiredString(JsonElement element, string name) =>
        element.GetProperty(name).GetString()
        ?? throw new InvalidDataException($"Required string '{name}' is null.");

    /// <summary>
    /// GetInt32 throws InvalidOperationException when the value is not a number, and
    /// IsExpectedFailure turns that exception into the failure result as well.
    /// </summary>
    private static int RequiredInt32(JsonElement element, string name) =>
        element.GetProperty(name).GetInt32();

    /// <summary>
    /// Returns the path relative to the Assets root with forward slashes, and throws when the path
    /// lies outside the root.
    /// </summary>
    private static string GetContainedResourcePath(string assetsRoot, string path)
    {
        // Trailing separators are trimmed so that appending one below never doubles it; C:\Assets\
        // becomes C:\Assets.
        var fullRoot = Path.GetFullPath(assetsRoot).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var fullPath = Path.GetFullPath(path);
        // Requiring a separator after the root refuses a sibling such as /proj/AssetsOld when the
        // root is /proj/Assets, and refuses the root itself.
        if (!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, PathComparison))
        {
            throw new InvalidDataException("Candidate manifest escapes the project Assets root.");
        }
        return Path.GetRelativePath(fullRoot, fullPath).Replace('\\', '/');
    }

    private static string ResolveContainedPath(string assetsRoot, string resourcePath)
    {
        // Refusing rooted paths, backslashes and colons stops values like C:x or \x from
        // redirecting Path.Combine away from the root.
        if (string.IsNullOrWhiteSpace(resourcePath) || Path.IsPathRooted(resourcePath)
            || resourcePath.Contains('\\') || resourcePath.Contains(':'))
        {
            throw new InvalidDataException("Legacy resource path must be Assets-relative.");
        }
        var path = Path.GetFullPath(Path.Combine(assetsRoot, resourcePath.Replace('/', Path.DirectorySeparatorChar)));
        // The result is discarded; the call exists only to throw when .. segments climb out of the
        // root, for example gv/../../x.
        GetContainedResourcePath(assetsRoot, path);
        return path;
    }

    private static string ResourceDirectory(string resourcePath)
    {
        var separator = resourcePath.LastIndexOf('/');
        // separator <= 0 covers both a bare name such as "model.vmdl" and a leading slash such as
        // "/model.vmdl".
        if (separator <= 0)
        {
            throw new InvalidDataException("Legacy resource has no candidate directory.");
        }
        return resourcePath[..separator];
    }

    private static void RejectLinksInPath(string path, string description)
    {
        // Walks from the full path up through each ancestor to the filesystem root and inspects
        // every level that exists.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            // Missing levels are skipped, so a path that does not exist yet passes here and is
            // reported as missing by the caller's own check.
            try
            {
                var attributes = File.GetAttributes(current);
                var info = (attributes & FileAttributes.Directory) == 0
                    ? new FileInfo(current) as FileSystemInfo
                    : new DirectoryInfo(current);
                // Either a LinkTarget or the ReparsePoint attribute is enough to refuse the path.
                if (info.LinkTarget is not null || (attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException($"The {description} traverses a symbolic link, junction, or reparse point.");
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            // Stops once GetDirectoryName returns null, an empty string or the same path, which
            // happens at the root.
            var parent = Path.GetDirectoryName(current);
            if (string.IsNullOrEmpty(parent) || string.Equals(parent, current, StringComparison.Ordinal))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Case-insensitive on Windows to match its file system, ordinal elsewhere.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// KeyNotFoundException and InvalidOperationException cover missing JSON properties and values
    /// of the wrong kind; any other type escapes the catch in Prepare.
    /// </summary>
    private static bool IsExpectedFailure(Exception exception) =>
        exception is ArgumentException or IOException or UnauthorizedAccessException or InvalidDataException
            or JsonException or CryptographicException or NotSupportedException
            or KeyNotFoundException or InvalidOperationException;

    private static BuildingLibraryResult<ValidationSession> Failure(string code, string message) =>
        BuildingLibraryResult<ValidationSession>.Failure(code, message);
}
