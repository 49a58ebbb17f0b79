// Stand-in for the Genesis Building Contracts product, which cannot be had here: JSON for package
// manifests and validation reports, and the package identity hash.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Genesis.BuildingContracts;

internal static class ContractJson
{
    /// <summary>camelCase, enums by name, every constructor parameter required and nullability honoured.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        NumberHandling = JsonNumberHandling.Strict,
    };

    public static T Deserialize<T>(string json, string description) =>
        JsonSerializer.Deserialize<T>(json, Options)
        ?? throw new InvalidDataException($"The {description} is empty.");
}

public static class BuildingPackageJson
{
    public static BuildingPackage Deserialize(string json) =>
        ContractJson.Deserialize<BuildingPackage>(json, "building package manifest");

    public static string Serialize(BuildingPackage package) =>
        JsonSerializer.Serialize(package, ContractJson.Options);
}

public static class BuildingPackageIdentity
{
    /// <summary>The package identity is the SHA-256 of the exact manifest bytes, as uppercase hex.</summary>
    public static string ComputeManifestSha256(byte[] manifestBytes)
    {
        ArgumentNullException.ThrowIfNull(manifestBytes);
        return Convert.ToHexString(SHA256.HashData(manifestBytes));
    }
}
