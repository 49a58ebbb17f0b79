/*
 * Keeps a catalog of managed buildings and moves each one through lifecycle states. Import copies
 * a verified package in as a Draft; Transition moves a Draft to ValidationPending and back; an
 * approved report moves ValidationPending to Validated; and export copies a validated package with
 * its report to a folder. ImportDraft, Transition and ApplyApprovedValidationReport take the gate
 * lock for their read-modify-write of the catalog, and the catalog and report files are written
 * through a temporary file and a move. Package copies and reports are stored under their SHA-256
 * and hashed again when read back, so a changed copy fails instead of being used. Public
 * operations pass through Guard, which turns the listed exception kinds into failure results.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Genesis.BuildingContracts;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// The local managed-building library: <c>catalog.json</c>, immutable package copies under
/// <c>packages/&lt;id&gt;/&lt;manifest SHA-256&gt;</c> and bound reports under
/// <c>reports/&lt;id&gt;/&lt;report SHA-256&gt;.json</c>. Failures come back as results, not exceptions.
/// </summary>
public sealed class BuildingLibraryStore
{
    private const string ManifestName = "building-package.json";

    /// <summary>
    /// Web defaults give camelCase names, enums are written by name, and reading the catalog
    /// enforces nullable annotations and required constructor parameters.
    /// </summary>
    private static readonly JsonSerializerOptions CatalogOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        WriteIndented = true,
    };

    private readonly string root;
    /// <summary>
    /// Serializes catalog updates made through this instance; as a private instance lock, it does
    /// not coordinate separate store instances or processes.
    /// </summary>
    private readonly object gate = new();

    public BuildingLibraryStore() : this(BuildingLibraryLocation.Version1Root)
    {
    }

    public BuildingLibraryStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        this.root = Path.GetFullPath(root);
    }

    public BuildingLibraryPolicy Policy { get; } = BuildingLibraryPolicy.Default;

    private string CatalogPath => Path.Combine(root, "catalog.json");

    /// <summary>The package copy of a ValidationPending entry, with the manifest bytes that still hash to it.</summary>
    internal sealed record PendingPackage(BuildingCatalogEntry Entry, string PackageRoot, byte[] ManifestBytes);

    /// <summary>
    /// Writes an empty catalog only when none exists, then returns what is on disk.
    /// </summary>
    public BuildingLibraryResult<BuildingCatalogSnapshot> EnsureInitialized() => Guard("LIBRARY_INITIALIZE_FAILED", () =>
    {
        Directory.CreateDirectory(root);
        if (!File.Exists(CatalogPath)) WriteCatalog(new BuildingCatalogSnapshot([]));
        return Success(ReadCatalog(), "LIBRARY_READY", "The building library is ready.");
    });

    public BuildingLibraryResult<BuildingCatalogSnapshot> ReadCurrentSnapshot() => Guard("LIBRARY_CATALOG_UNREADABLE", () =>
        Success(ReadCatalog(), "LIBRARY_CATALOG_READ", "The building catalog was read."));

    /// <summary>
    /// Returns the manifest hash of a valid package; a contract failure becomes
    /// PACKAGE_INPUT_INVALID with the failed issues joined in its message.
    /// </summary>
    public BuildingLibraryResult<string> VerifyPackageInput(string packageRoot) => Guard("PACKAGE_INPUT_INVALID", () =>
        Success(ReadVerifiedPackage(packageRoot).Sha256, "PACKAGE_INPUT_VERIFIED", "The building package passed its contract checks."));

    /// <summary>
    /// Copies a verified package into the library as a Draft of Validator origin. A building id
    /// already in the library is replaced only by a different package and never while it is
    /// being validated.
    /// </summary>
    public BuildingLibraryResult<BuildingPackageImportReceipt> ImportDraft(string packageRoot) => Guard("PACKAGE_IMPORT_FAILED", () =>
    {
        var (package, sha256) = ReadVerifiedPackage(packageRoot);
        // Each compatible profile must have a Version1 rule whose required genre is the package's
        // genre; a profile id for which Find returns null is reported as well.
        var unmatched = package.CompatibleProfileIds.Where(profileId =>
            BuildingProfileCompatibilityRules.Find(BuildingProfileCompatibilityRules.Version1, profileId)?.RequiredGenreId != package.GenreId)
            .ToArray();
        if (unmatched.Length > 0)
        {
            return BuildingLibraryResult<BuildingPackageImportReceipt>.Failure("PACKAGE_PROFILE_GENRE_MISMATCH",
                $"Profiles {string.Join(", ", unmatched)} do not build upon genre '{package.GenreId}'.");
        }

        lock (gate)
        {
            Directory.CreateDirectory(root);
            var catalog = ReadCatalog();
            var existing = catalog.Buildings.FirstOrDefault(entry => entry.BuildingId == package.BuildingId);
            // Import is refused when the same package hash is already listed, in any state, or
            // when the id is ValidationPending. A different package for an id in any other state
            // replaces that entry as a new Draft.
            if (existing is not null && (SameHash(existing.PackageSha256, sha256)
                || existing.Lifecycle == BuildingCatalogLifecycleState.ValidationPending))
            {
                return BuildingLibraryResult<BuildingPackageImportReceipt>.Failure("BUILDING_ALREADY_IN_LIBRARY",
                    $"Building '{package.BuildingId}' is already in the library as {existing.Lifecycle}.");
            }

            // Copies are addressed by id and hash, so an existing folder for the same hash is
            // reused without copying again.
            var copy = PackagePath(package.BuildingId, sha256);
            if (!Directory.Exists(copy))
            {
                // The files are copied into a uniquely named staging folder that is then moved, so
                // no partial copy sits at the final path. The finally block removes the staging
                // folder when the move did not happen.
                var staging = Path.Combine(root, "packages", package.BuildingId, ".tmp-" + Guid.NewGuid().ToString("N"));
                try
                {
                    CopyTree(Path.GetFullPath(packageRoot), staging);
                    Directory.Move(staging, copy);
                }
                finally
                {
                    if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
                }
            }

            // The copy is verified and hashed again before the catalog points at it.
            if (!SameHash(ReadVerifiedPackage(copy).Sha256, sha256))
                throw new InvalidDataException("The library copy of the package does not match the verified input.");
            var draft = new BuildingCatalogEntry(package.BuildingId, package.DisplayName, package.PackageVersion, sha256,
                package.CompatibleProfileIds.ToArray(), BuildingCatalogLifecycleState.Draft, BuildingCatalogOrigin.ValidatorV2);
            // Dropping any entry with this id before appending keeps one entry per building id.
            WriteCatalog(new BuildingCatalogSnapshot(catalog.Buildings.Where(entry => entry.BuildingId != draft.BuildingId).Append(draft).ToArray()));
            return BuildingLibraryResult<BuildingPackageImportReceipt>.Success(
                new BuildingPackageImportReceipt(draft.BuildingId, draft.PackageVersion, sha256, copy),
                "PACKAGE_IMPORTED_DRAFT",
                $"Imported {draft.BuildingId} {draft.PackageVersion} as a Draft.");
        }
    });

    public BuildingLibraryResult<BuildingCatalogEntry> BeginValidation(string buildingId) =>
        Transition(buildingId, BuildingCatalogLifecycleState.Draft, BuildingCatalogLifecycleState.ValidationPending, "VALIDATION_BEGUN");

    public BuildingLibraryResult<BuildingCatalogEntry> CancelValidation(string buildingId) =>
        Transition(buildingId, BuildingCatalogLifecycleState.ValidationPending, BuildingCatalogLifecycleState.Draft, "VALIDATION_CANCELLED");

    /// <summary>
    /// Binds an approved, s&amp;box-calibrated report to the ValidationPending entry whose exact
    /// package it names; the library keeps its own copy of the report bytes.
    /// </summary>
    public BuildingLibraryResult<BuildingValidationAttachmentReceipt> ApplyApprovedValidationReport(string reportPath) =>
        Guard("VALIDATION_REPORT_INVALID", () =>
        {
            // The hash is taken over the exact bytes read here, and those same bytes are what is
            // kept.
            var bytes = File.ReadAllBytes(reportPath);
            var report = BuildingValidationReportJson.Deserialize(Encoding.UTF8.GetString(bytes));
            // Two things are required: the decision must be Approved, and the measurement basis
            // must start with the uniform calibration prefix.
            if (report.Decision != BuildingValidationReport.Approved || !report.Measurements.MeasurementBasis.StartsWith(
                    ManagedBuildingValidationRunner.UniformCalibrationBasisPrefix, StringComparison.Ordinal))
            {
                return BuildingLibraryResult<BuildingValidationAttachmentReceipt>.Failure("VALIDATION_REPORT_NOT_APPROVED",
                    "Only an approved report calibrated in s&box can be bound.");
            }

            lock (gate)
            {
                var catalog = ReadCatalog();
                var entry = catalog.Buildings.FirstOrDefault(item => item.BuildingId == report.BuildingId);
                // The report must name the pending entry's package version and its package hash.
                if (entry is null || entry.Lifecycle != BuildingCatalogLifecycleState.ValidationPending
                    || entry.PackageVersion != report.PackageVersion || !SameHash(entry.PackageSha256, report.PackageSha256))
                {
                    return BuildingLibraryResult<BuildingValidationAttachmentReceipt>.Failure("VALIDATION_REPORT_PACKAGE_MISMATCH",
                        $"No building awaiting validation has the exact package this report names ({report.BuildingId} {report.PackageVersion}).");
                }

                var reportSha256 = Convert.ToHexString(SHA256.HashData(bytes));
                var kept = ReportPath(entry.BuildingId, reportSha256);
                // Reports are named by their hash, so an existing file already holds these bytes
                // and is not written again.
                if (!File.Exists(kept)) WriteAtomic(kept, bytes);
                WriteCatalog(Replace(catalog, entry with
                {
                    Lifecycle = BuildingCatalogLifecycleState.Validated,
                    ValidationReportSha256 = reportSha256,
                }));
                return BuildingLibraryResult<BuildingValidationAttachmentReceipt>.Success(
                    new BuildingValidationAttachmentReceipt(entry.BuildingId, entry.PackageSha256, reportSha256, kept),
                    "VALIDATION_REPORT_BOUND",
                    $"The approved report is bound to {entry.BuildingId} {entry.PackageVersion}.");
            }
        });

    /// <summary>
    /// Writes <c>&lt;destination&gt;/&lt;id&gt;-&lt;version&gt;</c> with the package under <c>package/</c>
    /// and <c>validation/report.json</c>, then records it as saved Validator output. The package
    /// folder holds only its own files, so the saved output opened again passes its file checks.
    /// </summary>
    public BuildingLibraryResult<string> ExportValidated(
        string buildingId,
        string destination,
        string? expectedPackageSha256 = null,
        string? expectedReportSha256 = null) => Guard("BUILDING_EXPORT_FAILED", () =>
    {
        var entry = ReadCatalog().Buildings.FirstOrDefault(item => item.BuildingId == buildingId);
        // Export needs a bound report and one of the four post-validation states; for example, an
        // entry still at ValidationPending fails here.
        if (entry?.ValidationReportSha256 is null || entry.Lifecycle is not (BuildingCatalogLifecycleState.Validated
                or BuildingCatalogLifecycleState.Approved or BuildingCatalogLifecycleState.Inactive or BuildingCatalogLifecycleState.Active))
        {
            return BuildingLibraryResult<string>.Failure("BUILDING_NOT_VALIDATED", $"Building '{buildingId}' has no bound validation report.");
        }

        // The optional expected hashes tie the export to the package and report that were
        // approved; passing null skips that check.
        if (expectedPackageSha256 is not null && !SameHash(expectedPackageSha256, entry.PackageSha256))
            return BuildingLibraryResult<string>.Failure("EXPORT_PACKAGE_MISMATCH", "The library holds a different package than the one approved.");
        if (expectedReportSha256 is not null && !SameHash(expectedReportSha256, entry.ValidationReportSha256))
            return BuildingLibraryResult<string>.Failure("EXPORT_REPORT_MISMATCH", "The bound validation report is not the one approved.");

        var packageCopy = PackagePath(entry.BuildingId, entry.PackageSha256);
        var reportBytes = File.ReadAllBytes(ReportPath(entry.BuildingId, entry.ValidationReportSha256));
        // Both the package copy and the report bytes are hashed again before anything is written
        // to the destination.
        if (!SameHash(ReadVerifiedPackage(packageCopy).Sha256, entry.PackageSha256)
            || !SameHash(Convert.ToHexString(SHA256.HashData(reportBytes)), entry.ValidationReportSha256))
        {
            throw new InvalidDataException("The library copy of the package or its report has changed.");
        }

        // The folder name joins id and version; for example, id tavern and version 1.2.0 give
        // tavern-1.2.0.
        var target = Path.GetFullPath(Path.Combine(destination, $"{entry.BuildingId}-{entry.PackageVersion}"));
        if (Directory.Exists(target) || File.Exists(target))
            return BuildingLibraryResult<string>.Failure("EXPORT_DESTINATION_EXISTS", $"'{target}' already exists.");
        // A failure while writing removes the partly written target and rethrows, and Guard turns
        // it into BUILDING_EXPORT_FAILED when it is one of the kinds it catches.
        try
        {
            CopyTree(packageCopy, Path.Combine(target, "package"));
            Directory.CreateDirectory(Path.Combine(target, "validation"));
            // CreateNew fails instead of overwriting a report file that already exists.
            using (var stream = new FileStream(Path.Combine(target, "validation", "report.json"), FileMode.CreateNew))
                stream.Write(reportBytes);
            SavedBuildingOutput.Record(target);
        }
        catch
        {
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            throw;
        }

        return BuildingLibraryResult<string>.Success(target, "BUILDING_EXPORTED", $"Saved {entry.BuildingId} {entry.PackageVersion} to {target}.");
    });

    /// <summary>
    /// Returns the manifest bytes that were hashed, so callers work from exactly the bytes just
    /// checked rather than reading the file again.
    /// </summary>
    internal BuildingLibraryResult<PendingPackage> ReadPendingPackage(string buildingId) => Guard("MANAGED_PACKAGE_UNREADABLE", () =>
    {
        var entry = ReadCatalog().Buildings.FirstOrDefault(item => item.BuildingId == buildingId);
        if (entry?.Lifecycle != BuildingCatalogLifecycleState.ValidationPending)
            return BuildingLibraryResult<PendingPackage>.Failure("BUILDING_NOT_PENDING", $"Building '{buildingId}' is not awaiting validation.");
        var packageRoot = PackagePath(entry.BuildingId, entry.PackageSha256);
        var manifestBytes = File.ReadAllBytes(Path.Combine(packageRoot, ManifestName));
        if (!SameHash(BuildingPackageIdentity.ComputeManifestSha256(manifestBytes), entry.PackageSha256))
            throw new InvalidDataException("The library copy of the package manifest has changed.");
        return BuildingLibraryResult<PendingPackage>.Success(new PendingPackage(entry, packageRoot, manifestBytes),
            "MANAGED_PACKAGE_READ", "The managed package copy was read.");
    });

    /// <summary>
    /// Changes an entry's state only while it is in the expected from state; otherwise the failure
    /// names the actual state, or says that the entry is missing.
    /// </summary>
    private BuildingLibraryResult<BuildingCatalogEntry> Transition(
        string buildingId,
        BuildingCatalogLifecycleState from,
        BuildingCatalogLifecycleState to,
        string code) => Guard("BUILDING_LIFECYCLE_UPDATE_FAILED", () =>
    {
        lock (gate)
        {
            var catalog = ReadCatalog();
            var entry = catalog.Buildings.FirstOrDefault(item => item.BuildingId == buildingId);
            if (entry is null || entry.Lifecycle != from)
            {
                return BuildingLibraryResult<BuildingCatalogEntry>.Failure("BUILDING_LIFECYCLE_CONFLICT",
                    $"Building '{buildingId}' is {entry?.Lifecycle.ToString() ?? "not in the library"}, not {from}.");
            }

            var updated = entry with { Lifecycle = to };
            WriteCatalog(Replace(catalog, updated));
            return BuildingLibraryResult<BuildingCatalogEntry>.Success(updated, code, $"Building '{buildingId}' is now {to}.");
        }
    });

    /// <summary>Reads a package folder and runs the contract checks over its manifest and files.</summary>
    private static (BuildingPackage Package, string Sha256) ReadVerifiedPackage(string packageRoot)
    {
        // The path is made full first, so the reparse-point check and payload enumeration both see
        // the same absolute root.
        packageRoot = Path.GetFullPath(packageRoot);
        ManagedBuildingValidationRunner.RejectReparsePoints(packageRoot);
        var manifestBytes = File.ReadAllBytes(Path.Combine(packageRoot, ManifestName));
        var package = BuildingPackageJson.Deserialize(ManagedBuildingValidationRunner.DecodeUtf8(manifestBytes));
        var payload = ManagedBuildingValidationRunner.EnumeratePayload(packageRoot, package);
        var result = BuildingPackageValidator.Validate(package, payload);
        // Only issues with a Failed outcome go into the exception message, joined with " | ".
        if (!result.IsValid)
        {
            throw new InvalidDataException(string.Join(" | ", result.Issues
                .Where(issue => issue.Outcome == BuildingContractCheckOutcome.Failed)
                .Select(issue => issue.Code + ": " + issue.Message)));
        }

        return (package, BuildingPackageIdentity.ComputeManifestSha256(manifestBytes));
    }

    /// <summary>
    /// A missing catalog file reads as empty, but a catalog file that deserializes to null is an
    /// error.
    /// </summary>
    private BuildingCatalogSnapshot ReadCatalog() => File.Exists(CatalogPath)
        ? JsonSerializer.Deserialize<BuildingCatalogSnapshot>(File.ReadAllBytes(CatalogPath), CatalogOptions)
            ?? throw new InvalidDataException("The building catalog is empty.")
        : new BuildingCatalogSnapshot([]);

    private void WriteCatalog(BuildingCatalogSnapshot catalog) =>
        WriteAtomic(CatalogPath, JsonSerializer.SerializeToUtf8Bytes(catalog, CatalogOptions));

    /// <summary>
    /// Entries keep their order; only the entry with the same id is swapped out.
    /// </summary>
    private static BuildingCatalogSnapshot Replace(BuildingCatalogSnapshot catalog, BuildingCatalogEntry updated) =>
        new(catalog.Buildings.Select(entry => entry.BuildingId == updated.BuildingId ? updated : entry).ToArray());

    /// <summary>
    /// The hash is uppercased so the path does not depend on the case of the hash passed in.
    /// </summary>
    private string PackagePath(string buildingId, string packageSha256) =>
        Path.Combine(root, "packages", buildingId, packageSha256.ToUpperInvariant());

    private string ReportPath(string buildingId, string reportSha256) =>
        Path.Combine(root, "reports", buildingId, reportSha256.ToUpperInvariant() + ".json");

    /// <summary>
    /// The temporary name is unique for each write, and the finally block removes it when writing
    /// or moving fails.
    /// </summary>
    private static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Only files are copied, so empty folders are not reproduced; with overwrite set to false, a
    /// name collision fails instead of replacing a file.
    /// </summary>
    private static void CopyTree(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: false);
        }
    }

    /// <summary>
    /// A null first hash never matches anything, not even another null.
    /// </summary>
    private static bool SameHash(string? first, string? second) =>
        first is not null && string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

    private static BuildingLibraryResult<BuildingCatalogSnapshot> Success(BuildingCatalogSnapshot snapshot, string code, string message) =>
        BuildingLibraryResult<BuildingCatalogSnapshot>.Success(snapshot, code, message);

    private static BuildingLibraryResult<string> Success(string value, string code, string message) =>
        BuildingLibraryResult<string>.Success(value, code, message);

    /// <summary>IO, access, argument, format and JSON errors become a failure result with the given code.</summary>
    private static BuildingLibraryResult<T> Guard<T>(string failureCode, Func<BuildingLibraryResult<T>> action)
        where T : class
    {
        // Exceptions of other kinds are not caught and still propagate to the caller.
        try
        {
            return action();
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException or NotSupportedException)
        {
            return BuildingLibraryResult<T>.Failure(failureCode, exception.Message);
        }
    }
}
