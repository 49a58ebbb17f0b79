/*
 * Tests the managed building-package lifecycle end to end through BuildingLibraryStore, in a
 * temporary folder that each test instance creates and Dispose removes. WritePackage writes the
 * resource files and a manifest holding their hashes. ImportAndBegin imports that package as a
 * Draft and moves it to ValidationPending. ValidateInSbox goes further: it writes approved session
 * evidence, runs the validator with it and binds the report. The tests then check listing, export,
 * a refused report hash, a changed payload, a genre mismatch and a refused preflight report.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Genesis.BuildingContracts;
using Genesis.Validator.Core.BuildingLibrary;

namespace Genesis.Validator.Tests;

public sealed class ManagedPackageFlowTests : IDisposable
{
    private const string Id = "stone-cottage";
    /// <summary>
    /// A fresh GUID-named root per instance keeps each test's library, assets and package input
    /// apart from every other test's.
    /// </summary>
    private readonly string temp = Path.Combine(Path.GetTempPath(), "gv-managed-" + Guid.NewGuid().ToString("N"));
    private readonly BuildingLibraryStore store;

    public ManagedPackageFlowTests() => store = new BuildingLibraryStore(Path.Combine(temp, "library"));

    private string Assets => Path.Combine(temp, "Assets");

    public void Dispose()
    {
        if (Directory.Exists(temp)) Directory.Delete(temp, recursive: true);
    }

    [Fact]
    public void ValidatedPackageIsListedAndExportedWithItsApprovedReport()
    {
        var (packageSha, reportSha) = ValidateInSbox();

        var row = BuildingLibraryInventoryPresenter.Create(store.ReadCurrentSnapshot().Value!, store.Policy).Buildings.Single();
        // The inventory row shows the bound report as "Bound · " plus the first 12 hex characters
        // of its hash and an ellipsis. For example, a hash starting "0123456789ABCDEF" shows as
        // "Bound · 0123456789AB…".
        Assert.Equal(("Validated", "Bound · " + reportSha[..12] + "…"), (row.Lifecycle, row.ValidationResult));

        // Export needs both the expected package hash and the bound report hash, and refuses if
        // either does not match the catalog entry.
        var exported = store.ExportValidated(Id, Path.Combine(temp, "out"), packageSha, reportSha);
        Assert.True(exported.Succeeded, exported.Message);
        // The export folder is named from the building id and the manifest version, here
        // "stone-cottage-1.2.0".
        Assert.Equal(Path.Combine(temp, "out", Id + "-1.2.0"), exported.Value);
        SavedBuildingOutput.Verify(exported.Value!);
        Assert.True(File.Exists(Path.Combine(exported.Value!, "package", "prefabs", "cottage.prefab")));
        // The exported package copy must pass the same input verification as the original, so its
        // manifest and resource hashes still agree.
        Assert.True(store.VerifyPackageInput(Path.Combine(exported.Value!, "package")).Succeeded);
        using var report = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(exported.Value!, "validation", "report.json")));
        Assert.Equal("approved", report.RootElement.GetProperty("decision").GetString());
        // The report records the package hash that VerifyPackageInput computed, which ties the
        // approval to these exact bytes.
        Assert.Equal(packageSha, report.RootElement.GetProperty("packageSha256").GetString());
    }

    [Fact]
    public void ExportRefusesAReportHashThatIsNotTheBoundOne()
    {
        var (packageSha, _) = ValidateInSbox();

        // A 64-character value has the shape of a SHA-256 hex hash, but it is not the hash bound
        // to this entry.
        var exported = store.ExportValidated(Id, Path.Combine(temp, "out"), packageSha, new string('0', 64));

        Assert.Equal("EXPORT_REPORT_MISMATCH", exported.Code);
        // The refusal comes before anything is written, so no output folder is created.
        Assert.False(Directory.Exists(Path.Combine(temp, "out")));
    }

    [Fact]
    public void PayloadChangedAfterImportFailsTheRunAndCancelReturnsToDraft()
    {
        var receipt = ImportAndBegin();
        // Appending one byte changes the model's SHA-256, so it no longer matches the manifest's
        // recorded hash.
        File.AppendAllText(Path.Combine(receipt.ManagedPackagePath, "models", "cottage.vmdl"), "!");

        var run = ManagedBuildingValidationRunner.Run(store, Id);

        Assert.False(run.Succeeded);
        Assert.Equal("MANAGED_PACKAGE_CONTRACT_FAILED", run.Code);
        // The failure message names the resource by its manifest-relative path with forward
        // slashes.
        Assert.Contains("models/cottage.vmdl", run.Message);
        // Cancelling from ValidationPending returns the entry to Draft.
        Assert.True(store.CancelValidation(Id).Succeeded);
        Assert.Equal(BuildingCatalogLifecycleState.Draft, Entry().Lifecycle);
    }

    [Fact]
    public void ImportRefusesAProfileBuiltUponAnotherGenre()
    {
        // The manifest's genre "modern" does not fit the package's "medieval_fantasy_v1" profile,
        // so the import is refused.
        var imported = store.ImportDraft(WritePackage(genre: "modern"));

        Assert.Equal("PACKAGE_PROFILE_GENRE_MISMATCH", imported.Code);
        // A refused import leaves the catalog empty.
        Assert.Empty(store.ReadCurrentSnapshot().Value!.Buildings);
    }

    [Fact]
    public void PreflightReportCannotBeApplied()
    {
        ImportAndBegin();
        // Without engine evidence, the runner can only produce a report with the "preflight"
        // decision.
        var run = ManagedBuildingValidationRunner.Run(store, Id);
        Assert.Equal("preflight", run.Report?.Decision);

        var applied = store.ApplyApprovedValidationReport(run.ReportPath!);
        File.Delete(run.ReportPath!);

        Assert.Equal("VALIDATION_REPORT_NOT_APPROVED", applied.Code);
        // The failed apply leaves the entry in ValidationPending with no report hash bound.
        Assert.Equal((BuildingCatalogLifecycleState.ValidationPending, (string?)null), (Entry().Lifecycle, Entry().ValidationReportSha256));
    }

    /// <summary>
    /// The app's chain: import, begin, preflight run, session, approved s&amp;box evidence, run with
    /// that evidence, bind the report. Returns the package hash and the bound report hash.
    /// </summary>
    private (string PackageSha256, string ReportSha256) ValidateInSbox()
    {
        var packageRoot = WritePackage();
        var verified = store.VerifyPackageInput(packageRoot);
        Assert.True(verified.Succeeded, verified.Message);
        // The hash the import receipt records must equal the one VerifyPackageInput computes for
        // the same folder.
        Assert.Equal(verified.Value, ImportAndBegin(packageRoot).PackageSha256);

        var preflight = ManagedBuildingValidationRunner.Run(store, Id);
        Assert.True(preflight.Succeeded, preflight.Message);
        File.Delete(preflight.ReportPath!);
        var prepared = ValidationSessionPreparation.CreateDefault().Prepare(new ValidationSessionPreparationRequest(
            "managed-package", null!, Assets, Guid.NewGuid(), DateTimeOffset.UtcNow, store, Id));
        Assert.True(prepared.Succeeded, prepared.Message);

        // s&box writes its decision beside the session; the app reads it back through the evidence store.
        var session = new ValidationSessionStore(Assets).ReadCurrentVerified().Value!;
        // The evidence echoes the session id, the upper-cased session hash, the managed package
        // and the profile id, so the evidence store accepts it for this session. The observed
        // render values passed here are the width 20 and height 12 asserted on the report below.
        var written = new ValidationSessionEvidence(1, "genesis-validation-evidence", session.Session.SessionId,
            session.SessionSha256.ToUpperInvariant(), "managed-package", session.Session.ManagedPackage, null,
            session.Session.ValidationProfileId, 1, "Approved", DateTimeOffset.UtcNow, true, 90, 20, 16, 12, "door-clearance",
            "prefab", 1f, 6f, 1f / 6, 1.8f, "bounds", "citizen", 0, 0, 1.8f, 1.8f, 1.1f, 2f, UniformScale: 2f);
        // The evidence goes where the evidence store looks: gv/validation-sessions/<session
        // id>/evidence.json under Assets.
        File.WriteAllBytes(Path.Combine(Assets, "gv", "validation-sessions", session.Session.SessionId, "evidence.json"),
            ValidationSessionEvidenceJson.Serialize(written));
        var read = new ValidationSessionEvidenceStore(Assets).Read(session);
        Assert.True(read.Succeeded, read.Message);

        var run = ManagedBuildingValidationRunner.RunWithSboxEvidence(store, Id, SboxEvidence(read.Value!));
        Assert.True(run.Succeeded, run.Message);
        Assert.Equal(("approved", 20.0, 12.0), (run.Report!.Decision, run.Report.Measurements.Width, run.Report.Measurements.Height));
        // Convert.ToHexString gives upper-case hex, the form compared with the bound hash below.
        var reportSha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(run.ReportPath!)));
        var bound = store.ApplyApprovedValidationReport(run.ReportPath!);
        // The report file is removed after binding, and the entry keeps only its hash.
        File.Delete(run.ReportPath!);
        Assert.True(bound.Succeeded, bound.Message);
        Assert.Equal(reportSha, bound.Value!.ValidationReportSha256);
        return (verified.Value!, reportSha);
    }

    /// <summary>As MainWindow.TryReadManagedSessionEvidence builds it.</summary>
    private static ManagedBuildingSboxEvidence SboxEvidence(ValidationSessionEvidence e) => new(
        e.ManagedPackage!.BuildingId, e.ManagedPackage.PackageVersion, e.ManagedPackage.PackageSha256, e.Decision,
        e.FrontConfirmed!.Value, checked((int)e.OrientationYawDegrees!.Value), e.ObservedRenderWidth!.Value,
        e.ObservedRenderDepth!.Value, e.ObservedRenderHeight!.Value, e.CalibrationMethod!, e.DoorGeometrySource!,
        e.MeasuredNativeDoorClearHeight!.Value, e.NativeBuildingHeight!.Value, e.DoorToBuildingHeightRatio!.Value,
        e.PlayerReferenceHeight!.Value, e.PlayerVisualMeasurementMethod!, e.PlayerVisualSource!, e.PlayerVisualRootZ!.Value,
        e.PlayerVisualBottomZ!.Value, e.PlayerVisualTopZ!.Value, e.MeasuredStandardPlayerVisualHeight!.Value,
        e.DoorHeightMultiplier!.Value, e.TargetDoorClearHeight!.Value, e.UniformScale!.Value, e.ReviewedAtUtc);

    /// <summary>
    /// With no root given, a fresh default package is written first. Either way the entry must
    /// start as Draft before validation begins.
    /// </summary>
    private BuildingPackageImportReceipt ImportAndBegin(string? packageRoot = null)
    {
        var imported = store.ImportDraft(packageRoot ?? WritePackage());
        Assert.True(imported.Succeeded, imported.Message);
        Assert.Equal(BuildingCatalogLifecycleState.Draft, Entry().Lifecycle);
        Assert.True(store.BeginValidation(Id).Succeeded);
        return imported.Value!;
    }

    /// <summary>
    /// Single throws if the building is missing or listed twice, so every caller also asserts
    /// exactly one entry.
    /// </summary>
    private BuildingCatalogEntry Entry() => store.ReadCurrentSnapshot().Value!.Buildings.Single(entry => entry.BuildingId == Id);

    private string WritePackage(string genre = "medieval-fantasy")
    {
        // Each call writes into the same "input" folder, so a second call overwrites the files of
        // the first.
        var root = Path.Combine(temp, "input");
        var resources = new[]
        {
            ("prefabs/cottage.prefab", BuildingPackageResourceKind.Prefab, "{\"root\":\"cottage\"}"),
            ("models/cottage.vmdl", BuildingPackageResourceKind.Model, "model"),
            ("metadata/credits.json", BuildingPackageResourceKind.Metadata, "{\"author\":\"test\"}"),
        }.Select(file =>
        {
            var bytes = Encoding.UTF8.GetBytes(file.Item3);
            var path = Path.Combine(root, file.Item1);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
            // Each resource records its upper-case SHA-256 hex and its byte length, which import
            // and verification compare with the files on disk.
            return new BuildingPackageResource(file.Item1, file.Item2, Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length);
        }).ToArray();
        var package = new BuildingPackage(1, Id, "1.2.0", "Stone Cottage", genre, ["medieval_fantasy_v1"],
            BuildingPackageAccessMode.NonEnterable, "prefabs/cottage.prefab", 1.8,
            new BuildingPackageMeasurements("m", 10, 8, 6, 0, new BuildingPackagePoint(5, 0, 0), "south", "authored"), resources);
        // The manifest is written after all resources, once their hashes are known.
        File.WriteAllText(Path.Combine(root, "building-package.json"), BuildingPackageJson.Serialize(package));
        return root;
    }
}
