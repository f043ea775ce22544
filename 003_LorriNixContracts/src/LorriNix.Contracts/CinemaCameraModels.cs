/*
 * Declares two enumerations: camera rig curve kinds and walk profile choices.
 */
namespace LorriNix.Contracts;

public enum CameraRigCurve
{
    Gain,
    Rate,
    Position
}

public enum AssettoWalkProfile
{
    Grounded,
    Kinetic
}
