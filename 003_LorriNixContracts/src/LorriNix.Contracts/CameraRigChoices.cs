/*
 * Holds the allowed camera-rig choices, per-scope tuning positions in the 0–1 range, and helpers
 * that clean, edit, compare and convert a CameraRigSettingsPayload. Normalize acts as the gate:
 * WithValue, Reset, PoseReset and NextChoice each pass their input through it first and return a
 * new payload instead of changing the one given. Tuning values live in a scope → key → position
 * map. FactoryValuesFor builds a game's starting map by layering FactoryValues, then
 * GameFactoryValues, then the GameCenters keys set to 0.5. ToCentred and CurveOf re-express a
 * position relative to a per-key center.
 */
using System.Globalization;

namespace LorriNix.Contracts;

/// <summary>Choices and tuning values for the camera rig settings.</summary>
public static class CameraRigChoices
{
    /// <summary>
    /// Normalize validates against this list, while NextChoice cycles through CarStyleOrder, so a
    /// style missing from CarStyleOrder would cycle to its first entry.
    /// </summary>
    public static readonly IReadOnlyList<string> CarStyles = ["handheld", "head", "mounted"];
    public static readonly IReadOnlyList<string> CarStyleOrder = ["head", "handheld", "mounted"];
    public static readonly IReadOnlyList<string> WalkingRigs = ["handheld", "steadicam", "gimbal"];
    public static readonly IReadOnlyList<string> CarRigs = ["hand", "gimbal", "steadicam"];
    public static readonly IReadOnlyList<string> Mounts = ["window", "bumper", "wheel"];

    public const string DefaultCarStyle = "head";
    public const string DefaultMount = "window";
    public const string DefaultCarRig = "hand";

    /// <summary>
    /// Limits applied by Normalize: at most 48 accepted keys per scope, each at most 48 characters
    /// long.
    /// </summary>
    private const int MaximumKeysPerScope = 48;
    private const int MaximumKeyLength = 48;

