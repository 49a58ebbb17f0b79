namespace Genesis.Validator.Intake;

/// <summary>
/// Outcome of deleting one managed building: which of its folder, catalog entry and active
/// pointer were removed.
/// </summary>
public sealed record ManagedBuildingDeletionResult(
    bool Succeeded,
    string CandidateId,
    bool CatalogEntryRemoved,
    bool CandidateFolderRemoved,
    bool ActivePointerRemoved,
    string Message);
