namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// Validation target for a legacy building candidate.
///
/// <para>Composes the candidate id with the file identities of the candidate's
/// manifest, source FBX, ModelDoc descriptor, inspection material and
/// orientation record.</para>
/// </summary>
public sealed record LegacyCandidateValidationTarget(
    string CandidateId,
    ValidationSessionFileIdentity CandidateManifest,
    ValidationSessionFileIdentity SourceFbx,
    ValidationSessionFileIdentity ModelDoc,
    ValidationSessionFileIdentity InspectionMaterial,
    ValidationSessionFileIdentity OrientationRecord);
