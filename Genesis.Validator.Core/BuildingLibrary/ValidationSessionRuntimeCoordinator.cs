/*
 * Turns a verified validation session into a runtime plan and hands it to a runtime adapter,
 * remembering the last plan that the adapter accepted. ApplyCurrent reads the pointer-selected
 * session from ValidationSessionStore and passes it to Apply. Apply builds the plan with
 * CreatePlan, skips the adapter when the identity equals that of Current, and otherwise calls
 * adapter.Replace with the old and new plans. Current changes only after the adapter returns a
 * receipt for exactly the new plan with Changed set, so a failed or inconsistent replacement
 * leaves the previous plan in place. CreatePlan re-checks the session's identity and contents
 * itself rather than relying on the store's checks.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>The redacted identity of a validation session currently applied to the runtime.</summary>
public sealed record ValidationSessionRuntimePlan(
    ValidationRuntimeIdentity Identity,
    string TargetKind,
    ManagedPackageValidationTarget? ManagedPackage,
    LegacyCandidateValidationTarget? LegacyCandidate,
    string ValidationProfileId,
    int ValidationProfileVersion,
    string ReviewBehavior);

/// <summary>The outcome of replacing the exact runtime validator.</summary>
public sealed record ValidationSessionRuntimeApplyReceipt(
    ValidationSessionRuntimePlan Plan,
    bool Changed);

/// <summary>Immediately replaces the runtime only after a newly verified validation session exists.</summary>
public sealed class ValidationSessionRuntimeCoordinator
{
    /// <summary>The exact identity currently applied to the runtime, or <see langword="null"/> when no session is active.</summary>
    public ValidationSessionRuntimePlan? Current { get; private set; }

    /// <summary>Reads and verifies the document's current session before replacing the runtime.</summary>
    public BuildingLibraryResult<ValidationSessionRuntimeApplyReceipt> ApplyCurrent(
        ValidationSessionStore store,
        IValidationSessionRuntimeAdapter adapter)
    {
        // A null store throws instead of returning a failure result. A failed or empty read is
        // reported under VALIDATION_RUNTIME_SESSION_INVALID with the store's message, and the
        // store's own code is not passed on.
        ArgumentNullException.ThrowIfNull(store);
        BuildingLibraryResult<ValidationSessionStore.VerifiedValidationSession> verified = store.ReadCurrentVerified();
        return verified.Succeeded && verified.Value is not null
            ? Apply(verified.Value, adapter)
            : BuildingLibraryResult<ValidationSessionRuntimeApplyReceipt>.Failure("VALIDATION_RUNTIME_SESSION_INVALID", verified.Message);
    }

    /// <summary>Maps an exact verified session into the runtime and requires the adapter to build the next validator.</summary>
    public BuildingLibraryResult<ValidationSessionRuntimeApplyReceipt> Apply(
        ValidationSessionStore.VerifiedValidationSession verified,
        IValidationSessionRuntimeAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(verified);
        ArgumentNullException.ThrowIfNull(adapter);

        // Plan failures keep CreatePlan's code, so callers see VALIDATION_RUNTIME_PLAN_INVALID
        // rather than a code chosen here.
        BuildingLibraryResult<ValidationSessionRuntimePlan> plan = CreatePlan(verified);
        if (!plan.Succeeded || plan.Value is null)
        {
            return BuildingLibraryResult<ValidationSessionRuntimeApplyReceipt>.Failure(plan.Code, plan.Message);
        }

        // On the first apply Current is null, so the left side is null and the test fails, which
        // sends the new plan to the adapter. A match returns a receipt with Changed false and does
        // not call the adapter.
        if (Current?.Identity == plan.Value.Identity)
        {
            return BuildingLibraryResult<ValidationSessionRuntimeApplyReceipt>.Success(
                new ValidationSessionRuntimeApplyReceipt(Current, false),
                "VALIDATION_RUNTIME_UNCHANGED",
                "The verified validation session is already active.");
        }

        // The adapter gets the previous plan, which is null on the first apply, together with the
        // new one. Current is not touched until the receipt has been checked.
        BuildingLibraryResult<ValidationSessionRuntimeApplyReceipt> applied = adapter.Replace(Current, plan.Value);
        if (!applied.Succeeded || applied.Value is null)
        {
            return BuildingLibraryResult<ValidationSessionRuntimeApplyReceipt>.Failure(applied.Code, applied.Message);
        }

        // Plan is a record, so != compares every field by value. A receipt naming any other plan,
        // or reporting Changed false, counts as a failure and leaves Current unchanged.
        if (applied.Value.Plan != plan.Value || !applied.Value.Changed)
        {
            return BuildingLibraryResult<ValidationSessionRuntimeApplyReceipt>.Failure(
                "VALIDATION_RUNTIME_ADAPTER_INCONSISTENT",
                "The runtime adapter returned an inconsistent replacement receipt.");
        }

        // This is the only place Current is assigned. The returned receipt is built fresh from the
        // plan rather than reusing the adapter's object.
        Current = plan.Value;
        return BuildingLibraryResult<ValidationSessionRuntimeApplyReceipt>.Success(
            new ValidationSessionRuntimeApplyReceipt(plan.Value, true),
            "VALIDATION_RUNTIME_APPLIED",
            "The exact verified validation session was applied.");
    }

    /// <summary>Creates an exact runtime identity and descriptor without invoking the runtime host.</summary>
    public static BuildingLibraryResult<ValidationSessionRuntimePlan> CreatePlan(
        ValidationSessionStore.VerifiedValidationSession verified)
    {
        // Only ArgumentException and InvalidDataException become a failure result; other
        // exceptions propagate. A null argument throws ArgumentNullException in
        // ValidateVerifiedIdentity, which is an ArgumentException, so it is returned as
        // VALIDATION_RUNTIME_PLAN_INVALID rather than thrown.
        try
        {
            ValidateVerifiedIdentity(verified);
            ValidationSessionJson.Validate(verified.Session);
            // The profile ID selects the review behavior and version. An ID missing from the
            // switch throws InvalidDataException, which the catch below reports as a plan failure.
            var (reviewBehavior, version) = verified.Session.ValidationProfileId switch
            {
                BuildingValidationProfiles.ExteriorV2 => ("exterior-only", 1),
                BuildingValidationProfiles.ExteriorOnlyV1 => ("exterior-only", 1),
                BuildingValidationProfiles.EnterableV1 => ("enterable", 1),
                _ => throw new InvalidDataException(
                    $"Unknown validation profile '{verified.Session.ValidationProfileId}'."),
            };
            // The runtime identity is built only from the session ID and the SHA-256 of the
            // session file. The other fields are copied unchanged from the session.
            return BuildingLibraryResult<ValidationSessionRuntimePlan>.Success(new ValidationSessionRuntimePlan(
                    new ValidationRuntimeIdentity(verified.Session.SessionId, verified.SessionSha256),
                    verified.Session.TargetKind,
                    verified.Session.ManagedPackage,
                    verified.Session.LegacyCandidate,
                    verified.Session.ValidationProfileId,
                    version,
                    reviewBehavior),
                "VALIDATION_RUNTIME_PLANNED",
                "The verified validation session was mapped to a runtime plan.");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
        {
            return BuildingLibraryResult<ValidationSessionRuntimePlan>.Failure("VALIDATION_RUNTIME_PLAN_INVALID", exception.Message);
        }
    }

    /// <summary>
    /// Re-checks what a VerifiedValidationSession carries and throws on the first failure. The
    /// checks run in this order: the session is present, its ID is a canonical GUID, the hash has
    /// the right form, and the relative path matches.
    /// </summary>
    internal static void ValidateVerifiedIdentity(ValidationSessionStore.VerifiedValidationSession verified)
    {
        ArgumentNullException.ThrowIfNull(verified);
        if (verified.Session is null)
        {
            throw new InvalidDataException("Verified validation session is missing.");
        }

        if (!ValidationSessionJson.IsCanonicalGuid(verified.Session.SessionId))
        {
            throw new InvalidDataException("Verified validation-session ID is invalid.");
        }

        // Requires exactly 64 characters from 0-9 and a-f, the lowercase hex form of a 32-byte
        // hash. Uppercase hex fails here, and the store lower-cases its hash before building a
        // VerifiedValidationSession.
        if (string.IsNullOrEmpty(verified.SessionSha256) ||
            verified.SessionSha256.Length != 64 ||
            verified.SessionSha256.Any(static character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
        {
            throw new InvalidDataException("Verified validation-session SHA-256 must be lowercase hexadecimal.");
        }

        // The path must equal, character for character, the one derived from the ID: for ID X that
        // is gv/validation-sessions/X/session.json.
        string expectedPath = ValidationSessionStore.GetSessionRelativePath(verified.Session.SessionId);
        if (string.IsNullOrEmpty(verified.SessionRelativePath) ||
            !string.Equals(verified.SessionRelativePath, expectedPath, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Verified validation-session relative path is not authoritative.");
        }
    }
}
