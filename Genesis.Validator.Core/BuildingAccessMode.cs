namespace Genesis.Validator.Core;

/// <summary>
/// Whether a building may be entered. The stager writes the name into the candidate manifest,
/// and the legacy session preparer accepts only these two names.
/// </summary>
public enum BuildingAccessMode
{
    NonEnterable,
    Enterable,
}

/// <summary>Severity of one inspection, staging or preparation issue; only Error fails a result.</summary>
public enum BuildingAssetInspectionSeverity
{
    Information,
    Warning,
    Error,
}
