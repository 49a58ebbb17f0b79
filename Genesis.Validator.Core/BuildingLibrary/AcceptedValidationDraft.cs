/*
 * Stores accepted but unsaved validation sessions as one JSON file each, named by session id, and
 * ties each draft to the SHA-256 of the exact session bytes that were accepted. Remember writes
 * through a temporary file and keeps a report hash already recorded for the same bytes. List reads
 * back only drafts whose file name matches their id, and ReadVerified reads the session again from
 * the project assets and fails when its hash has changed.
 */
using System.Text.Json;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>Work accepted in s&amp;box that has not been saved yet, bound to its exact session bytes.</summary>
public sealed record AcceptedValidationDraft(
    string SessionId,
    string SessionSha256,
    string TargetKind,
    string TargetId,
    string DisplayName,
    DateTimeOffset CreatedAtUtc,
    string? ManagedReportSha256);

/// <summary>Keeps one JSON file per accepted session, named by its session id, under the root.</summary>
public sealed class AcceptedValidationDraftStore
{
    /// <summary>
    /// Root of the project assets from which the session store reads sessions.
    /// </summary>
    private readonly string projectAssetsRoot;

    public AcceptedValidationDraftStore(string root, string projectAssetsRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectAssetsRoot);
        // Stored as a full path so that draft paths built from it are absolute.
        RootPath = Path.GetFullPath(root);
        this.projectAssetsRoot = projectAssetsRoot;
    }

    public string RootPath { get; }

    /// <summary>Drafts that can still be read, newest first; unreadable files are skipped.</summary>
    public AcceptedValidationDraft[] List()
    {
        if (!Directory.Exists(RootPath)) return [];
        var drafts = new List<AcceptedValidationDraft>();
        foreach (var path in Directory.EnumerateFiles(RootPath, "*.json"))
        {
            try
            {
                // A file whose name differs from its recorded session id is skipped, as is any
                // file that cannot be read or parsed.
                if (JsonSerializer.Deserialize<AcceptedValidationDraft>(File.ReadAllBytes(path), ValidationSessionJson.Options) is { } draft
                    && Path.GetFileNameWithoutExtension(path) == draft.SessionId)
                    drafts.Add(draft);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }

        return drafts.OrderByDescending(draft => draft.CreatedAtUtc).ToArray();
    }

    /// <summary>
    /// Stores the draft for a verified session. A report hash already kept for the same session
    /// bytes is retained when none is given.
    /// </summary>
    public BuildingLibraryResult<AcceptedValidationDraft> Remember(
        ValidationSessionStore.VerifiedValidationSession verified,
        string displayName,
        string? managedReportSha256)
    {
        ArgumentNullException.ThrowIfNull(verified);
        try
        {
            var session = verified.Session;
            var path = DraftPath(session.SessionId);
            // Matching on both id and hash means a report hash bound to earlier bytes of the same
            // session is not carried over.
            var existing = List().FirstOrDefault(draft => draft.SessionId == session.SessionId && draft.SessionSha256 == verified.SessionSha256);
            // The target id is the managed building id when there is one, else the legacy
            // candidate id; a session with neither throws InvalidDataException, which becomes a
            // failure result.
            var draft = new AcceptedValidationDraft(
                session.SessionId,
                verified.SessionSha256,
                session.TargetKind,
                session.ManagedPackage?.BuildingId ?? session.LegacyCandidate?.CandidateId ?? throw new InvalidDataException("The session has no target."),
                displayName,
                session.CreatedAtUtc,
                managedReportSha256 ?? existing?.ManagedReportSha256);
            Directory.CreateDirectory(RootPath);
            // The draft is written to a .tmp sibling and then moved over the draft file, so the
            // file is replaced in one move instead of being written in place.
            var temporary = path + ".tmp";
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(draft, ValidationSessionJson.Options));
            File.Move(temporary, path, overwrite: true);
            return BuildingLibraryResult<AcceptedValidationDraft>.Success(draft, "ACCEPTED_DRAFT_REMEMBERED", "The accepted work was kept until it is saved.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            return BuildingLibraryResult<AcceptedValidationDraft>.Failure("ACCEPTED_DRAFT_WRITE_FAILED", exception.Message);
        }
    }

    /// <summary>Re-reads the draft's session; it must still hash to the bytes that were accepted.</summary>
    public BuildingLibraryResult<ValidationSessionStore.VerifiedValidationSession> ReadVerified(AcceptedValidationDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var read = new ValidationSessionStore(projectAssetsRoot).ReadVerified(draft.SessionId);
        // A failed read is passed on unchanged with its own code.
        if (!read.Succeeded || read.Value is null) return read;
        // The hashes are compared without regard to case.
        return string.Equals(read.Value.SessionSha256, draft.SessionSha256, StringComparison.OrdinalIgnoreCase)
            ? read
            : BuildingLibraryResult<ValidationSessionStore.VerifiedValidationSession>.Failure("ACCEPTED_DRAFT_CHANGED", "The accepted validation session changed after it was accepted. Validate the building again.");
    }

    private string DraftPath(string sessionId)
    {
        // Only canonical GUIDs are accepted, so the id is limited to hex digits and dashes and
        // cannot add path parts to the file name.
        if (!ValidationSessionJson.IsCanonicalGuid(sessionId)) throw new ArgumentException("Session ID must be a canonical GUID.", nameof(sessionId));
        return Path.Combine(RootPath, sessionId + ".json");
    }
}
