/*
 * Records the outcome of one validation session: session identifiers and a SHA-256 string, the
 * target kind with two nullable target slots, the validation profile used, the decision and review
 * time. Optional fields add orientation, observed render size, door and player height
 * measurements, and the scale derived from them.
 */
using System;
using System.Text.Json.Serialization;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// Every measurement parameter defaults to null, so callers may omit it. Only EntranceFacing
/// carries JsonIgnore on its generated property, so System.Text.Json drops it from output when it
/// is null.
/// </summary>
public sealed record ValidationSessionEvidence(
    int SchemaVersion,
    string EvidenceKind,
    string SessionId,
    string SessionSha256,
    string TargetKind,
    ManagedPackageValidationTarget? ManagedPackage,
    LegacyCandidateValidationTarget? LegacyCandidate,
    string ValidationProfileId,
    int ValidationProfileVersion,
    string Decision,
    DateTimeOffset ReviewedAtUtc,
    bool? FrontConfirmed = null,
    float? OrientationYawDegrees = null,
    float? ObservedRenderWidth = null,
    float? ObservedRenderDepth = null,
    float? ObservedRenderHeight = null,
    string? CalibrationMethod = null,
    string? DoorGeometrySource = null,
    float? MeasuredNativeDoorClearHeight = null,
    float? NativeBuildingHeight = null,
    float? DoorToBuildingHeightRatio = null,
    float? PlayerReferenceHeight = null,
    string? PlayerVisualMeasurementMethod = null,
    string? PlayerVisualSource = null,
    float? PlayerVisualRootZ = null,
    float? PlayerVisualBottomZ = null,
    float? PlayerVisualTopZ = null,
    float? MeasuredStandardPlayerVisualHeight = null,
    float? DoorHeightMultiplier = null,
    float? TargetDoorClearHeight = null,
    float? UniformScale = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? EntranceFacing = null);
