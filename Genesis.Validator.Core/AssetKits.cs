/*
 * Identifies asset kits by a trimmed, non-blank name and pairs each identifier with a trimmed root
 * path that reports itself as read-only.
 */
namespace Genesis.Validator.Core;

public readonly record struct AssetKitId
{
    public AssetKitId(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Trimming makes ids such as " kit " and "kit" compare equal.
        Value = value.Trim();
    }

    public string Value { get; }

    public override string ToString() => Value;
}

public sealed class AssetKitSource
{
    public AssetKitSource(AssetKitId id, string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);

        Id = id;
        RootPath = rootPath.Trim();
    }

    public AssetKitId Id { get; }

    public string RootPath { get; }

    public bool IsReadOnly => true;
}
