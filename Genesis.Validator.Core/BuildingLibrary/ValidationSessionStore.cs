/*
 * Stores validation sessions as JSON files under a project assets root and tracks which one is
 * current through a small pointer file. Publish writes the session once to a path derived from its
 * ID, refusing to overwrite different bytes. It then replaces the pointer, which records that ID,
 * the relative path and the SHA-256 of the session bytes. ReadCurrentVerified goes the other way,
 * checking the pointer, the path, the hash, the canonical encoding and the ID before it yields a
 * VerifiedValidationSession. ReadVerified loads a session by ID without the pointer. File paths go
 * through ResolveContainedPath and RejectLinksInPath, and expected I/O and data errors come back
 * as failure results rather than exceptions.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// Reads and publishes immutable JSON validation sessions.
///
/// Session files use canonical deterministic JSON. They are concurrent-read
/// files, not exclusive locks. The current pointer is a tiny JSON file
/// that may be replaced atomically.
/// </summary>
public sealed class ValidationSessionStore
{
    /// <summary>
    /// This path is relative to the project assets root and uses forward slashes;
    /// ResolveContainedPath converts them to the platform separator.
    /// </summary>
    public const string CurrentPointerRelativePath = "gv/current-validation-session.json";

    /// <summary>
    /// Byte limits enforced by ReadBoundedFile on every read and, for sessions, by Publish before
    /// anything is written.
    /// </summary>
    private const int MaximumPointerBytes = 16 * 1024;
    private const int MaximumSessionBytes = 64 * 1024;

    private readonly string projectAssetsRoot;

    public ValidationSessionStore(string projectAssetsRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectAssetsRoot);
        // Stored as a full path so ResolveContainedPath can compare the resolved candidate paths
        // against it as a prefix.
        this.projectAssetsRoot = Path.GetFullPath(projectAssetsRoot);
    }

    /// <summary>A fully canonical, verified exact validation session.</summary>
    public sealed class VerifiedValidationSession
    {
        /// <summary>
        /// The constructor is internal, so code outside this assembly cannot build an instance
        /// directly and must get one from the store's read methods.
        /// </summary>
        internal VerifiedValidationSession(ValidationSession session, string sessionSha256, string sessionRelativePath)
        {
            Session = session;
            SessionSha256 = sessionSha256;
            SessionRelativePath = sessionRelativePath;
        }

        public ValidationSession Session { get; }
        public string SessionSha256 { get; }
        public string SessionRelativePath { get; }
    }

    /// <summary>
    /// Maps a canonical GUID to its fixed session path. Any other string throws ArgumentException,
    /// which the store's catch clauses treat as an expected failure.
    /// </summary>
    public static string GetSessionRelativePath(string sessionId)
    {
        if (!ValidationSessionJson.IsCanonicalGuid(sessionId))
        {
            throw new ArgumentException("Session ID must be a canonical GUID.", nameof(sessionId));
        }

        return "gv/validation-sessions/" + sessionId + "/session.json";
    }

    /// <summary>Publishes the immutable JSON file, then atomically publishes the tiny current pointer.</summary>
    public BuildingLibraryResult<ValidationSession> Publish(ValidationSession session)
    {
        try
        {
            byte[] sessionBytes = ValidationSessionJson.Serialize(session);
            // The size limit is checked on the serialized bytes before any path is touched. For
            // example, 70,000 bytes is more than 64 × 1024 = 65,536, so it fails as
            // VALIDATION_SESSION_PUBLISH_FAILED.
            if (sessionBytes.Length > MaximumSessionBytes)
            {
                throw new InvalidDataException(
                    $"Immutable validation-session JSON exceeds the {MaximumSessionBytes / 1024} KiB limit.");
            }

            string sessionRelativePath = GetSessionRelativePath(session.SessionId);
            string sessionPath = ResolveContainedPath(sessionRelativePath);
            RejectLinksInPath(sessionPath, "immutable validation-session path");
            // The session file is written before the pointer. If this step throws, the existing
            // pointer is left untouched.
            PublishImmutable(sessionPath, sessionBytes);

            // The stored hash covers exactly the bytes written, in the uppercase hex form that
            // ComputeSha256 returns and that ReadCurrentVerified compares against.
            byte[] pointerBytes = ValidationSessionPointerJson.Serialize(new ValidationSessionPointer(
                session.SessionId,
                sessionRelativePath,
                ComputeSha256(sessionBytes)));
            AtomicReplace(ResolveContainedPath(CurrentPointerRelativePath), pointerBytes);
            return BuildingLibraryResult<ValidationSession>.Success(
                session,
                "VALIDATION_SESSION_PUBLISHED",
                "The immutable validation session was published.");
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return BuildingLibraryResult<ValidationSession>.Failure("VALIDATION_SESSION_PUBLISH_FAILED", exception.Message);
        }
    }

    /// <summary>Reads the pointer-selected validation session after full verification.</summary>
    public BuildingLibraryResult<ValidationSession> ReadCurrent()
    {
        BuildingLibraryResult<VerifiedValidationSession> verified = ReadCurrentVerified();
        return verified.Succeeded && verified.Value is not null
            ? BuildingLibraryResult<ValidationSession>.Success(verified.Value.Session, verified.Code, verified.Message)
            : BuildingLibraryResult<ValidationSession>.Failure(verified.Code, verified.Message);
    }

    /// <summary>Reads the current pointer and its immutable session together with their exact bytes and identity.</summary>
    public BuildingLibraryResult<VerifiedValidationSession> ReadCurrentVerified()
    {
        try
        {
            // Each check below throws on failure, and the catch turns any expected exception into
            // VALIDATION_SESSION_INVALID. The pointer must exist and fit the limit and must parse.
            // The session path must stay inside the root and match the ID-derived path, and the
            // file must exist. Finally the hash, the canonical encoding and the ID must all match.
            string pointerPath = ResolveContainedPath(CurrentPointerRelativePath);
            RejectLinksInPath(pointerPath, "current validation-session pointer path");
            if (!File.Exists(pointerPath))
            {
                throw new FileNotFoundException("The current validation-session pointer does not exist.", pointerPath);
            }

            byte[] pointerBytes = ReadBoundedFile(pointerPath, MaximumPointerBytes, "Current validation-session pointer");
            ValidationSessionPointer pointer = ValidationSessionPointerJson.Deserialize(pointerBytes);
            string sessionPath = ResolveContainedPath(pointer.SessionFilePath);
            RejectLinksInPath(sessionPath, "immutable validation-session path");

            string expectedSessionRelativePath = GetSessionRelativePath(pointer.SessionId);
            // The pointer's path must be the one derived from its own ID, so a pointer cannot name
            // one session's ID while selecting another session's file.
            if (!string.Equals(pointer.SessionFilePath, expectedSessionRelativePath, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The current validation-session pointer path is not authoritative.");
            }

            if (!File.Exists(sessionPath))
            {
                throw new FileNotFoundException("The immutable validation session does not exist.", sessionPath);
            }

            byte[] sessionBytes = ReadBoundedFile(
                sessionPath,
                MaximumSessionBytes,
                "Immutable validation-session JSON");
            string actualSha256 = ComputeSha256(sessionBytes);
            // Compared ordinally. Publish writes the pointer hash in the same uppercase form that
            // ComputeSha256 produces here.
            if (!string.Equals(actualSha256, pointer.SessionSha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The immutable validation-session SHA-256 does not match its pointer.");
            }

            ValidationSession session = ValidationSessionJson.Deserialize(sessionBytes);
            // Re-serializing and comparing byte for byte rejects a file that parses but is not
            // exactly what the serializer emits for the same session.
            byte[] canonicalBytes = ValidationSessionJson.Serialize(session);
            if (!sessionBytes.AsSpan().SequenceEqual(canonicalBytes))
            {
                throw new InvalidDataException("Validation session bytes are not canonical deterministic JSON.");
            }

            if (!string.Equals(session.SessionId, pointer.SessionId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The validation-session ID does not match its pointer.");
            }

            // The hash is lower-cased because the runtime coordinator's ValidateVerifiedIdentity
            // accepts only lowercase hex.
            return BuildingLibraryResult<VerifiedValidationSession>.Success(new VerifiedValidationSession(
                    session,
                    ComputeSha256(sessionBytes).ToLowerInvariant(),
                    pointer.SessionFilePath),
                "VALIDATION_SESSION_READ",
                "The current validation session is valid.");
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return BuildingLibraryResult<VerifiedValidationSession>.Failure("VALIDATION_SESSION_INVALID", exception.Message);
        }
    }

    /// <summary>
    /// Loads a session straight from its ID-derived path, without the pointer and with no stored
    /// hash to compare. A missing file makes FileStream throw FileNotFoundException, an
    /// IOException, which becomes a failure result.
    /// </summary>
    public BuildingLibraryResult<VerifiedValidationSession> ReadVerified(string sessionId)
    {
        try
        {
            string relativePath = GetSessionRelativePath(sessionId);
            string sessionPath = ResolveContainedPath(relativePath);
            RejectLinksInPath(sessionPath, "immutable validation-session path");
            byte[] sessionBytes = ReadBoundedFile(
                sessionPath,
                MaximumSessionBytes,
                "Immutable validation-session JSON");
            ValidationSession session = ValidationSessionJson.Deserialize(sessionBytes);
            if (!string.Equals(session.SessionId, sessionId, StringComparison.Ordinal) ||
                !sessionBytes.AsSpan().SequenceEqual(ValidationSessionJson.Serialize(session)))
            {
                throw new InvalidDataException("The saved validation session has an invalid identity or encoding.");
            }

            return BuildingLibraryResult<VerifiedValidationSession>.Success(new VerifiedValidationSession(
                    session,
                    ComputeSha256(sessionBytes).ToLowerInvariant(),
                    relativePath),
                "VALIDATION_SESSION_READ",
                "The saved validation session is valid.");
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return BuildingLibraryResult<VerifiedValidationSession>.Failure("VALIDATION_SESSION_INVALID", exception.Message);
        }
    }

    /// <summary>
    /// Rejects empty and rooted paths, then normalizes with GetFullPath so ".." segments are
    /// resolved. The result must start with the root plus a separator, so "../x.json" resolves
    /// outside the root and throws. Case is ignored only on Windows.
    /// </summary>
    private string ResolveContainedPath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            throw new InvalidDataException("Validation-session path must be relative.");
        }

        // The trailing separator keeps a sibling directory from passing the prefix test; with root
        // /assets, the candidate /assets2/x fails because it does not start with /assets/.
        string root = projectAssetsRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        string candidate = Path.GetFullPath(Path.Combine(projectAssetsRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!candidate.StartsWith(root, comparison))
        {
            throw new InvalidDataException("Validation-session path escapes the project root.");
        }

        return candidate;
    }

    /// <summary>
    /// Walks from the full path up to the filesystem root, checking each part that exists. Parts
    /// that do not exist yet are skipped, so this can be called before a file or directory is
    /// created.
    /// </summary>
    private static void RejectLinksInPath(string path, string description)
    {
        string? current = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(current))
        {
            if (File.Exists(current) || Directory.Exists(current))
            {
                FileAttributes attributes = File.GetAttributes(current);
                FileSystemInfo entry = (attributes & FileAttributes.Directory) == 0
                    ? new FileInfo(current)
                    : new DirectoryInfo(current);
                // LinkTarget detects symbolic links, and the ReparsePoint attribute detects
                // junctions and other reparse points, on files and directories alike.
                if (entry.LinkTarget is not null || (attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException(description + " traverses a symbolic link, junction, or reparse point.");
                }
            }

            string? parent = Path.GetDirectoryName(current);
            // Stops when GetDirectoryName returns null or empty, as it does at a root, or returns
            // the same path.
            if (string.IsNullOrEmpty(parent) || string.Equals(parent, current, StringComparison.Ordinal))
            {
                break;
            }

            current = parent;
        }
    }

    /// <summary>
    /// Write-once publish: an existing file with identical bytes counts as success, and one with
    /// different bytes throws.
    /// </summary>
    private static void PublishImmutable(string path, byte[] bytes)
    {
        RejectLinksInPath(path, "immutable validation-session path");
        string? directory = Path.GetDirectoryName(path);
        // Links are checked both before and after CreateDirectory, because that call may create
        // the directory.
        RejectLinksInPath(directory!, "immutable validation-session directory");
        Directory.CreateDirectory(directory!);
        RejectLinksInPath(directory!, "immutable validation-session directory");
        RejectLinksInPath(path, "immutable validation-session path");
        if (File.Exists(path))
        {
            byte[] existing = ReadBoundedFile(path, MaximumSessionBytes, "Existing immutable validation-session JSON");
            if (!existing.AsSpan().SequenceEqual(bytes))
            {
                throw new InvalidDataException("An immutable validation session already exists with different bytes.");
            }

            return;
        }

        // A random suffix gives each publisher its own temporary file; CreateNew in
        // WriteDurableFile throws if the name is already taken.
        string temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            RejectLinksInPath(temporaryPath, "temporary validation-session path");
            WriteDurableFile(temporaryPath, bytes);
            RejectLinksInPath(path, "immutable validation-session path");
            // No-overwrite publish. If another thread/process wins the race, accept only identical bytes.
            try
            {
                // File.Move without overwrite fails when the target exists, so a file that is
                // already in place is never replaced.
                File.Move(temporaryPath, path);
            }
            catch (IOException) when (File.Exists(path))
            {
                byte[] existing = ReadBoundedFile(path, MaximumSessionBytes, "Existing immutable validation-session JSON");
                if (!existing.AsSpan().SequenceEqual(bytes))
                {
                    throw new InvalidDataException("An immutable validation session already exists with different bytes.");
                }
            }
        }
        finally
        {
            // Runs on every exit path. After a successful move the temporary file no longer
            // exists, so nothing is deleted.
            DeleteIfPresent(temporaryPath);
        }
    }

    /// <summary>
    /// Writes the pointer to a temporary file and confirms it parses. It then swaps the file in
    /// with File.Replace, or with File.Move when no pointer exists yet.
    /// </summary>
    private static void AtomicReplace(string path, byte[] bytes)
    {
        RejectLinksInPath(path, "current validation-session pointer path");
        string? directory = Path.GetDirectoryName(path);
        RejectLinksInPath(directory!, "current validation-session pointer directory");
        Directory.CreateDirectory(directory!);
        RejectLinksInPath(directory!, "current validation-session pointer directory");
        RejectLinksInPath(path, "current validation-session pointer path");
        string temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            RejectLinksInPath(temporaryPath, "temporary validation-session pointer path");
            WriteDurableFile(temporaryPath, bytes);
            // Never leave a partial or unverifiable pointer in place after an
            // unexpected interruption before the atomic replace/move.
            ValidationSessionPointerJson.Deserialize(ReadBoundedFile(
                temporaryPath,
                MaximumPointerBytes,
                "Temporary validation-session pointer"));
            RejectLinksInPath(path, "current validation-session pointer path");
            if (File.Exists(path))
            {
                // No backup file is kept, and metadata errors are ignored so they do not stop the
                // contents from being swapped.
                File.Replace(temporaryPath, path, destinationBackupFileName: null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }
        finally
        {
            DeleteIfPresent(temporaryPath);
        }
    }

    /// <summary>
    /// CreateNew fails if the file already exists, and WriteThrough plus Flush(true) push the bytes
    /// to disk before the caller renames the file.
    /// </summary>
    private static void WriteDurableFile(string path, byte[] bytes)
    {
        RejectLinksInPath(Path.GetDirectoryName(path)!, "validation-session destination directory");
        RejectLinksInPath(path, "temporary validation-session path");
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Reads exactly the length seen at open, then requires end of file and an unchanged length. A
    /// 1,000-byte file that grows mid-read fails on the extra ReadByte, and one that shrinks fails
    /// when Read returns 0 early.
    /// </summary>
    private static byte[] ReadBoundedFile(string path, int maximumBytes, string description)
    {
        RejectLinksInPath(path, description + " path");
        // FileShare.Delete lets other handles delete or rename the file while it is open; the
        // length checks below detect a change during the read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        long initialLength = stream.Length;
        if (initialLength > maximumBytes)
        {
            throw new InvalidDataException($"{description} exceeds the {maximumBytes / 1024} KiB limit.");
        }

        // The cast is checked, although the limit above already keeps the length within int range.
        byte[] bytes = new byte[checked((int)initialLength)];
        int offset = 0;
        while (offset < bytes.Length)
        {
            int read = stream.Read(bytes, offset, bytes.Length - offset);
            if (read == 0)
            {
                throw new InvalidDataException(description + " changed while it was being read.");
            }

            offset += read;
        }

        if (stream.ReadByte() != -1)
        {
            throw new InvalidDataException(description + " changed or exceeded its limit while it was being read.");
        }

        long finalLength = stream.Length;
        if (finalLength > maximumBytes)
        {
            throw new InvalidDataException($"{description} exceeds the {maximumBytes / 1024} KiB limit.");
        }

        if (finalLength != initialLength)
        {
            throw new InvalidDataException(description + " changed while it was being read.");
        }

        return bytes;
    }

    /// <summary>
    /// Returns uppercase hex: 64 characters for the 32-byte hash.
    /// </summary>
    private static string ComputeSha256(byte[] bytes)
    {
        byte[] hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash);
    }

    private static void DeleteIfPresent(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// The exception types listed here become failure results. Any other exception type propagates
    /// to the caller. FileNotFoundException and DirectoryNotFoundException are covered as
    /// IOExceptions.
    /// </summary>
    private static bool IsExpectedFailure(Exception exception) =>
        exception is ArgumentException or IOException or UnauthorizedAccessException or InvalidDataException or JsonException or NotSupportedException;
}
