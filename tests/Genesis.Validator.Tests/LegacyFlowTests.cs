/*
 * Runs the legacy FBX path against real folders. A real FBX is inspected and staged, then prepared
 * for s&box, and a session is opened. Evidence is written where s&box would write it, and the
 * result is finished into a validated export. The session store and candidate manifest are read
 * back from disk at each step, so a test observes the state that later steps will also read. No
 * constructor creates the root: the first staging call creates it, and Dispose removes it only if
 * it exists. The two refusal tests show that a rejected decision, a changed source or an edited
 * output stops the flow without writing partial results.
 */
using System.Text.Json.Nodes;
using Genesis.Validator.Core;
using Genesis.Validator.Core.BuildingLibrary;
using Genesis.Validator.Intake;

namespace Genesis.Validator.Tests;

/// <summary>The legacy FBX job as the app joins it: inspect, stage, prepare, session, s&amp;box decision, finish.</summary>
public sealed class LegacyFlowTests : IDisposable
{
    private const string Id = "modern.loft";
    private readonly string root = Path.Combine(Path.GetTempPath(), "gv-legacy-" + Guid.NewGuid().ToString("N"));
    private string Assets => Path.Combine(root, "Assets");
    /// <summary>
    /// Staging places the candidate for ID modern.loft in this folder.
    /// </summary>
    private string Candidate => Path.Combine(Assets, "gv", "candidates", "modern-loft");
    private string Export => Path.Combine(root, "export");

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
    }

    [Fact]
    public void FbxJob_RunsFromInspectionToTheValidatedExport()
    {
        var inspection = Stage("House_BaseColor.png");
        var prepared = BuildingCandidateSboxPreparer.Prepare(Assets);
        Assert.True(prepared.Passed, string.Join("; ", prepared.Issues.Select(issue => issue.Message)));
        Assert.Equal("gv/candidates/modern-loft/inspection.vmdl", prepared.ModelResource);
        var manifest = Manifest();
        Assert.Equal("Prepared", (string?)manifest["status"]);
        // A texture both referenced and present selects the referenced-texture policy. The
        // no-texture test shows the other policy.
        Assert.Equal("FbxReferencedTextureSet", (string?)manifest["sboxPreparation"]!["materialPolicy"]);
        // The dependency points into source.fbm, which s&box fills on import, so the test creates
        // that file by hand next.
        Assert.Contains("gv/candidates/modern-loft/source.fbm/House_BaseColor.png", manifest["runtimeDependencies"]!.AsArray().Select(item => (string?)item));
        Assert.Contains("remaps", File.ReadAllText(Path.Combine(Candidate, "inspection.vmdl")));
        // s&box extracts the referenced texture into source.fbm when it imports the FBX.
        Directory.CreateDirectory(Path.Combine(Candidate, "source.fbm"));
        File.WriteAllBytes(Path.Combine(Candidate, "source.fbm", "House_BaseColor.png"), Png(7));

        // Opening the session also records its hash, which Review binds into the evidence and
        // FinishExact checks.
        var session = OpenSession(inspection, DateTimeOffset.UtcNow);
        var completion = new LegacyValidationCompletion(Assets);
        // Status is Pending until evidence exists for the current session, and then it takes the
        // evidence decision.
        Assert.Equal("Pending", completion.Read(Id).Status);
        Review("Approved");
        Assert.Equal("Approved", completion.Read(Id).Status);

        var finished = completion.Finish(Id, Export);
        Assert.True(finished.Succeeded, finished.Message);
        var name = Id + "-" + session.Session.SessionId;
        // Example export folder: Export/modern.loft-<session id>-Validated.
        Assert.Equal(Path.Combine(Export, name + "-Validated"), finished.Value);
        var target = Path.Combine(finished.Value!, "Assets", "genesis", "validated", name);
        var prefab = JsonNode.Parse(File.ReadAllText(Path.Combine(target, "building.prefab")))!["RootObject"]!;
        // UniformScale 1.5 is written as the same value on all three axes.
        Assert.Equal("1.5,1.5,1.5", (string?)prefab["Scale"]);
        var rotation = ((string)prefab["Rotation"]!).Split(',').Select(double.Parse).ToArray();
        // A 90 degree yaw has half-angle 45 degrees, and sin 45 equals cos 45 equals sqrt(0.5),
        // about 0.707107. These are the last two quaternion components, compared to six decimals.
        Assert.Equal(Math.Sqrt(0.5), rotation[2], 6);
        Assert.Equal(Math.Sqrt(0.5), rotation[3], 6);
        var model = File.ReadAllText(Path.Combine(target, "inspection.vmdl"));
        Assert.Contains($"\"genesis/validated/{name}/source.fbx\"", model);
        // Resource paths are rewritten from the candidate folder to the validated folder, so the
        // export does not refer back to gv/candidates.
        Assert.DoesNotContain("gv/candidates", model);
        Assert.Contains($"\"genesis/validated/{name}/source.fbm/House_BaseColor.png\"", File.ReadAllText(Path.Combine(target, "inspection.vmat")));
        Assert.Equal(Png(7), File.ReadAllBytes(Path.Combine(target, "source.fbm", "House_BaseColor.png")));
        // The exported session is byte-identical to a fresh serialization of the verified session.
        Assert.Equal(ValidationSessionJson.Serialize(session.Session), File.ReadAllBytes(Path.Combine(finished.Value!, "validation", "session.json")));
        Assert.Equal("Approved", ValidationSessionEvidenceJson.Deserialize(File.ReadAllBytes(Path.Combine(finished.Value!, "validation", "evidence.json"))).Decision);
        Assert.True(File.Exists(Path.Combine(finished.Value!, "IMPORT.txt")));
        // The receipt lets SavedBuildingOutput verify or delete this export later.
        Assert.True(File.Exists(Path.Combine(finished.Value!, SavedBuildingOutput.ReceiptName)));

        Assert.Equal("Finished", completion.Read(Id).Status);
        // A second Finish succeeds with the same folder rather than making another export.
        var again = completion.Finish(Id, Export);
        Assert.True(again.Succeeded, again.Message);
        Assert.Equal(finished.Value, again.Value);
    }

    [Fact]
    public void Finish_RefusesADeclinedSessionAndAChangedSource()
    {
        var inspection = Stage();
        Assert.True(BuildingCandidateSboxPreparer.Prepare(Assets).Passed);
        var completion = new LegacyValidationCompletion(Assets);
        // Backdated by a minute so the declined and approved sessions have distinct creation
        // times, with the approved one later.
        OpenSession(inspection, DateTimeOffset.UtcNow.AddMinutes(-1));
        Review("Rejected");
        Assert.Equal("Declined", completion.Read(Id).Status);
        // Finish is refused when the decision was not approval.
        Assert.Equal("VALIDATION_NOT_APPROVED", completion.Finish(Id, Export).Code);

        var approved = OpenSession(inspection, DateTimeOffset.UtcNow);
        Review("Approved");
        Assert.Equal("Approved", completion.Read(Id).Status);
        // Editing the staged source after approval breaks the hash the session was bound to.
        File.AppendAllText(Path.Combine(Candidate, "source.fbx"), "edited");
        var refused = completion.FinishExact(approved.Session.SessionId, approved.SessionSha256, Export);
        Assert.False(refused.Succeeded);
        Assert.Contains("source.fbx", refused.Message);
        // The refusal leaves the export folder absent or empty, with no partial copy.
        Assert.False(Directory.Exists(Export) && Directory.EnumerateFileSystemEntries(Export).Any());
    }

    [Fact]
    public void StagedCandidate_NeedsPreparationThatFallsBackToNeutralAndKeepsForeignFiles()
    {
        var inspection = Stage();
        // A Staged manifest has no modelResource; the session preparer reports that as its failure.
        var early = ValidationSessionPreparation.CreateDefault().Prepare(Request(inspection, DateTimeOffset.UtcNow));
        Assert.False(early.Succeeded);
        Assert.Equal("LEGACY_VALIDATION_SESSION_PREPARATION_FAILED", early.Code);

        var manifestPath = Path.Combine(Candidate, "candidate.json");
        // Preparation is tied to this manifest, ID and source hash.
        var prepared = BuildingCandidateSboxPreparer.PrepareSelected(Assets, manifestPath, Id, inspection.SourceSha256);
        Assert.True(prepared.Passed);
        var manifest = Manifest();
        Assert.Equal("NeutralInspectionFallback", (string?)manifest["sboxPreparation"]!["materialPolicy"]);
        Assert.Equal(0, (int)manifest["sboxPreparation"]!["importRotationYawDegrees"]!);
        // With no textures the neutral material is used, with no yaw and three runtime
        // dependencies.
        Assert.Equal(3, manifest["runtimeDependencies"]!.AsArray().Count);
        Assert.StartsWith("// Genesis Validator neutral inspection material.", File.ReadAllText(Path.Combine(Candidate, "inspection.vmat")));
        var orientation = JsonNode.Parse(File.ReadAllText(Path.Combine(Candidate, "orientation.json")))!;
        Assert.Equal("Selecting", (string?)orientation["status"]);
        // Orientation selection starts in Selecting and is tied to the source hash.
        Assert.Equal(inspection.SourceSha256, (string?)orientation["sourceSha256"]);

        var material = Path.Combine(Candidate, "inspection.vmat");
        File.WriteAllText(material, "// hand-made material");
        var refused = BuildingCandidateSboxPreparer.PrepareSelected(Assets, manifestPath, Id, inspection.SourceSha256);
        Assert.False(refused.Passed);
        // After a prepared output is edited, preparing again refuses rather than overwrite it. The
        // conflict is the last issue reported, and the edited file survives.
        Assert.Equal("SBOX_PREP_OUTPUT_CONFLICT", refused.Issues[^1].Code);
        Assert.Equal("// hand-made material", File.ReadAllText(material));
    }

    /// <summary>Writes the FBX (with the given textures beside it and referenced by it), inspects it and stages it.</summary>
    private BuildingAssetInspectionResult Stage(params string[] textures)
    {
        // Textures are written beside the FBX and referenced by it. Both steps are asserted here,
        // so a failure points at this step and not at the one that follows.
        var source = Path.Combine(root, "source");
        Directory.CreateDirectory(source);
        File.WriteAllBytes(Path.Combine(source, "loft.fbx"), TestFbx.House(["Brick", "Glass"], textures));
        foreach (var texture in textures) File.WriteAllBytes(Path.Combine(source, texture), Png(7));
        var inspection = BuildingAssetSourceInspector.Inspect(new BuildingAssetIntakeRequest(Path.Combine(source, "loft.fbx"), Id, "Modern Loft", BuildingAccessMode.NonEnterable));
        Assert.True(inspection.Passed);
        var staged = BuildingCandidateStager.Stage(new BuildingCandidateStagingRequest(inspection, "modern", Path.Combine(Assets, "gv", "candidates")));
        Assert.True(staged.Passed);
        return inspection;
    }

    private ValidationSessionPreparationRequest Request(BuildingAssetInspectionResult inspection, DateTimeOffset createdAtUtc) =>
        new("legacy-candidate", "building.exterior.v2", Assets, Guid.NewGuid(), createdAtUtc, null, null, Path.Combine(Candidate, "candidate.json"), inspection.LogicalId, inspection.SourceSha256);

    private ValidationSessionStore.VerifiedValidationSession OpenSession(BuildingAssetInspectionResult inspection, DateTimeOffset createdAtUtc)
    {
        // Preparing writes the session. Reading the current verified one back returns it together
        // with its hash.
        var prepared = ValidationSessionPreparation.CreateDefault().Prepare(Request(inspection, createdAtUtc));
        Assert.True(prepared.Succeeded, prepared.Message);
        return new ValidationSessionStore(Assets).ReadCurrentVerified().Value!;
    }

    /// <summary>Writes the decision for the current session as s&amp;box does: yaw 90°, scale 1.5.</summary>
    private void Review(string decision)
    {
        var verified = new ValidationSessionStore(Assets).ReadCurrentVerified().Value!;
        var session = verified.Session;
        // The evidence carries the session ID and the session's SHA-256, so it only matches this
        // exact session.
        var evidence = new ValidationSessionEvidence(1, "genesis-validation-evidence", session.SessionId, verified.SessionSha256, session.TargetKind, null, session.LegacyCandidate,
            session.ValidationProfileId, session.ValidationProfileVersion, decision, DateTimeOffset.UtcNow, OrientationYawDegrees: 90f, UniformScale: 1.5f);
        File.WriteAllBytes(Path.Combine(Assets, "gv", "validation-sessions", session.SessionId, "evidence.json"), ValidationSessionEvidenceJson.Serialize(evidence));
    }

    /// <summary>
    /// The manifest is read again each time, so it shows the latest preparation.
    /// </summary>
    private JsonNode Manifest() => JsonNode.Parse(File.ReadAllText(Path.Combine(Candidate, "candidate.json")))!;

    /// <summary>
    /// Equal seeds give equal bytes, so the exported texture can be compared with the one written
    /// by hand.
    /// </summary>
    private static byte[] Png(byte seed) => [137, 80, 78, 71, 13, 10, 26, 10, seed, 0, 0, 0, 0, 73, 69, 78, 68, 174, 66, 96, 130];
}
