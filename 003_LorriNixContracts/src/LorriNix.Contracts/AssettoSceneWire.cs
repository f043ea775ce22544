namespace LorriNix.Contracts;

/// <summary>Assetto Corsa Scene controller action.</summary>
public enum AssettoSceneAction
{
    /// <summary>Refresh controller state.</summary>
    Refresh,

    /// <summary>Set the walk Scene profile.</summary>
    SetWalkProfile,

    /// <summary>Select a driver.</summary>
    SelectDriver
}
