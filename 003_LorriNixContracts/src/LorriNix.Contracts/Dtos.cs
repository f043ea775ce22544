/*
 * Defines immutable message records for motion settings: a full settings record, a motion effects
 * block nested inside it, an empty snapshot request, an update request and its result.
 * MotionFxSettingsPayload is not a positional record, so its constructor, Equals, GetHashCode and
 * Deconstruct are written by hand. All four list the same twenty members in the same order, so a
 * new member has to be added to each of them. Equality and hashing pass the Tuning dictionary and
 * the CameraRig member to MotionFxTuning and CameraRigChoices instead of comparing references.
 */
using System;
using System.Collections.Generic;

namespace LorriNix.Contracts;

public sealed record MotionFxSettingsPayload
{
    /// <summary>
    /// None of these constants is applied inside this record. The constructor stores Smoothing,
    /// MovementSpeed, DroneSpeed and RunSpeed exactly as given, so a payload can hold values
    /// outside these bounds.
    /// </summary>
    public const double MaximumSmoothingSeconds = 0.3d;

    public const double DefaultMovementSpeed = 2.5d;

    public const double MinimumMovementSpeed = 0.5d;

    public const double MaximumMovementSpeed = 12d;

    public const double DefaultDroneSpeed = 2.5d;

    public const double DefaultRunSpeed = 6.25d;

    /// <summary>
    /// Only the first eight arguments are required. When omitted, Walking, Tuning and CameraRig
    /// stay null, so code reading them must handle null. GlobalGain defaults to 1, Smoothing to 0,
    /// and the three speeds to the default constants above.
    /// </summary>
    public MotionFxSettingsPayload(
        bool Enabled,
        MotionEffectSettingsPayload GForce,
        MotionEffectSettingsPayload Impacts,
        MotionEffectSettingsPayload Road,
        MotionEffectSettingsPayload Engine,
        MotionEffectSettingsPayload Breathing,
        MotionEffectSettingsPayload Tremor,
        MotionEffectSettingsPayload Sway,
        double GlobalGain = 1d,
        MotionEffectSettingsPayload Walking = null,
        double MovementSpeed = DefaultMovementSpeed,
        double DroneSpeed = DefaultDroneSpeed,
        double RunSpeed = DefaultRunSpeed,
        double Smoothing = 0d,
        IReadOnlyDictionary<string, double> Tuning = null,
        bool Pro = false,
        bool EffectsOff = false,
        bool WalkingLegacy = false,
        int TuningCurves = 0,
        CameraRigSettingsPayload CameraRig = null
    )
    {
        this.Enabled = Enabled;
        this.GForce = GForce;
        this.Impacts = Impacts;
        this.Road = Road;
        this.Engine = Engine;
        this.Breathing = Breathing;
        this.Tremor = Tremor;
        this.Sway = Sway;
        this.GlobalGain = GlobalGain;
        this.Walking = Walking;
        this.MovementSpeed = MovementSpeed;
        this.DroneSpeed = DroneSpeed;
        this.RunSpeed = RunSpeed;
        this.Smoothing = Smoothing;
        this.Tuning = Tuning;
        this.Pro = Pro;
        this.EffectsOff = EffectsOff;
        this.WalkingLegacy = WalkingLegacy;
        this.TuningCurves = TuningCurves;
        this.CameraRig = CameraRig;
    }

    public bool Enabled { get; init; }

    public MotionEffectSettingsPayload GForce { get; init; }

    public MotionEffectSettingsPayload Impacts { get; init; }

    public MotionEffectSettingsPayload Road { get; init; }

    public MotionEffectSettingsPayload Engine { get; init; }

    public MotionEffectSettingsPayload Breathing { get; init; }

    public MotionEffectSettingsPayload Tremor { get; init; }

    public MotionEffectSettingsPayload Sway { get; init; }

    public double GlobalGain { get; init; }

    public MotionEffectSettingsPayload Walking { get; init; }

    public double MovementSpeed { get; init; }

    public double DroneSpeed { get; init; }

    public double RunSpeed { get; init; }

    public double Smoothing { get; init; }

    public IReadOnlyDictionary<string, double> Tuning { get; init; }

    public bool Pro { get; init; }

    public bool EffectsOff { get; init; }

    public bool WalkingLegacy { get; init; }

    public int TuningCurves { get; init; }

    public CameraRigSettingsPayload CameraRig { get; init; }

    /// <summary>
    /// Replaces the compiler-generated record equality. The effect blocks use object.Equals, so two
    /// nulls match and null never matches a non-null block. Doubles use double.Equals, so NaN
    /// equals NaN here. Tuning and CameraRig go through their helper comparers.
    /// </summary>
    public bool Equals(MotionFxSettingsPayload other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return other is not null
            && Enabled == other.Enabled
            && Equals(GForce, other.GForce)
            && Equals(Impacts, other.Impacts)
            && Equals(Road, other.Road)
            && Equals(Engine, other.Engine)
            && Equals(Breathing, other.Breathing)
            && Equals(Tremor, other.Tremor)
            && Equals(Sway, other.Sway)
            && GlobalGain.Equals(other.GlobalGain)
            && Equals(Walking, other.Walking)
            && MovementSpeed.Equals(other.MovementSpeed)
            && DroneSpeed.Equals(other.DroneSpeed)
            && RunSpeed.Equals(other.RunSpeed)
            && Smoothing.Equals(other.Smoothing)
            && MotionFxTuning.AreEqual(Tuning, other.Tuning)
            && Pro == other.Pro
            && EffectsOff == other.EffectsOff
            && WalkingLegacy == other.WalkingLegacy
            && TuningCurves == other.TuningCurves
            && CameraRigChoices.AreEqual(CameraRig, other.CameraRig);
    }

