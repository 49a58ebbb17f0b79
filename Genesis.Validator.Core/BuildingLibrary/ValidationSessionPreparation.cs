namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// User intent for preparing one local Validator session. The coordinator deliberately
/// does not inspect generic filesystem paths: caller-supplied and embedded paths are
/// Validator target *selectors*, then each selected target establishes its own contract.
/// </summary>
/// <param name="TargetKind">Explicit reviewed target kind, such as <c>managed-package</c> or <c>legacy-candidate</c>.</param>
/// <param name="ValidationProfileId">Explicit reviewed profile; the preparer verifies support for the target kind.</param>
/// <param name="ProjectAssetsRoot">Already-canonical local root, used only to scope selected target paths.</param>
/// <param name="SessionId">Local UUID for every temporary path and rollout generation.</param>
/// <param name="CreatedAtUtc">Deterministic, typed session timestamp; no implicit clock use.</param>
public sealed record ValidationSessionPreparationRequest(
    string TargetKind,
    string ValidationProfileId,
    string ProjectAssetsRoot,
    Guid SessionId,
    DateTimeOffset CreatedAtUtc,
    BuildingLibraryStore? BuildingLibraryStore = null,
    string? BuildingId = null,
    string? CandidateManifestPath = null,
    string? ExpectedCandidateId = null,
    string? ExpectedSourceFbxSha256 = null);

/// <summary>
/// Central finite router for trusted target-specific session preparers. It owns no FBX
/// reading, no model/texture discovery, no generic target guessing, and never launches s&amp;box.
/// </summary>
public sealed class ValidationSessionPreparation
{
    private readonly IReadOnlyDictionary<string, IValidationSessionTargetPreparer> preparers;

    public ValidationSessionPreparation(IEnumerable<IValidationSessionTargetPreparer> preparers)
    {
        ArgumentNullException.ThrowIfNull(preparers);
        var array = preparers.ToArray();
        // Every preparer must declare a kind. The ordinal comparison means kinds that differ only
        // in case count as separate kinds.
        if (array.Any(item => item is null || string.IsNullOrWhiteSpace(item.TargetKind)))
        {
            throw new ArgumentException("Validation-session preparers must declare a target kind.", nameof(preparers));
        }

        // Duplicates are rejected here with a clear message rather than through ToDictionary's
        // exception.
        if (array.Select(item => item.TargetKind).Distinct(StringComparer.Ordinal).Count() != array.Length)
        {
            throw new ArgumentException("Validation-session preparer target kinds must be unique.", nameof(preparers));
        }

        this.preparers = array.ToDictionary(item => item.TargetKind, StringComparer.Ordinal);
    }

    public static ValidationSessionPreparation CreateDefault() => new(
        new IValidationSessionTargetPreparer[]
        {
            new ManagedBuildingValidationSessionPreparer(),
            new LegacyCandidateValidationSessionPreparer()
        });

    public BuildingLibraryResult<ValidationSession> Prepare(ValidationSessionPreparationRequest request)
    {
        if (request is null)
        {
            return Failure("VALIDATION_SESSION_ARGUMENT_INVALID", "A validation-session preparation request is required.");
        }

        // A null target kind becomes an empty key. No registered preparer can have that key, so a
        // null kind reports the target as unsupported.
        if (!preparers.TryGetValue(request.TargetKind ?? string.Empty, out var preparer))
        {
            return Failure("VALIDATION_SESSION_TARGET_UNSUPPORTED", $"No validation-session preparer supports target kind '{request.TargetKind}'.");
        }

        // Legacy candidates must name a profile that supports that target. Managed packages pass
        // with no profile, or with any profile that is supported. Any other registered kind skips
        // this check and is left to its preparer.
        var profileContract = string.Equals(request.TargetKind, "legacy-candidate", StringComparison.Ordinal)
            ? BuildingValidationProfiles.SupportsTarget(request.TargetKind, request.ValidationProfileId)
            : !string.Equals(request.TargetKind, "managed-package", StringComparison.Ordinal) ||
                request.ValidationProfileId is null || BuildingValidationProfiles.IsSupported(request.ValidationProfileId);
        if (!profileContract)
        {
            return Failure("VALIDATION_SESSION_PROFILE_UNSUPPORTED", $"Profile '{request.ValidationProfileId}' does not support target kind '{request.TargetKind}'.");
        }

        return preparer.Prepare(request);
    }

    private static BuildingLibraryResult<ValidationSession> Failure(string code, string message) => BuildingLibraryResult<ValidationSession>.Failure(code, message);
}

/// <summary>
/// Serializes one source command: select/prepare an isolated session, then give that exact session to a
/// launch action only while the gate is held. This closes the gap where another application command could
/// prepare a second session before the first editor owns its temporary workspace.
/// </summary>
public sealed class ValidationSessionLaunchCoordinator
{
    private readonly SemaphoreSlim launchGate = new(1, 1);

    public async Task<BuildingLibraryResult<ValidationSession>> RunAsync(
        Func<CancellationToken, Task<BuildingLibraryResult<ValidationSession>>> prepareAsync,
        Func<ValidationSession, CancellationToken, Task<BuildingLibraryResult<ValidationSession>>> launchAsync,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prepareAsync);
        ArgumentNullException.ThrowIfNull(launchAsync);

        // Waiting for the gate can be cancelled. If it is, the wait throws before the try block,
        // so Release is not called for a gate that was never taken.
        await launchGate.WaitAsync(cancellationToken);
        try
        {
            // Preparation and launch run under the same gate hold, so a second command cannot
            // prepare a session until the first launch returns.
            var prepared = await prepareAsync(cancellationToken);
            // A failed preparation, or a successful one with no session, is returned unchanged and
            // launch is never called.
            return prepared.Succeeded && prepared.Value is not null
                ? await launchAsync(prepared.Value, cancellationToken)
                : prepared;
        }
        finally
        {
            // Releasing in finally frees the gate even when preparation or launch throws or is
            // cancelled.
            launchGate.Release();
        }
    }
}
