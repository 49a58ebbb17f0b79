using System.Text.Json;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// UI-neutral preview descriptor embedded in <c>ManagedPackageValidationTarget</c>.
///
/// <para>Holds the display name, access mode, player reference height, claimed
/// dimensions, ground offset and the entrance position and facing.</para>
/// </summary>
public sealed record ManagedPackagePreviewDescriptor(
    string DisplayName,
    string AccessMode,
    float PlayerReferenceHeight,
    float ClaimedWidth,
    float ClaimedDepth,
    float ClaimedHeight,
    float GroundOffset,
    float EntranceX,
    float EntranceY,
    float EntranceZ,
    string EntranceFacing);