    /// <summary>
    /// Must agree with Equals, meaning equal payloads need equal hashes. Tuning is therefore hashed
    /// through MotionFxTuning.HashOf, which pairs with MotionFxTuning.AreEqual.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(Enabled);
        hashCode.Add(GForce);
        hashCode.Add(Impacts);
        hashCode.Add(Road);
        hashCode.Add(Engine);
        hashCode.Add(Breathing);
        hashCode.Add(Tremor);
        hashCode.Add(Sway);
        hashCode.Add(GlobalGain);
        hashCode.Add(Walking);
        hashCode.Add(MovementSpeed);
        hashCode.Add(DroneSpeed);
        hashCode.Add(RunSpeed);
        hashCode.Add(Smoothing);
        hashCode.Add(MotionFxTuning.HashOf(Tuning));
        hashCode.Add(Pro);
        hashCode.Add(EffectsOff);
        hashCode.Add(WalkingLegacy);
        hashCode.Add(TuningCurves);
        // CameraRig contributes only CarStyle and WalkingRig, or null for both when CameraRig is
        // null. The hash stays consistent only while CameraRigChoices.AreEqual never treats rigs
        // with a different CarStyle or WalkingRig as equal.
        hashCode.Add(CameraRig?.CarStyle);
        hashCode.Add(CameraRig?.WalkingRig);
        return hashCode.ToHashCode();
    }

    /// <summary>
    /// Provides tuple-style deconstruction in constructor order, which a non-positional record does
    /// not get automatically. For example, var (enabled, gForce, ...) = payload must name all
    /// twenty out variables.
    /// </summary>
    public void Deconstruct(
        out bool Enabled,
        out MotionEffectSettingsPayload GForce,
        out MotionEffectSettingsPayload Impacts,
        out MotionEffectSettingsPayload Road,
        out MotionEffectSettingsPayload Engine,
        out MotionEffectSettingsPayload Breathing,
        out MotionEffectSettingsPayload Tremor,
        out MotionEffectSettingsPayload Sway,
        out double GlobalGain,
        out MotionEffectSettingsPayload Walking,
        out double MovementSpeed,
        out double DroneSpeed,
        out double RunSpeed,
        out double Smoothing,
        out IReadOnlyDictionary<string, double> Tuning,
        out bool Pro,
        out bool EffectsOff,
        out bool WalkingLegacy,
        out int TuningCurves,
        out CameraRigSettingsPayload CameraRig
    )
    {
        Enabled = this.Enabled;
        GForce = this.GForce;
        Impacts = this.Impacts;
        Road = this.Road;
        Engine = this.Engine;
        Breathing = this.Breathing;
        Tremor = this.Tremor;
        Sway = this.Sway;
        GlobalGain = this.GlobalGain;
        Walking = this.Walking;
        MovementSpeed = this.MovementSpeed;
        DroneSpeed = this.DroneSpeed;
        RunSpeed = this.RunSpeed;
        Smoothing = this.Smoothing;
        Tuning = this.Tuning;
        Pro = this.Pro;
        EffectsOff = this.EffectsOff;
        WalkingLegacy = this.WalkingLegacy;
        TuningCurves = this.TuningCurves;
        CameraRig = this.CameraRig;
    }
}

/// <summary>
/// Holds the complete motion settings. Its synthesized equality compares MotionFx through the
/// custom MotionFxSettingsPayload.Equals, so that member follows the tuning and camera rig rules
/// above.
/// </summary>
public sealed record MotionSettingsPayload(
    int Version,
    bool PipelineEnabled,
    TrackingSettingsPayload Tracking,
    ManualInputSettingsPayload ManualInput,
    MotionFxSettingsPayload MotionFx
);

/// <summary>
/// Request record with no members. Any two instances are equal, so only its type carries meaning.
/// </summary>
public sealed record GetMotionPipelineSnapshotPayload;

/// <summary>
/// Update request carrying only Tracking and ManualInput. Version, PipelineEnabled and MotionFx
/// from MotionSettingsPayload cannot be changed through it.
/// </summary>
public sealed record UpdateMotionSettingsPayload(
    TrackingSettingsPayload Tracking,
    ManualInputSettingsPayload ManualInput
);

/// <summary>
/// Reply to an update: the Accepted flag, a Code and a Message, plus a pipeline snapshot. Equality
/// is synthesized and compares all four members.
/// </summary>
public sealed record UpdateMotionSettingsResultPayload(
    bool Accepted,
    string Code,
    string Message,
    MotionPipelineSnapshotPayload Snapshot
);
