/*
 * Answers whether a building catalog entry may move from one lifecycle state to another, using a
 * fixed table of allowed pairs; any pair not listed, including staying in the same state, is
 * refused.
 */
using Genesis.BuildingContracts;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>Owns deterministic transitions between governed building lifecycle states.</summary>
public static class BuildingLifecycleTransitionPolicy
{
    /// <summary>
    /// Matches the (current, requested) tuple against the listed edges: for example Validated may
    /// go back to Validating or on to Failed, Draft can only advance to Registered, and Failed has
    /// no outgoing edge at all.
    /// </summary>
    public static bool IsAllowed(
        BuildingCatalogLifecycleState current,
        BuildingCatalogLifecycleState requested) => (current, requested) switch
        {
            (BuildingCatalogLifecycleState.Draft, BuildingCatalogLifecycleState.Registered) => true,
            (BuildingCatalogLifecycleState.Registered, BuildingCatalogLifecycleState.Draft) => true,
            (BuildingCatalogLifecycleState.Registered, BuildingCatalogLifecycleState.Preparing) => true,
            (BuildingCatalogLifecycleState.Preparing, BuildingCatalogLifecycleState.ReadyForValidation) => true,
            (BuildingCatalogLifecycleState.ReadyForValidation, BuildingCatalogLifecycleState.Validating) => true,
            (BuildingCatalogLifecycleState.ReadyForValidation, BuildingCatalogLifecycleState.Failed) => true,
            (BuildingCatalogLifecycleState.Validating, BuildingCatalogLifecycleState.Validated) => true,
            (BuildingCatalogLifecycleState.Validated, BuildingCatalogLifecycleState.Validating) => true,
            (BuildingCatalogLifecycleState.Validated, BuildingCatalogLifecycleState.Failed) => true,
            _ => false,
        };
}
