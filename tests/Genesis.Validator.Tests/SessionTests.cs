/*
 * Tests the validation-session files kept under an assets folder that is created per instance and
 * deleted in Dispose. ValidationSessionStore publishes sessions and reads them back, checking the
 * current pointer, the session path and the canonical bytes. The tests then cover JSON validation
 * of malformed sessions and the runtime coordinator's apply-once behavior with a test adapter.
 * They also cover the evidence store, which accepts only evidence naming the exact session id and
 * hash, and the accepted-draft store, which refuses a draft once its session file changes.
 * LegacySession builds the legacy-candidate session the tests publish.
 */
using System.Text;
using Genesis.Validator.Core.BuildingLibrary;

namespace Genesis.Validator.Tests;

public sealed class SessionTests : IDisposable
{
    private readonly string assets = Path.Combine(Path.GetTempPath(), "gv-sessions-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(assets)) Directory.Delete(assets, recursive: true);
    }

    /// <summary>
    /// Builds a schema-2 legacy-candidate session for the exterior profile. Its five file
    /// identities sit under gv/candidates/&lt;candidateId&gt;/, each with size 10 and a fixed
    /// 64-character hash.
    /// </summary>
    internal static ValidationSession LegacySession(Guid id, string candidateId = "modern.house")
    {
        ValidationSessionFileIdentity File(string name) => new($"gv/candidates/{candidateId}/{name}", 10, new string('A', 64));
        return new ValidationSession(2, "genesis-validation-session", id.ToString("D"), new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero),
            "legacy-candidate", null,
            new LegacyCandidateValidationTarget(candidateId, File("candidate.json"), File("source.fbx"), File("inspection.vmdl"), File("inspection.vmat"), File("orientation.json")),
            BuildingValidationProfiles.ExteriorV2, 1);
    }

    /// <summary>
    /// Publishing makes the session current, so the verified read returns the session just
    /// published.
    /// </summary>
    private ValidationSessionStore.VerifiedValidationSession Publish(ValidationSession session)
    {
        var store = new ValidationSessionStore(assets);
        Assert.True(store.Publish(session).Succeeded);
        return store.ReadCurrentVerified().Value!;
    }

    private string SessionPath(string id) => Path.Combine(assets, "gv", "validation-sessions", id, "session.json");

    /// <summary>
    /// Writes evidence for the given session. By default it uses the session's upper-cased hash,
    /// and a custom sha lets a test name a different hash. The target kind and legacy candidate
    /// come from the session, the yaw is 90, and the uniform scale is optional.
    /// </summary>
    private void WriteEvidence(ValidationSessionStore.VerifiedValidationSession verified, string decision, float? scale, string? sha = null) =>
        File.WriteAllBytes(Path.Combine(assets, "gv", "validation-sessions", verified.Session.SessionId, "evidence.json"),
            ValidationSessionEvidenceJson.Serialize(new ValidationSessionEvidence(1, "genesis-validation-evidence", verified.Session.SessionId,
                sha ?? verified.SessionSha256.ToUpperInvariant(), verified.Session.TargetKind, null, verified.Session.LegacyCandidate,
                verified.Session.ValidationProfileId, 1, decision, DateTimeOffset.UtcNow, OrientationYawDegrees: 90, UniformScale: scale)));

    [Fact]
    public void PublishedSessionReadsBackAndTamperingIsRefused()
    {
        var session = LegacySession(Guid.NewGuid());
        var verified = Publish(session);
        // The record read back equals the published one field for field.
        Assert.Equal(session, verified.Session);
        var store = new ValidationSessionStore(assets);
        // Reading by id and reading through the current pointer yield the same session hash.
        Assert.Equal(verified.SessionSha256, store.ReadVerified(session.SessionId).Value!.SessionSha256);

        // Same id, other canonical bytes: the pointer hash no longer matches.
        var path = SessionPath(session.SessionId);
        File.WriteAllBytes(path, ValidationSessionJson.Serialize(session with { CreatedAtUtc = session.CreatedAtUtc.AddMinutes(1) }));
        Assert.False(store.ReadCurrentVerified().Succeeded);

        // Whitespace makes the bytes non-canonical.
        File.WriteAllText(path, " " + Encoding.UTF8.GetString(ValidationSessionJson.Serialize(session)));
        // A read by id also fails, so it checks that the stored bytes are canonical, not only the
        // pointer's hash.
        Assert.False(store.ReadVerified(session.SessionId).Succeeded);

        // A pointer whose path is not the one its id gives.
        var other = LegacySession(Guid.NewGuid());
        Publish(other);
        File.WriteAllBytes(Path.Combine(assets, "gv", "current-validation-session.json"), ValidationSessionPointerJson.Serialize(
            new ValidationSessionPointer(session.SessionId, ValidationSessionStore.GetSessionRelativePath(other.SessionId), new string('A', 64))));
        // The pointer names one session but the path of another, and the store refuses it because
        // the path must be the one derived from the pointer's id.
        Assert.Contains("not authoritative", store.ReadCurrentVerified().Message);
    }

    [Fact]
    public void SessionValidationRejectsBrokenSessions()
    {
        var session = LegacySession(Guid.NewGuid());
        // Each variant breaks one rule: an upper-cased id, a non-UTC offset, a target kind that
        // disagrees with the legacy target, another profile, or an absolute file path.
        var broken = new[]
        {
            session with { SessionId = session.SessionId.ToUpperInvariant() },
            session with { CreatedAtUtc = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.FromHours(1)) },
            session with { TargetKind = "managed-package" },
            session with { ValidationProfileId = BuildingValidationProfiles.EnterableV1 },
            session with { LegacyCandidate = session.LegacyCandidate! with { SourceFbx = new("/abs/source.fbx", 10, new string('A', 64)) } },
        };
        // Serialize validates before writing, so every broken session throws instead of producing
        // bytes.
        foreach (var item in broken) Assert.Throws<InvalidDataException>(() => ValidationSessionJson.Serialize(item));
        // Unknown JSON properties are rejected on deserialize.
        Assert.Throws<System.Text.Json.JsonException>(() => ValidationSessionJson.Deserialize(Encoding.UTF8.GetBytes("{\"unknown\":1}")));
    }

    [Fact]
    public void RuntimeCoordinatorAppliesOnceAndKeepsCurrentOnInconsistentAdapter()
    {
        Publish(LegacySession(Guid.NewGuid()));
        var coordinator = new ValidationSessionRuntimeCoordinator();
        var store = new ValidationSessionStore(assets);
        var adapter = new TestAdapter();

        Assert.Equal("VALIDATION_RUNTIME_APPLIED", coordinator.ApplyCurrent(store, adapter).Code);
        var applied = coordinator.Current;
        Assert.Equal("exterior-only", applied!.ReviewBehavior);
        // The same current session again returns UNCHANGED without calling the adapter, so Calls
        // stays at 1.
        Assert.Equal("VALIDATION_RUNTIME_UNCHANGED", coordinator.ApplyCurrent(store, adapter).Code);
        Assert.Equal(1, adapter.Calls);

        Publish(LegacySession(Guid.NewGuid()));
        // The adapter still replaces, but its receipt now reports itself as not consistent.
        adapter.Inconsistent = true;
        Assert.Equal("VALIDATION_RUNTIME_ADAPTER_INCONSISTENT", coordinator.ApplyCurrent(store, adapter).Code);
        // An inconsistent apply keeps the previously applied plan as Current rather than taking
        // the new one.
        Assert.Same(applied, coordinator.Current);
    }

    [Fact]
    public void EvidenceMustBelongToTheExactSession()
    {
        var first = Publish(LegacySession(Guid.NewGuid()));
        var second = Publish(LegacySession(Guid.NewGuid()));
        var evidence = new ValidationSessionEvidenceStore(assets);

        // Before any evidence file exists, the read reports it as missing.
        Assert.Equal("VALIDATION_EVIDENCE_MISSING", evidence.Read(first).Code);
        WriteEvidence(first, "Approved", 1.25f);
        Assert.Equal(1.25f, evidence.Read(first).Value!.UniformScale);

        // Evidence copied to another session, or naming another hash, is refused.
        File.Copy(Path.Combine(assets, "gv", "validation-sessions", first.Session.SessionId, "evidence.json"),
            Path.Combine(assets, "gv", "validation-sessions", second.Session.SessionId, "evidence.json"));
        // The copied file carries the first session's id and hash, so it does not belong to the
        // second session.
        Assert.False(evidence.Read(second).Succeeded);
        WriteEvidence(second, "Approved", 1f, new string('B', 64));
        Assert.False(evidence.Read(second).Succeeded);
        WriteEvidence(second, "Approved", null);
        // Approved evidence without a uniform scale is refused, while Rejected evidence without
        // one is accepted below.
        Assert.False(evidence.Read(second).Succeeded);
        WriteEvidence(second, "Rejected", null);
        Assert.Equal("Rejected", evidence.Read(second).Value!.Decision);

        // Finishing is recorded per session, so only the first session reads as finished.
        Assert.True(evidence.FinishLegacyValidation(first).Succeeded);
        Assert.True(evidence.IsLegacyValidationFinished(first));
        Assert.False(evidence.IsLegacyValidationFinished(second));
    }

    [Fact]
    public void AcceptedDraftIsRememberedListedAndRefusedAfterTheSessionChanges()
    {
        var verified = Publish(LegacySession(Guid.NewGuid()));
        var drafts = new AcceptedValidationDraftStore(Path.Combine(assets, "pending"), assets);

        var remembered = drafts.Remember(verified, "House", null).Value!;
        Assert.Equal(remembered, Assert.Single(drafts.List()));
        // For a legacy session the draft's target id is the candidate id.
        Assert.Equal("modern.house", remembered.TargetId);
        Assert.True(drafts.ReadVerified(remembered).Succeeded);

        var session = verified.Session;
        File.WriteAllBytes(SessionPath(session.SessionId), ValidationSessionJson.Serialize(session with { CreatedAtUtc = session.CreatedAtUtc.AddDays(1) }));
        // Rewriting the session file after the draft was remembered changes its hash, so reading
        // the draft back is refused with ACCEPTED_DRAFT_CHANGED.
        Assert.Equal("ACCEPTED_DRAFT_CHANGED", drafts.ReadVerified(remembered).Code);
    }

    /// <summary>
    /// Counts Replace calls and reports the receipt as consistent unless Inconsistent is set.
    /// </summary>
    private sealed class TestAdapter : IValidationSessionRuntimeAdapter
    {
        public int Calls;
        public bool Inconsistent;

        public BuildingLibraryResult<ValidationSessionRuntimeApplyReceipt> Replace(ValidationSessionRuntimePlan? current, ValidationSessionRuntimePlan next)
        {
            Calls++;
            return BuildingLibraryResult<ValidationSessionRuntimeApplyReceipt>.Success(new(next, !Inconsistent), "REPLACED", "Replaced.");
        }
    }
}
