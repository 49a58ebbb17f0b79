/*
 * Turns a catalog snapshot and a library policy into display rows. It builds one allowance row per
 * policy profile, counting active ValidatorV2 buildings against that profile's limit, and one
 * inventory row per building. Allowances are indexed by profile id so each building row can show
 * usage for the profiles it lists. Action flags come only from an entry's origin and lifecycle, so
 * only ValidatorV2 entries get any action enabled.
 */
using Genesis.BuildingContracts;

namespace Genesis.Validator.Core.BuildingLibrary;

public sealed record BuildingLibraryInventoryRow(string BuildingId, string DisplayName, string PackageVersion, string Profiles,
    string Lifecycle, string ValidationResult, string ActiveSlotUse,
    bool CanBeginValidation, bool CanCancelValidation, bool CanApprove, bool CanAssignProfiles,
    bool CanActivate, bool CanDeactivate, bool CanArchive, bool CanRestore, bool CanDelete);
public sealed record BuildingLibraryAllowanceRow(string ProfileId, string DisplayName, int ActiveCustom, int Allowed, string Summary);
public sealed record BuildingLibraryInventoryView(
    IReadOnlyList<BuildingLibraryInventoryRow> Buildings, IReadOnlyList<BuildingLibraryAllowanceRow> Allowances);

public static class BuildingLibraryInventoryPresenter
{
    /// <summary>
    /// Both lists have a fixed order, so repeated calls on the same data give identical views:
    /// profiles by ordinal id, buildings by case-insensitive name and then ordinal id.
    /// </summary>
    public static BuildingLibraryInventoryView Create(BuildingCatalogSnapshot snapshot, BuildingLibraryPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(snapshot); ArgumentNullException.ThrowIfNull(policy);
        var allowances = policy.Profiles.OrderBy(profile => profile.ProfileId, StringComparer.Ordinal)
            .Select(profile => {
                // A building with several profiles counts toward each of them. For example, two
                // active ValidatorV2 entries listing profile A give the Summary "2 / 5" when A's
                // limit is 5.
                var active = snapshot.Buildings.Count(entry => entry.Origin == BuildingCatalogOrigin.ValidatorV2 &&
                    entry.Lifecycle == BuildingCatalogLifecycleState.Active && entry.ProfileIds.Contains(profile.ProfileId, StringComparer.Ordinal));
                return new BuildingLibraryAllowanceRow(profile.ProfileId, profile.DisplayName, active, profile.ActiveCustomBuildingLimit, $"{active} / {profile.ActiveCustomBuildingLimit}");
            }).ToArray();
        // Throws if the policy holds two profiles with the same ordinal id.
        var allowanceById = allowances.ToDictionary(row => row.ProfileId, StringComparer.Ordinal);
        var rows = snapshot.Buildings.OrderBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.BuildingId, StringComparer.Ordinal)
            .Select(entry => CreateRow(entry, allowanceById))
            .ToArray();
        return new(rows, allowances);
    }

    private static BuildingLibraryInventoryRow CreateRow(BuildingCatalogEntry entry, IReadOnlyDictionary<string, BuildingLibraryAllowanceRow> allowances)
    {
        var profiles = entry.ProfileIds.Count == 0 ? "—" : string.Join(", ", entry.ProfileIds);
        var validation = entry.ValidationReportSha256 is null ? "Not bound" : "Bound · " + ShortHash(entry.ValidationReportSha256);
        // Profile ids missing from the policy still appear, as "<id> unknown", rather than being
        // dropped.
        var usage = entry.ProfileIds.Count == 0 ? "—" : string.Join(", ", entry.ProfileIds.Select(profileId =>
            allowances.TryGetValue(profileId, out var allowance) ? allowance.DisplayName + " " + allowance.Summary : profileId + " unknown"));
        var validatorV2 = entry.Origin == BuildingCatalogOrigin.ValidatorV2;
        // Each flag follows the lifecycle state. Begin validation comes from Imported, cancel from
        // Validating and approve from ValidationReady. Assign and archive come from Approved or
        // Unassigned, and activate from those too, but only with at least one profile. Deactivate
        // comes from Active and restore from Archived. Delete is set for every ValidatorV2 entry
        // whatever its state.
        return new(entry.BuildingId, entry.DisplayName, entry.PackageVersion, profiles,
            entry.Lifecycle.ToString(), validation, usage,
            validatorV2 && entry.Lifecycle == BuildingCatalogLifecycleState.Imported,
            validatorV2 && entry.Lifecycle == BuildingCatalogLifecycleState.Validating,
            validatorV2 && entry.Lifecycle == BuildingCatalogLifecycleState.ValidationReady,
            validatorV2 && entry.Lifecycle is BuildingCatalogLifecycleState.Approved or BuildingCatalogLifecycleState.Unassigned,
            validatorV2 && entry.ProfileIds.Count > 0 && entry.Lifecycle is BuildingCatalogLifecycleState.Approved or BuildingCatalogLifecycleState.Unassigned,
            validatorV2 && entry.Lifecycle == BuildingCatalogLifecycleState.Active,
            validatorV2 && entry.Lifecycle is BuildingCatalogLifecycleState.Approved or BuildingCatalogLifecycleState.Unassigned,
            validatorV2 && entry.Lifecycle == BuildingCatalogLifecycleState.Archived,
            validatorV2);
    }

    /// <summary>
    /// A 64-character hex digest becomes its first 12 characters plus an ellipsis; values of 12
    /// characters or fewer are returned unchanged.
    /// </summary>
    private static string ShortHash(string value) => value.Length <= 12 ? value : value[..12] + "…";
}
