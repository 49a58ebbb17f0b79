/*
 * Turns a package access mode into the validation profile ID to run, and checks which profile IDs
 * are accepted in general and for each target kind. Resolve reports its outcome through a result
 * that carries a code and a message, not through exceptions.
 */
using Genesis.BuildingContracts;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>Maps governed package access modes to exact building validation profile identities.</summary>
public static class BuildingValidationProfiles
{
    /// <summary>
    /// Profile version stamped into sessions alongside the profile ID that was resolved.
    /// </summary>
    public const int SupportedProfileVersion = 1;
    public const string ExteriorV2 = "building.exterior.v2";
    public const string ExteriorOnlyV1 = "building.exterior-only.v1";
    public const string EnterableV1 = "building.enterable.v1";

    /// <summary>
    /// Both NonEnterable and EnterableReserved resolve to ExteriorV2, so ExteriorOnlyV1 and
    /// EnterableV1 are never produced here even though IsSupported accepts them; any other mode
    /// yields the VALIDATION_PROFILE_UNSUPPORTED failure.
    /// </summary>
    public static BuildingLibraryResult<string> Resolve(BuildingPackageAccessMode accessMode) =>
        accessMode switch
        {
            BuildingPackageAccessMode.NonEnterable => BuildingLibraryResult<string>.Success(
                ExteriorV2,
                "VALIDATION_PROFILE_RESOLVED",
                "Resolved the exterior-only building validation profile."),
            BuildingPackageAccessMode.EnterableReserved => BuildingLibraryResult<string>.Success(
                ExteriorV2,
                "VALIDATION_PROFILE_RESOLVED",
                "Resolved the exterior-only building validation profile."),
            _ => BuildingLibraryResult<string>.Failure(
                    "VALIDATION_PROFILE_UNSUPPORTED",
                    $"Building access mode '{accessMode}' has no supported validation profile."),
        };

    /// <summary>
    /// Ordinal, case-sensitive match against the three constants; null or any other string returns
    /// false.
    /// </summary>
    public static bool IsSupported(string profileId) =>
        string.Equals(profileId, ExteriorV2, StringComparison.Ordinal)
        || string.Equals(profileId, ExteriorOnlyV1, StringComparison.Ordinal)
        || string.Equals(profileId, EnterableV1, StringComparison.Ordinal);

    /// <summary>
    /// A managed package accepts any of the three supported IDs, while a legacy candidate accepts
    /// only the two exterior IDs; any other target kind, such as "legacy" on its own, returns
    /// false.
    /// </summary>
    public static bool SupportsTarget(string targetKind, string profileId) =>
        targetKind switch
        {
            "managed-package" => IsSupported(profileId),
            "legacy-candidate" => string.Equals(profileId, ExteriorOnlyV1, StringComparison.Ordinal)
                || string.Equals(profileId, ExteriorV2, StringComparison.Ordinal),
            _ => false,
        };
}
