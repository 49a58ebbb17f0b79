using Genesis.BuildingContracts;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// Outcome of one managed validation run. On success it carries the report, its JSON and the
/// private temporary file the JSON was written to, which the caller deletes.
/// </summary>
public sealed record ManagedBuildingValidationRun(
    bool Succeeded,
    string Code,
    string Message,
    BuildingValidationReport? Report,
    string? ValidatorJson,
    string? ReportPath = null);
