/*
 * Holds one building's package identity, decision, observed render size, door and player-visual
 * measurements and uniform scale as a single immutable value.
 */
using System.Buffers.Binary;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// As a positional record, two instances are equal only when all twenty-five values match. No
/// constructor logic checks that the ratio, multiplier or scale agree with the heights.
/// </summary>
public sealed record ManagedBuildingSboxEvidence(
    string BuildingId,
    string PackageVersion,
    string PackageSha256,
    string Decision,
    bool FrontConfirmed,
    int OrientationYawDegrees,
    float ObservedRenderWidth,
    float ObservedRenderDepth,
    float ObservedRenderHeight,
    string CalibrationMethod,
    string DoorGeometrySource,
    float MeasuredNativeDoorClearHeight,
    float NativeBuildingHeight,
    float DoorToBuildingHeightRatio,
    float PlayerReferenceHeight,
    string PlayerVisualMeasurementMethod,
    string PlayerVisualSource,
    float PlayerVisualRootZ,
    float PlayerVisualBottomZ,
    float PlayerVisualTopZ,
    float MeasuredStandardPlayerVisualHeight,
    float DoorHeightMultiplier,
    float TargetDoorClearHeight,
    float UniformScale,
    DateTimeOffset ReviewedAtUtc);
