// Stand-in for the Genesis Building Contracts product, which cannot be had here: the package
// contract checks, run over a manifest and the files actually found beside it.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Genesis.BuildingContracts;

public enum BuildingContractCheckOutcome
{
    Passed,
    Warning,
    Failed,
}

public sealed record BuildingContractCheck(string Code, BuildingContractCheckOutcome Outcome, string Message);

public sealed record BuildingContractValidationResult(IReadOnlyList<BuildingContractCheck> Checks)
{
    /// <summary>Every check that did not pass, warnings included.</summary>
    public IReadOnlyList<BuildingContractCheck> Issues =>
        Checks.Where(check => check.Outcome != BuildingContractCheckOutcome.Passed).ToArray();

    public bool IsValid => Checks.All(check => check.Outcome != BuildingContractCheckOutcome.Failed);
}

public static partial class BuildingPackageValidator
{
    public const int SupportedSchemaVersion = 1;

    public static BuildingContractValidationResult Validate(
        BuildingPackage package,
        IReadOnlyList<BuildingPackagePayloadEntry> payload)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(payload);
        var checks = new List<BuildingContractCheck>();
        void Check(string code, bool passed, string message, BuildingContractCheckOutcome failure = BuildingContractCheckOutcome.Failed) =>
            checks.Add(new BuildingContractCheck(code, passed ? BuildingContractCheckOutcome.Passed : failure, message));

        Check("PACKAGE_SCHEMA", package.SchemaVersion == SupportedSchemaVersion,
            $"Package schema version must be {SupportedSchemaVersion}.");
        Check("PACKAGE_IDENTITY", BuildingIdPattern().IsMatch(package.BuildingId) && VersionPattern().IsMatch(package.PackageVersion)
                && !string.IsNullOrWhiteSpace(package.DisplayName),
            "Building id must be lowercase words joined by '.', '_' or '-', the version MAJOR.MINOR.PATCH, and the display name set.");
        Check("PACKAGE_PROFILES", !string.IsNullOrWhiteSpace(package.GenreId) && package.CompatibleProfileIds.Count > 0
                && package.CompatibleProfileIds.Distinct(StringComparer.Ordinal).Count() == package.CompatibleProfileIds.Count,
            "The package must name its genre and at least one distinct compatible profile.");
        Check("PACKAGE_ACCESS_MODE", Enum.IsDefined(package.AccessMode), "The access mode is not known.");

        var m = package.Measurements;
        Check("PACKAGE_MEASUREMENTS", !string.IsNullOrWhiteSpace(m.Unit) && !string.IsNullOrWhiteSpace(m.EntranceFacing)
                && Positive(m.Width) && Positive(m.Depth) && Positive(m.Height) && Positive(package.PlayerReferenceHeight)
                && double.IsFinite(m.GroundOffset) && double.IsFinite(m.EntranceAnchor.X)
                && double.IsFinite(m.EntranceAnchor.Y) && double.IsFinite(m.EntranceAnchor.Z),
            "Measurements need a unit, an entrance facing, positive finite sizes and finite offsets.");

        var badPaths = package.Resources.Where(resource => !IsRelativeResourcePath(resource.Path)
            || !Sha256Pattern().IsMatch(resource.Sha256) || resource.ByteLength < 0).Select(resource => resource.Path).ToArray();
        var unique = package.Resources.Select(resource => resource.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            == package.Resources.Count;
        Check("PACKAGE_RESOURCES", package.Resources.Count > 0 && badPaths.Length == 0 && unique,
            "Resources must be unique relative paths with a SHA-256 and a byte length. " + string.Join(", ", badPaths));

        Check("PACKAGE_PRIMARY_PREFAB", package.Resources.Any(resource => resource.Kind == BuildingPackageResourceKind.Prefab
                && string.Equals(resource.Path, package.PrimaryPrefab, StringComparison.Ordinal)),
            $"The primary prefab '{package.PrimaryPrefab}' must be a listed prefab resource.");

        var found = payload.ToDictionary(entry => entry.Path, StringComparer.Ordinal);
        var mismatched = package.Resources.Where(resource => !found.TryGetValue(resource.Path, out var entry)
            || !string.Equals(entry.Sha256, resource.Sha256, StringComparison.OrdinalIgnoreCase)
            || entry.ByteLength != resource.ByteLength).Select(resource => resource.Path).ToArray();
        Check("PACKAGE_PAYLOAD_MATCHES", mismatched.Length == 0,
            "Payload files are missing or differ from the manifest: " + string.Join(", ", mismatched));
        var listed = package.Resources.Select(resource => resource.Path).ToHashSet(StringComparer.Ordinal);
        var unlisted = payload.Where(entry => !listed.Contains(entry.Path)).Select(entry => entry.Path).ToArray();
        Check("PACKAGE_PAYLOAD_LISTED", unlisted.Length == 0,
            "The package folder holds files the manifest does not list: " + string.Join(", ", unlisted));

        var badMetadata = payload.Where(entry => entry.Text is not null && !IsJson(entry.Text)).Select(entry => entry.Path).ToArray();
        Check("PACKAGE_METADATA_JSON", badMetadata.Length == 0,
            "Metadata resources must be JSON: " + string.Join(", ", badMetadata));
        Check("PACKAGE_METADATA_PRESENT", package.Resources.Any(resource => resource.Kind == BuildingPackageResourceKind.Metadata),
            "The package carries no metadata resource.", BuildingContractCheckOutcome.Warning);
        return new BuildingContractValidationResult(checks);
    }

    private static bool Positive(double value) => double.IsFinite(value) && value > 0;

    private static bool IsRelativeResourcePath(string path) =>
        !string.IsNullOrWhiteSpace(path) && !path.Contains('\\') && !path.StartsWith('/') && !Path.IsPathRooted(path)
        && path.Split('/').All(segment => segment.Length > 0 && segment != "." && segment != "..")
        && !string.Equals(path, "building-package.json", StringComparison.OrdinalIgnoreCase);

    private static bool IsJson(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    [GeneratedRegex("^[a-z0-9]+([._-][a-z0-9]+)*$")]
    private static partial Regex BuildingIdPattern();

    [GeneratedRegex("^[0-9]+\\.[0-9]+\\.[0-9]+$")]
    private static partial Regex VersionPattern();

    [GeneratedRegex("^[0-9A-Fa-f]{64}$")]
    internal static partial Regex Sha256Pattern();
}
