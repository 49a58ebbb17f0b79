/*
 * Validates a building package that the library store holds as pending and turns the result into a
 * JSON report. Run reads the pending copy, rejects reparse points, decodes and deserializes the
 * manifest, hashes every payload file and hands both to the contract validator. Optional s&box
 * evidence must match the entry exactly and be Approved; it then rescales the measurements and
 * upgrades the decision. Failures come back as an unsuccessful run with a code and message, and
 * the public entry points use the current UTC clock and a fresh GUID.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Genesis.BuildingContracts;

namespace Genesis.Validator.Core.BuildingLibrary;

public static partial class ManagedBuildingValidationRunner
{
    private const string ProductName = "Genesis Validator";
    private const string ProductVersion = "1.0.0";
    /// <summary>
    /// ScaleMeasurements puts this text, followed by the scale, at the start of the calibration
    /// basis string.
    /// </summary>
    internal const string UniformCalibrationBasisPrefix = "Validator-approved uniform doorway calibration scale ";

    public static ManagedBuildingValidationRun Run(
        BuildingLibraryStore store,
        string buildingId) =>
        Run(store, buildingId, evidence: null, () => DateTimeOffset.UtcNow, Guid.NewGuid);

    public static ManagedBuildingValidationRun RunWithSboxEvidence(
        BuildingLibraryStore store,
        string buildingId,
        ManagedBuildingSboxEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        return Run(store, buildingId, evidence, () => DateTimeOffset.UtcNow, Guid.NewGuid);
    }

    /// <summary>
    /// Lets the clock and the report-id source be supplied instead of the real UTC time and
    /// Guid.NewGuid.
    /// </summary>
    internal static ManagedBuildingValidationRun Run(
        BuildingLibraryStore store,
        string buildingId,
        Func<DateTimeOffset> utcNow,
        Func<Guid> newGuid) =>
        Run(store, buildingId, evidence: null, utcNow, newGuid);

    /// <summary>
    /// Checks the ValidationPending entry's immutable package copy and writes the report to a
    /// private temporary file that the caller deletes. Only a run with Approved s&amp;box evidence
    /// for the exact package gives an "approved" report; without evidence it is a preflight report.
    /// </summary>
    private static ManagedBuildingValidationRun Run(
        BuildingLibraryStore store,
        string buildingId,
        ManagedBuildingSboxEvidence? evidence,
        Func<DateTimeOffset> utcNow,
        Func<Guid> newGuid)
    {
        ArgumentNullException.ThrowIfNull(store);
        var pending = store.ReadPendingPackage(buildingId);
        // A failed read, or a read with no value, passes the store's own code and message through
        // unchanged.
        if (!pending.Succeeded || pending.Value is not { } copy)
            return Failure(pending.Code, pending.Message);

        var entry = copy.Entry;
        try
        {
            // Runs before the payload is enumerated, so a package containing any reparse point
            // fails with MANAGED_VALIDATION_FAILED before its files are read.
            RejectReparsePoints(copy.PackageRoot);
            var package = BuildingPackageJson.Deserialize(DecodeUtf8(copy.ManifestBytes));
            var contract = BuildingPackageValidator.Validate(package, EnumeratePayload(copy.PackageRoot, package));
            if (!contract.IsValid)
                return Failure("MANAGED_PACKAGE_CONTRACT_FAILED", JoinIssues(contract));

            var measurements = package.Measurements;
            var decision = BuildingValidationReport.Preflight;
            if (evidence is not null)
            {
                // Building id and version must match exactly, while the hash is compared ignoring
                // case so that upper- and lowercase hex digests still match.
                if (evidence.BuildingId != entry.BuildingId || evidence.PackageVersion != entry.PackageVersion
                    || !string.Equals(evidence.PackageSha256, entry.PackageSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return Failure("SBOX_EVIDENCE_MISMATCH", "The s&box evidence was recorded for a different package.");
                }

                // The comparison is ordinal, so "approved" in lowercase is rejected.
                if (evidence.Decision != "Approved")
                    return Failure("SBOX_EVIDENCE_NOT_APPROVED", $"The building was {evidence.Decision} in s&box, not Approved.");
                // Only approved evidence rescales measurements; a preflight report keeps the
                // manifest values.
                measurements = ScaleMeasurements(measurements, evidence.UniformScale);
                decision = BuildingValidationReport.Approved;
            }

            // The report id is a hyphenated "D" GUID, the clock is read once, and the summary is
            // built from the same checks stored in the report.
            var report = new BuildingValidationReport(1, newGuid().ToString("D"), entry.BuildingId, entry.PackageVersion,
                entry.PackageSha256, decision, utcNow(), ProductName, ProductVersion, measurements, contract.Checks,
                BuildingValidationSummary.From(contract.Checks));
            var json = BuildingValidationReportJson.Serialize(report);
            var reportPath = Path.GetTempFileName();
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(reportPath, json, new UTF8Encoding(false));
            return new ManagedBuildingValidationRun(true,
                evidence is null ? "MANAGED_PACKAGE_CHECKS_PASSED" : "MANAGED_VALIDATION_APPROVED",
                evidence is null
                    ? "The managed package passed its contract checks."
                    : "The managed package passed its checks and its s&box calibration was applied.",
                report, json, reportPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException or ArgumentException)
        {
            // Only the listed exception types become failures; any other exception propagates to
            // the caller.
            return Failure("MANAGED_VALIDATION_FAILED", exception.Message);
        }
    }

    internal static BuildingPackagePayloadEntry[] EnumeratePayload(
        string packageRoot,
        BuildingPackage package)
    {
        // The manifest is left out by comparing full paths while ignoring case.
        var manifestPath = Path.GetFullPath(Path.Combine(packageRoot, "building-package.json"));
        return Directory.EnumerateFiles(packageRoot, "*", SearchOption.AllDirectories)
            .Select(Path.GetFullPath)
            .Where(path => !string.Equals(path, manifestPath, StringComparison.OrdinalIgnoreCase))
            .Select(path =>
            {
                // Separators are normalised, so "doors\frame.json" becomes "doors/frame.json" and
                // is then matched ordinally against the manifest's resource paths.
                var relative = Path.GetRelativePath(packageRoot, path).Replace('\\', '/');
                var bytes = File.ReadAllBytes(path);
                var resource = package.Resources.FirstOrDefault(item =>
                    string.Equals(item.Path, relative, StringComparison.Ordinal));
                // The hash is uppercase hex. Text is kept only for Metadata resources, so files
                // not listed in the manifest carry null text.
                return new BuildingPackagePayloadEntry(
                    relative,
                    Convert.ToHexString(SHA256.HashData(bytes)),
                    bytes.Length,
                    resource?.Kind == BuildingPackageResourceKind.Metadata
                        ? Encoding.UTF8.GetString(bytes)
                        : null);
            })
            .OrderBy(entry => entry.Path, StringComparer.Ordinal)
            .ToArray();
    }

    internal static void RejectReparsePoints(string packageRoot)
    {
        // The root is prepended so that the package folder itself is checked as well as everything
        // under it.
        var hasReparsePoint = Directory
            .EnumerateFileSystemEntries(packageRoot, "*", SearchOption.AllDirectories)
            .Prepend(packageRoot)
            .Any(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0);
        if (hasReparsePoint)
            throw new InvalidDataException("Managed packages cannot contain reparse points.");
    }

    /// <summary>
    /// Two issues become "A1: first | B2: second".
    /// </summary>
    private static string JoinIssues(BuildingContractValidationResult result) =>
        string.Join(" | ", result.Issues.Select(issue => issue.Code + ": " + issue.Message));

    internal static string DecodeUtf8(ReadOnlySpan<byte> bytes)
    {
        // A leading EF BB BF byte order mark is dropped. Invalid bytes throw
        // DecoderFallbackException, an ArgumentException, which Run reports as
        // MANAGED_VALIDATION_FAILED.
        if (bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf)
            bytes = bytes[3..];
        return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
    }

    private static BuildingPackageMeasurements ScaleMeasurements(
        BuildingPackageMeasurements measurements,
        float uniformScale)
    {
        // The scale is widened to double before multiplying, so a scale of 1.25 turns a width of 4
        // into 5. Unit and facing stay unchanged, and the basis prints the scale invariantly with
        // up to six decimals, giving "1.25".
        var scale = (double)uniformScale;
        return new BuildingPackageMeasurements(
            measurements.Unit,
            measurements.Width * scale,
            measurements.Depth * scale,
            measurements.Height * scale,
            measurements.GroundOffset * scale,
            new BuildingPackagePoint(
                measurements.EntranceAnchor.X * scale,
                measurements.EntranceAnchor.Y * scale,
                measurements.EntranceAnchor.Z * scale),
            measurements.EntranceFacing,
            FormattableString.Invariant(
                $"{UniformCalibrationBasisPrefix}{uniformScale:0.######} applied to package measurements."));
    }

    /// <summary>
    /// Every caller in this class leaves the report null, and ValidatorJson is always null here.
    /// </summary>
    private static ManagedBuildingValidationRun Failure(
        string code,
        string message,
        BuildingValidationReport? report = null) =>
        new(false, code, message, report, ValidatorJson: null);
}
