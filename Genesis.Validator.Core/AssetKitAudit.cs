/*
 * Records the outcome of auditing one asset kit: whether the audit ran, and the issues it
 * produced, each issue pairing a code with a message.
 */
namespace Genesis.Validator.Core;

public sealed class AssetKitAuditResult
{
    public AssetKitAuditResult(AssetKitId kitId, bool executed, IReadOnlyList<AssetKitAuditIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);

        KitId = kitId;
        Executed = executed;
        Issues = issues;
    }

    public AssetKitId KitId { get; }

    public bool Executed { get; }

    public IReadOnlyList<AssetKitAuditIssue> Issues { get; }

    /// <summary>
    /// Used when a kit's audit did not run; Issues is an empty array, so callers can iterate it
    /// without a null check.
    /// </summary>
    public static AssetKitAuditResult NotExecuted(AssetKitId kitId) =>
        new(kitId, false, Array.Empty<AssetKitAuditIssue>());
}

public sealed class AssetKitAuditIssue
{
    public AssetKitAuditIssue(string code, string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        Code = code;
        Message = message;
    }

    public string Code { get; }

    public string Message { get; }

    /// <summary>
    /// A code "A" with message "B" prints as "A: B".
    /// </summary>
    public override string ToString() => $"{Code}: {Message}";
}
