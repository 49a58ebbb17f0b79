namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>How many custom buildings one package profile may have active at once.</summary>
public sealed record BuildingLibraryProfilePolicy(string ProfileId, string DisplayName, int ActiveCustomBuildingLimit);

public sealed record BuildingLibraryPolicy(IReadOnlyList<BuildingLibraryProfilePolicy> Profiles)
{
    /// <summary>One profile per <see cref="BuildingProfileCompatibilityRules.Version1"/> rule.</summary>
    public static BuildingLibraryPolicy Default { get; } = new(Array.AsReadOnly(new[]
    {
        new BuildingLibraryProfilePolicy("medieval_fantasy_v1", "Medieval fantasy", 10),
        new BuildingLibraryProfilePolicy("modern_downtown_v1", "Modern downtown", 10),
        new BuildingLibraryProfilePolicy("modern_residential_v1", "Modern residential", 10),
    }));
}
