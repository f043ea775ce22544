/*
 * Immutable camera rig settings record; every parameter has a default.
 */
using System.Collections.Generic;

namespace LorriNix.Contracts;

/// <summary>
/// Values maps string keys to inner string-to-double maps, defaulting to null.
/// </summary>
public sealed record CameraRigSettingsPayload(
    string CarStyle = "head",
    string Mount = "window",
    string CarRig = "hand",
    string WalkingRig = "handheld",
    double Amount = 1.0,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>>? Values = null);
