/*
 * Records for scene actions: a request names an action, and a snapshot reports connection state,
 * profile, selected driver and drivers.
 */
namespace LorriNix.Contracts;

/// <summary>
/// Only Action is required; the other fields default to Grounded, -1 and empty strings.
/// </summary>
public sealed record AssettoSceneRequest(
    AssettoSceneAction Action,
    AssettoWalkProfile Profile = AssettoWalkProfile.Grounded,
    int DriverIndex = -1,
    string ModelId = "",
    string DriverName = "");

public sealed record AssettoSceneSnapshot(
    bool Connected,
    AssettoWalkProfile Profile,
    int SelectedDriverIndex,
    IReadOnlyList<CinemaCar> Drivers,
    string Message);
