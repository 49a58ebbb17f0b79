// Stand-in for the Genesis Building Contracts product, which cannot be had here: the validation
// report a validator writes for one exact package, and its JSON.
using System.Text.Json;

namespace Genesis.BuildingContracts;

public sealed record BuildingValidationSummary(int Passed, int Warnings, int Failures)
{
    public static BuildingValidationSummary From(IReadOnlyList<BuildingContractCheck> checks) => new(
        checks.Count(check => check.Outcome == BuildingContractCheckOutcome.Passed),
        checks.Count(check => check.Outcome == BuildingContractCheckOutcome.Warning),
        checks.Count(check => check.Outcome == BuildingContractCheckOutcome.Failed));
}

/// <summary>
/// Decision is "approved" (the building was reviewed and its measurements calibrated) or
/// "preflight" (package checks only).
/// </summary>
public sealed record BuildingValidationReport(
    int SchemaVersion,
    string ReportId,
    string BuildingId,
    string PackageVersion,
    string PackageSha256,
    string Decision,
    DateTimeOffset CreatedAtUtc,
    string ValidatorName,
    string ValidatorVersion,
    BuildingPackageMeasurements Measurements,
    IReadOnlyList<BuildingContractCheck> Checks,
    BuildingValidationSummary Summary)
{
    public const string Approved = "approved";
    public const string Preflight = "preflight";
}

public static class BuildingValidationReportJson
{
    public static string Serialize(BuildingValidationReport report)
    {
        Validate(report);
        return JsonSerializer.Serialize(report, ContractJson.Options);
    }

    public static BuildingValidationReport Deserialize(string json)
    {
        var report = ContractJson.Deserialize<BuildingValidationReport>(json, "validation report");
        Validate(report);
        return report;
    }

    private static void Validate(BuildingValidationReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (report.SchemaVersion != 1 || !Guid.TryParseExact(report.ReportId, "D", out _)
            || string.IsNullOrWhiteSpace(report.BuildingId) || string.IsNullOrWhiteSpace(report.PackageVersion)
            || !BuildingPackageValidator.Sha256Pattern().IsMatch(report.PackageSha256)
            || report.Decision is not (BuildingValidationReport.Approved or BuildingValidationReport.Preflight))
        {
            throw new InvalidDataException("The validation report identity, package hash or decision is invalid.");
        }

        if (report.Summary != BuildingValidationSummary.From(report.Checks))
            throw new InvalidDataException("The validation report summary does not match its checks.");
        if (report.Decision == BuildingValidationReport.Approved && report.Summary.Failures != 0)
            throw new InvalidDataException("A validation report with failed checks cannot be approved.");
    }
}