    /// <summary>
    /// Fallback wherever Normalize returns null: the default choices, Amount 1 and no stored
    /// values.
    /// </summary>
    public static CameraRigSettingsPayload Default { get; } = new(
        DefaultCarStyle,
        DefaultMount,
        DefaultCarRig,
        DefaultWalkingRig,
        1,
        null);
    public const string CarMode = "car";
    public const string WalkingMode = "walking";
    public const string DefaultWalkingRig = "handheld";
    /// <summary>
    /// Normalize discards any stored scope not in this list, so values for a new scope only survive
    /// once the scope is added here.
    /// </summary>
    public static readonly IReadOnlyList<string> Scopes =
    [
        "car", "car.handheld", "car.head", "car.mounted",
        "walking.handheld", "walking.steadicam", "walking.gimbal",
        "moves.walking", "poses"
    ];
    /// <summary>
    /// Built-in positions for five of the scopes; the others, such as poses, have no factory
    /// entries. FactoryValuesFor hands out this very instance when no per-game data applies.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> FactoryValues =
        new Dictionary<string, IReadOnlyDictionary<string, double>>(StringComparer.Ordinal)
        {
            ["car"] = new Dictionary<string, double>
            {
                ["travel.max"] = 0.22,
                ["chassis.response"] = 0.5,
                ["travel.damping"] = 0.52
            },
            ["car.handheld"] = new Dictionary<string, double>
            {
                ["fov"] = 1,
                ["pose.pitch"] = 0.5,
                ["pose.yaw"] = 0.5,
                ["pose.roll"] = 0.5,
                ["hand.tremor"] = 0.15,
                ["hand.breathRate"] = 0.57,
                ["hand.drift"] = 0.58
            },
            ["car.head"] = new Dictionary<string, double>
            {
                ["fov"] = 1,
                ["pose.pitch"] = 0.5,
                ["pose.yaw"] = 0.5,
                ["pose.roll"] = 0.5
            },
            ["car.mounted"] = new Dictionary<string, double>()
            {
                ["fov.window"] = 1,
                ["fov.bumper"] = 1,
                ["fov.wheel"] = 1,
                ["pose.pitch.window"] = 0.36071005927191846,
                ["pose.yaw.window"] = 0.4896728689471882,
                ["pose.roll.window"] = 0.47878959739385285,
                ["pose.pitch.bumper"] = 0.5,
                ["pose.yaw.bumper"] = 0.5,
                ["pose.roll.bumper"] = 0.5,
                ["pose.pitch.wheel"] = 0.5,
                ["pose.yaw.wheel"] = 0.5750000000000001,
                ["pose.roll.wheel"] = 0.5
            },
            ["walking.handheld"] = new Dictionary<string, double>
            {
                ["steps"] = 0.83,
                ["steps.cadence"] = 0.70,
                ["steps.heel"] = 0.44,
                ["steps.followThrough"] = 0.59,
                ["steps.bounce"] = 0.44,
                ["steps.sway"] = 0.29,
                ["steps.nod"] = 0.29,
                ["steps.variety"] = 0.57,
                ["steps.startStop"] = 0.46,
                ["arm"] = 0.71,
                ["arm.stiffness"] = 0.5,
                ["arm.damping"] = 0.45,
                ["hand"] = 0.64,
                ["hand.tremor"] = 0.14,
                ["hand.drift"] = 0.46,
                ["hand.breathRate"] = 0.58
            }
        };
    /// <summary>
    /// Per-game keys whose factory position FactoryValuesFor sets to the midpoint 0.5, using only
    /// the keys; the stored numbers are returned by CentersFor.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>>>
        GameCenters = new Dictionary<string, IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>>>(
            StringComparer.Ordinal)
        {
            ["assetto-corsa"] = new Dictionary<string, IReadOnlyDictionary<string, double>>(StringComparer.Ordinal)
            {
                ["walking.handheld"] = new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    ["steps"] = 1.0,
                    ["steps.cadence"] = 0.91,
                    ["steps.heel"] = 0.49,
                    ["steps.followThrough"] = 0.55,
                    ["steps.bounce"] = 0.39,
                    ["steps.sway"] = 0.28,
                    ["steps.nod"] = 0.28,
                    ["steps.variety"] = 0.50,
                    ["steps.startStop"] = 0.53,
                    ["arm"] = 0.67,
                    ["arm.stiffness"] = 0.55,
                    ["arm.damping"] = 0.45,
                    ["hand"] = 0.74,
                    ["hand.breathing"] = 0.59,
                    ["hand.tremor"] = 0.17,
                    ["hand.drift"] = 0.46,
                    ["hand.breathRate"] = 0.66
                }
            },
            ["forza-horizon-6"] = new Dictionary<string, IReadOnlyDictionary<string, double>>(StringComparer.Ordinal)
            {
                ["car.head"] = new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    ["head.look"] = 0.42
                },
                ["car.handheld"] = new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    ["hand.tremor"] = 0.15,
                    ["hand.breathRate"] = 0.57,
                    ["hand.drift"] = 0.58
                },
                ["walking.handheld"] = new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    ["steps"] = 0.83,
                    ["steps.cadence"] = 0.70,
                    ["steps.heel"] = 0.44,
                    ["steps.followThrough"] = 0.59,
                    ["steps.bounce"] = 0.44,
                    ["steps.sway"] = 0.29,
                    ["steps.nod"] = 0.29,
                    ["steps.variety"] = 0.57,
                    ["steps.startStop"] = 0.46,
                    ["arm"] = 0.71,
                    ["arm.damping"] = 0.45,
                    ["hand"] = 0.64,
                    ["hand.tremor"] = 0.14,
                    ["hand.drift"] = 0.46,
                    ["hand.breathRate"] = 0.58
                },
                ["walking.steadicam"] = new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    ["sled.weight"] = 0.33,
                    ["sled.pendulum"] = 0.29
                },
                ["walking.gimbal"] = new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    ["gimbal.horizon"] = 0.78
                }
            }
        };
    /// <summary>
    /// Per-game positions that replace or add to FactoryValues before GameCenters is applied, so a
    /// key present in both ends at 0.5.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>>>
        GameFactoryValues = new Dictionary<string, IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>>>(
            StringComparer.Ordinal)
        {
            ["forza-horizon-6"] = new Dictionary<string, IReadOnlyDictionary<string, double>>(StringComparer.Ordinal)
            {
                ["car.head"] = new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    ["pose.pitch"] = 0.51
                },
                ["walking.steadicam"] = new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    ["steps"] = 0
                },
                ["walking.gimbal"] = new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    ["steps"] = 0
                }
            }
        };
    public static readonly IReadOnlyDictionary<string, int> GameCentersSince =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["assetto-corsa"] = 1,
            ["forza-horizon-6"] = 2
        };
    public const int GameCentersRevision = 2;

    /// <summary>
    /// Returns null when gameId is null, the game has no centers, or that scope has none;
    /// ("forza-horizon-6", "walking.gimbal") gives gimbal.horizon 0.78, while ("assetto-corsa",
    /// "car") gives null.
    /// </summary>
    public static IReadOnlyDictionary<string, double> CentersFor(string? gameId, string scope) =>
        gameId != null && GameCenters.TryGetValue(gameId, out var scopes) && scopes.TryGetValue(scope, out var values)
            ? values
            : null;

    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> FactoryValuesFor(string? gameId)
    {
        // Callers get the shared FactoryValues instance here, not a copy.
        if (gameId == null)
        {
            return FactoryValues;
        }
        var hasCenters = GameCenters.TryGetValue(gameId, out var centers);
        var hasGameValues = GameFactoryValues.TryGetValue(gameId, out var gameValues);
        // A game with neither overrides nor centers also gets the shared instance.
        if (!hasCenters && !hasGameValues)
        {
            return FactoryValues;
        }
        // The first pass stores the FactoryValues scope dictionaries themselves, so they must not
        // be written; Scope swaps in a fresh copy before any write.
        var result = new Dictionary<string, IReadOnlyDictionary<string, double>>(StringComparer.Ordinal);
        // Copies the scope's current entries, or starts empty for a scope FactoryValues lacks,
        // stores the copy in result and returns it; a second call copies the latest copy, so
        // earlier writes are kept.
        Dictionary<string, double> Scope(string scope)
        {
            var current = new Dictionary<string, double>(StringComparer.Ordinal);
            if (result.TryGetValue(scope, out var existing))
            {
                foreach (var (key, value) in existing)
                {
                    current[key] = value;
                }
            }
            result[scope] = current;
            return current;
        }
        foreach (var (scope, values) in FactoryValues)
        {
            result[scope] = values;
        }
        if (gameValues != null)
        {
            foreach (var (scope, values) in gameValues)
            {
                var target = Scope(scope);
                foreach (var (key, value) in values)
                {
                    target[key] = value;
                }
            }
        }
        // Each center key becomes 0.5 whatever its stored number. For "forza-horizon-6", car.head
        // ends as fov 1, pose.pitch 0.51, pose.yaw 0.5, pose.roll 0.5 and head.look 0.5;
        // walking.steadicam ends as steps 0, sled.weight 0.5 and sled.pendulum 0.5.
        if (centers != null)
        {
            foreach (var (scope, values) in centers)
            {
                var target = Scope(scope);
                foreach (var key in values.Keys)
                {
                    target[key] = 0.5;
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Re-expresses a position so that the given center reads as 0.5; both inputs are clamped to
    /// 0–1 first, so out-of-range inputs act as the nearest bound.
    /// </summary>
    public static double ToCentred(double position, double center, CameraRigCurve curve)
    {
        position = Math.Clamp(position, 0, 1);
        center = Math.Clamp(center, 0, 1);
        // With center 0.4 and position 0.6: Gain divides by 2·center, giving 0.75; Rate shifts
        // center onto 0.5, giving 0.7; the remaining curves map 0..center onto 0..0.5 and
        // center..1 onto 0.5..1, giving about 0.6667. Centers of 0 or 1 that would divide by zero
        // return 0.5.
        var centred = curve switch
        {
            CameraRigCurve.Gain => center <= 0 ? 0.5 : position / (2 * center),
            CameraRigCurve.Rate => position - center + 0.5,
            _ when position <= center => center <= 0 ? 0.5 : 0.5 * position / center,
            _ => center >= 1 ? 0.5 : 0.5 + 0.5 * (position - center) / (1 - center)
        };
        // Gain can exceed 1 (position 1, center 0.25 gives 2) and Rate can leave 0–1, so the
        // result is clamped and then rounded to four places.
        return Math.Round(Math.Clamp(centred, 0, 1), 4);
    }

    /// <summary>
    /// Only the listed keys use Position or Rate; every other key, including unknown ones such as
    /// fov or hand.tremor, uses Gain.
    /// </summary>
    public static CameraRigCurve CurveOf(string key) => key switch
    {
        "amount" or "chassis.rebound" or "travel.damping" or "travel.max"
            or "steps.isolation" or "gimbal.overshoot" or "steps.footDamping" or "mount.stiffness"
            or "gimbal.horizon" or "sled.glide" or "sled.level" or "head.horizon" => CameraRigCurve.Position,
        "arm.damping" or "gimbal.tilt" or "sled.weight" or "arm.stiffness" or "gimbal.follow"
            or "steps.cadence" or "chassis.response" or "gimbal.pan" or "hand.breathRate"
            or "sled.armDamping" or "travel.firmness" or "head.anticipation" or "head.neck" or "sled.drop"
            or "sled.arm" or "steps.foot" or "vibration.buffetStart" or "vibration.tone" => CameraRigCurve.Rate,
        _ => CameraRigCurve.Gain
    };
    /// <summary>
    /// Toggles a per-view marker in the poses scope: a stored value of 0.5 or more becomes 0,
    /// anything lower or absent becomes 1, so the first call for a view writes 1 and the next
    /// writes 0.
    /// </summary>
    public static CameraRigSettingsPayload PoseReset(CameraRigSettingsPayload? value, int view)
    {
        var settings = Normalize(value) ?? Default;
        // Invariant formatting keeps keys such as reset.3 or reset.-1 identical under every
        // culture.
        var key = $"reset.{view.ToString(CultureInfo.InvariantCulture)}";
        var position = settings.Values is not null &&
            settings.Values.TryGetValue("poses", out var poses) &&
            poses.TryGetValue(key, out var marker) ? marker : 0;
        // Writing 0 keeps the key, since WithValue removes a key only for a null position.
        return WithValue(settings, "poses", key, position >= 0.5 ? 0 : 1);
    }

    /// <summary>
    /// Case-sensitive exact membership; a null or unlisted value yields the fallback.
    /// </summary>
    public static string Pick(string? value, IReadOnlyList<string> allowed, string fallback) =>
        value is not null && allowed.Contains(value)
            ? value
            : fallback;

    public static string Next(IReadOnlyList<string> list, string current)
    {
        var i = -1;
        // When current appears more than once, the last match counts; when it is absent, i stays
        // -1.
        for (var idx = 0; idx < list.Count; idx++)
            if (list[idx] == current) i = idx;
        // For CarStyleOrder and "mounted" (index 2), (2 + 1) % 3 = 0 gives "head"; an absent
        // current gives the first entry. An empty list makes the modulo throw
        // DivideByZeroException.
        return list[(i + 1) % list.Count];
    }

    // One button walks the fixed choice chain for the current mode, wrapping to the start.
    public static CameraRigSettingsPayload NextChoice(CameraRigSettingsPayload value, string mode)
    {
        var settings = Normalize(value) ?? Default;
        // Only the exact string "walking" cycles the walking rig; "car" and any other mode cycle
        // the car style, which normalizing has already made a valid choice.
        return mode == WalkingMode
            ? settings with { WalkingRig = Next(WalkingRigs, settings.WalkingRig) }
            : settings with { CarStyle = Next(CarStyleOrder, settings.CarStyle) };
    }

    /// <summary>
    /// Null input returns null; otherwise each choice is forced into its allowed list and values
    /// are filtered and bounded. Math.Round here uses its default to-even midpoint rule.
    /// </summary>
    public static CameraRigSettingsPayload? Normalize(CameraRigSettingsPayload? value)
    {
        if (value is null)
        {
            return null;
        }
        Dictionary<string, IReadOnlyDictionary<string, double>> values = null;
        if (value.Values is { } source)
        {
            values = new(StringComparer.Ordinal);
            foreach (var (scope, raw) in source)
            {
                // Unknown scopes and null scope maps are dropped.
                if (!Scopes.Contains(scope) || raw is null)
                {
                    continue;
                }
                var valid = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (var (key, position) in raw)
                {
                    // Only accepted keys count toward the limit, so which 48 survive depends on
                    // the source's enumeration order.
                    if (valid.Count >= MaximumKeysPerScope)
                    {
                        break;
                    }
                    // Blank keys and keys over 48 characters are skipped without using up the
                    // limit.
                    if (string.IsNullOrWhiteSpace(key) || key.Length > MaximumKeyLength)
                    {
                        continue;
                    }
                    // NaN and infinities are dropped; finite positions are clamped and rounded, so
                    // 1.7 becomes 1 and 0.123456 becomes 0.1235.
                    if (double.IsFinite(position))
                    {
                        valid[key] = Math.Round(Math.Clamp(position, 0, 1), 4);
                    }
                }
                // Scopes left empty are omitted, and an empty map becomes null below, so null and
                // empty values normalize alike.
                if (valid.Count > 0)
                {
                    values[scope] = valid;
                }
            }
        }
        // Amount has its own 0–2 range, and a non-finite Amount resets to 1.
        return new CameraRigSettingsPayload(
            Pick(value.CarStyle, CarStyles, DefaultCarStyle),
            Pick(value.Mount, Mounts, DefaultMount),
            Pick(value.CarRig, CarRigs, DefaultCarRig),
            Pick(value.WalkingRig, WalkingRigs, DefaultWalkingRig),
            double.IsFinite(value.Amount) ? Math.Round(Math.Clamp(value.Amount, 0, 2), 4) : 1,
            values is { Count: > 0 } ? values : null);
    }

    /// <summary>
    /// Sets one key in a scope, or removes it for a null position, working on copies so the input
    /// payload and its dictionaries stay unchanged.
    /// </summary>
    public static CameraRigSettingsPayload WithValue(
        CameraRigSettingsPayload value,
        string scope,
        string key,
        double? position)
    {
        var current = Normalize(value) ?? Default;
        var values = new Dictionary<string, IReadOnlyDictionary<string, double>>(
            current.Values ?? new Dictionary<string, IReadOnlyDictionary<string, double>>(),
            StringComparer.Ordinal);
        IReadOnlyDictionary<string, double> existing =
            values.TryGetValue(scope, out var stored) ? stored : new Dictionary<string, double>();
        var scoped = new Dictionary<string, double>(existing, StringComparer.Ordinal);
        if (position.HasValue)
        {
            scoped[key] = position.Value;
        }
        else
        {
            scoped.Remove(key);
        }
        // Removing the last key drops the scope itself, keeping empty scopes out of the map.
        if (scoped.Count > 0)
        {
            values[scope] = scoped;
        }
        else
        {
            values.Remove(scope);
        }

        // This second Normalize clamps and rounds the new position and reapplies the scope and key
        // rules, so a write to a scope outside Scopes, with an invalid key or with a non-finite
        // position is dropped.
        return Normalize(current with { Values = values });
    }

    /// <summary>
    /// Drops every stored key of one scope; an unknown scope yields an unchanged normalized copy,
    /// and removing the last scope sets Values to null.
    /// </summary>
    public static CameraRigSettingsPayload Reset(CameraRigSettingsPayload value, string scope)
    {
        var settings = Normalize(value) ?? Default;
        if (settings.Values is null)
        {
            return settings;
        }
        var values = settings.Values
            .Where(item => item.Key != scope)
            .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);

        return settings with { Values = values.Count > 0 ? values : null };
    }

    /// <summary>
    /// Compares choices, Amount and values by content, ignoring dictionary order; a null values map
    /// equals an empty one. Inputs aren't normalized here, so a raw payload and its normalized form
    /// can compare unequal.
    /// </summary>
    public static bool AreEqual(CameraRigSettingsPayload? a, CameraRigSettingsPayload? b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }
        // Amount uses double.Equals, which, unlike ==, treats NaN as equal to NaN.
        if (a is null || b is null ||
            a.CarStyle != b.CarStyle ||
            a.Mount != b.Mount ||
            a.CarRig != b.CarRig ||
            a.WalkingRig != b.WalkingRig ||
            !a.Amount.Equals(b.Amount))
        {
            return false;
        }
        var left = a.Values ?? new Dictionary<string, IReadOnlyDictionary<string, double>>();
        var right = b.Values ?? new Dictionary<string, IReadOnlyDictionary<string, double>>();
        // Equal counts plus every left key matched on the right with an equal value prove the maps
        // match without a reverse pass.
        if (left.Count != right.Count)
        {
            return false;
        }
        foreach (var (scope, values) in left)
        {
            if (!right.TryGetValue(scope, out var other) || other.Count != values.Count)
            {
                return false;
            }
            foreach (var (key, value) in values)
            {
                if (!other.TryGetValue(key, out var otherValue) || !value.Equals(otherValue))
                {
                    return false;
                }
            }
        }
        return true;
    }
}
