/*
 * Holds a fixed table that pairs each known package profile ID with the genre ID it requires, and
 * looks up a rule by exact profile ID in whatever table the caller passes.
 */
using System.Diagnostics.CodeAnalysis;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>Declares which Genesis Core profile each supported package profile builds upon.</summary>
public sealed record BuildingProfileCompatibilityRule(string ProfileId, string RequiredGenreId);

/// <summary>Provides the version 1 package-profile compatibility declarations.</summary>
public static class BuildingProfileCompatibilityRules
{
    /// <summary>
    /// Wrapped with Array.AsReadOnly so callers get a read-only view and cannot replace entries
    /// through the returned list.
    /// </summary>
    private static readonly IReadOnlyList<BuildingProfileCompatibilityRule> Version1Value =
        Array.AsReadOnly(new[]
        {
            new BuildingProfileCompatibilityRule("medieval_fantasy_v1", "medieval-fantasy"),
            new BuildingProfileCompatibilityRule("modern_downtown_v1", "modern"),
            new BuildingProfileCompatibilityRule("modern_residential_v1", "modern"),
        });

    [SuppressMessage(
        "Performance",
        "CA1819:Properties should not return arrays",
        Justification = "This is an intentionally immutable read-only profile rule table.")]
    public static IReadOnlyList<BuildingProfileCompatibilityRule> Version1 => Version1Value;

    public static BuildingProfileCompatibilityRule? Find(
        IReadOnlyList<BuildingProfileCompatibilityRule> rules,
        string profileId)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // The comparison is ordinal and case-sensitive, so "Medieval_Fantasy_v1" finds nothing; an
        // unknown ID returns null rather than throwing, and if IDs repeat the first match wins.
        return rules.FirstOrDefault(rule => string.Equals(rule.ProfileId, profileId, StringComparison.Ordinal));
    }
}
