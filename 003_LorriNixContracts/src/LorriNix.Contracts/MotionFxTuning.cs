namespace LorriNix.Contracts;

/// <summary>
/// Motion FX Pro — the bounded tuning vocabulary and its helpers.
/// </summary>
/// <remarks>
/// Only the finite vocabulary, the curves version, and the tuning map's accessors live here.
/// </remarks>
public static class MotionFxTuning
{
    /// <summary>The capability name that gates the tuning map.</summary>
    public const string Capability = "telemetry.motion-fx.pro";

    /// <summary>The most entries a tuning map may hold.</summary>
    public const int MaximumEntries = 128;

    public const int MaximumKeyLength = 48;

    public const double MaximumWalkingIntensity = 4.0;

    /// <summary>The current curves version. A tuning map stored at an older version is
    /// migrated into the current domain on load.</summary>
    public const int CurvesVersion = 2;

    /// <summary>The 23 finite switches.</summary>
    public static readonly IReadOnlyList<string> Switches =
    [
        "organic.on", "smoothing.on", "vehicle.on", "gforce.on", "impacts.on", "road.on",
        "drive.on", "look.on", "buffet.on", "air.on", "engine.on", "body.on",
        "breathing.on", "tremor.on", "sway.on", "walking.on", "walking.footfall.on",
        "walking.hand.on", "walking.settle.on", "horizon.on", "steady.on",
        "gforce.pitch.invert", "gforce.lean.invert"
    ];

    /// <summary>
    /// This goes by suffix alone, so any key ending ".on" or ".invert" counts, listed in Switches
    /// or not.
    /// </summary>
    public static bool IsSwitch(string key) =>
        key.EndsWith(".on", StringComparison.Ordinal) || key.EndsWith(".invert", StringComparison.Ordinal);

    /// <summary>A switch's default: "steady.on", "walking.settle.on" and the inverts default
    /// off; every other switch defaults on.</summary>
    public static bool SwitchDefault(string key) =>
        key is not ("steady.on" or "walking.settle.on") && !key.EndsWith(".invert", StringComparison.Ordinal);

    /// <summary>A switch's consumer-side reading: an absent or non-finite value falls back to its default.</summary>
    public static bool IsOn(IReadOnlyDictionary<string, double>? tuning, string key)
    {
        if (tuning is null || !tuning.TryGetValue(key, out var value) || !double.IsFinite(value))
        {
            return SwitchDefault(key);
        }

        // A value of exactly 0.5 reads on here. Normalize omits positions near 0.5, though, so
        // after normalizing such a switch reads its default instead.
        return value >= 0.5;
    }

    /// <summary>The gain keys whose stored position changed meaning after curves version 1.</summary>
    private static readonly HashSet<string> GainKeysOfCurves1 = new(StringComparer.Ordinal)
    {
        "air", "air.float", "air.slam", "breathing.hold", "breathing.irregularity", "buffet",
        "buffet.gusts", "engine.idle", "engine.redline", "gforce.lean", "gforce.pitch",
        "gforce.shift", "impacts.tilt", "look", "look.angle", "organic", "organic.lag",
        "organic.variation", "organic.wander", "road.bumps", "road.buzz", "smoothing.adaptive",
        "smoothing.angle", "smoothing.position", "sway.drift", "sway.irregularity", "sway.tilt",
        "tremor.fatigue", "walking.aim", "walking.bounce", "walking.float", "walking.footfall",
        "walking.hand", "walking.heel", "walking.nod", "walking.side", "walking.spacing",
        "walking.startStop", "walking.variety",
    };

    /// <summary>Migrates every position of a tuning map stored before <see cref="CurvesVersion"/>
    /// and normalizes the result.</summary>
    public static IReadOnlyDictionary<string, double>? MigrateCurves(IReadOnlyDictionary<string, double>? tuning, int from)
    {
        // A current or newer map is returned as the same instance, without normalizing.
        if (tuning is null || from >= CurvesVersion)
        {
            return tuning;
        }

        // Ordinal keys, whatever comparer the input map used.
        var migrated = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (key, value) in tuning)
        {
            migrated[key] = MigratePosition(key, value, from);
        }

        return Normalize(migrated);
    }

    /// <summary>One knob's stored position moved from an older curves version into the
    /// current one. Gain keys take the square root of half the position; "walking.arm"
    /// is compressed by two thirds around the middle; every other key is unchanged.</summary>
    public static double MigratePosition(string key, double value, int from)
    {
        if (from >= CurvesVersion || !double.IsFinite(value))
        {
            return value;
        }

        // Clamped first so an out-of-range gain position cannot feed a negative number into the
        // square root.
        var position = Math.Clamp(value, 0.0, 1.0);
        if (GainKeysOfCurves1.Contains(key))
        {
            // A gain's old position p becomes √(p/2). For example, 1.0 becomes 0.7071, 0.5 stays
            // 0.5, and 0.2 becomes 0.3162.
            return Math.Round(Math.Sqrt(position / 2.0), 4);
        }

        // This scales the distance from 0.5 by two thirds, so 1.0 becomes 0.8333 and 0.0 becomes
        // 0.1667. Other keys keep their unclamped value, which Normalize clamps afterwards.
        return key == "walking.arm"
            ? Math.Round(0.5 + (position - 0.5) * 2.0 / 3.0, 4)
            : value;
    }

    /// <summary>The ratio span a rate key's position maps through: 8.0 for "walking.arm",
    /// 4.0 for every other key.</summary>
    public static double RateSpan(string key) => key == "walking.arm" ? 8.0 : 4.0;

    /// <summary>Whether a key belongs to the Camera family rather than to Walking.</summary>
    public static bool IsCameraKey(string key)
    {
        // Prefix match, so "horizon.delay", "steady.lag" and "steady.on" are all Camera keys.
        return key.StartsWith("horizon", StringComparison.Ordinal) || key.StartsWith("steady", StringComparison.Ordinal);
    }

    /// <summary>The 73 levels of the inventory.</summary>
    public static readonly IReadOnlyList<string> Keys =
    [
        // Organic
        "organic", "organic.variation", "organic.lag", "organic.wander", "organic.detail",
        // Smoothing
        "smoothing.position", "smoothing.angle", "smoothing.adaptive",
        // Vehicle
        "gforce.lean", "gforce.pitch", "gforce.shift", "gforce.response", "gforce.rebound",
        "impacts.sensitivity", "impacts.bounce", "impacts.damping", "impacts.tilt",
        "road.bumps", "road.buzz", "road.buzzFrequency", "road.suspension",
        "look", "look.angle", "look.anticipation", "look.return",
        "buffet", "buffet.start", "buffet.frequency", "buffet.gusts",
        "air", "air.float", "air.slam", "air.damping",
        "engine.idle", "engine.redline", "engine.frequency",
        "breathing.lift", "breathing.irregularity", "breathing.hold",
        "tremor.roughness", "tremor.rotation", "tremor.fatigue",
        "sway.drift", "sway.tilt", "sway.irregularity", "sway.roll",
        // Walking
        "walking.speed", "walking.bounce", "walking.side", "walking.nod",
        "walking.spacing", "walking.heel", "walking.springHz", "walking.damping",
        "walking.variety", "walking.float", "walking.arm", "walking.aim",
        "walking.startStop", "walking.footfall", "walking.hand", "walking.firstStep",
        "walking.armDamping", "walking.legacyStrength", "walking.legacyCadence", "walking.settle",
        // Camera
        "horizon", "horizon.delay", "horizon.speed", "horizon.freedom", "horizon.dutch",
        "steady", "steady.lag"
    ];

    public static bool IsValidKey(string key)
    {
        // A key must be 1 to 48 characters, start with an ASCII letter, and contain only ASCII
        // letters, digits and dots.
        if (key is null || key.Length is 0 or > MaximumKeyLength || !char.IsAsciiLetter(key[0]))
        {
            return false;
        }

        return key.All(static c => char.IsAsciiLetterOrDigit(c) || c == '.');
    }

    public static bool IsValid(IReadOnlyDictionary<string, double>? tuning)
    {
        if (tuning is null)
        {
            // An absent map means no tuning, which is valid.
            return true;
        }

        if (tuning.Count > MaximumEntries)
        {
            return false;
        }

        // Keys are checked for form only, not for membership in Keys. Each value must be finite
        // and within 0.0 to 1.0.
        return tuning.All(static entry => IsValidKey(entry.Key) && double.IsFinite(entry.Value) && entry.Value is >= 0.0 and <= 1.0);
    }

    /// <summary>
    /// Clamp and round to four decimals. Entries are taken in Ordinal key order and any
    /// position within 0.0005 of 0.5 is omitted, so one logical tuning has one representation.
    /// </summary>
    public static IReadOnlyDictionary<string, double>? Normalize(IReadOnlyDictionary<string, double>? tuning)
    {
        if (tuning is null)
        {
            return null;
        }

        var normalized = new SortedDictionary<string, double>(StringComparer.Ordinal);
        // Walking in Ordinal order means that, when the 128-entry cap is reached, the same first
        // 128 keys are kept whatever the input's order.
        foreach (var (key, value) in tuning.OrderBy(static entry => entry.Key, StringComparer.Ordinal))
        {
            if (!IsValidKey(key) || !double.IsFinite(value))
            {
                continue;
            }

            var clamped = Math.Round(Math.Clamp(value, 0.0, 1.0), 4);
            // Rounding comes first, so 0.4996 is dropped as neutral while 0.499 is kept.
            if (Math.Abs(clamped - 0.5) < 0.0005)
            {
                continue;
            }

            normalized[key] = clamped;
            // Only kept entries count toward the cap; skipped and neutral ones do not.
            if (normalized.Count == MaximumEntries)
            {
                break;
            }
        }

        return new Dictionary<string, double>(normalized, StringComparer.Ordinal);
    }

    public static bool AreEqual(IReadOnlyDictionary<string, double>? left, IReadOnlyDictionary<string, double>? right)
    {
        // Null and an empty map compare equal through the count check below.
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        var count = left?.Count ?? 0;
        if (count != (right?.Count ?? 0))
        {
            return false;
        }

        if (count == 0)
        {
            return true;
        }

        foreach (var (key, value) in left!)
        {
            // Values are compared exactly, so only maps normalized the same way are reliably
            // equal.
            if (!right!.TryGetValue(key, out var other) || !value.Equals(other))
            {
                return false;
            }
        }

        return true;
    }

    public static int HashOf(IReadOnlyDictionary<string, double>? tuning)
    {
        if (tuning is null || tuning.Count == 0)
        {
            return 0;
        }

        // Summing makes the hash independent of enumeration order, matching AreEqual. Null and
        // empty both hash to 0, as they compare equal.
        var hash = tuning.Count;
        foreach (var (key, value) in tuning)
        {
            hash += HashCode.Combine(StringComparer.Ordinal.GetHashCode(key), value);
        }

        return hash;
    }

    public static double Position(IReadOnlyDictionary<string, double>? tuning, string key)
    {
        // An absent or non-finite position reads as 0.5, the neutral middle that Normalize leaves
        // out.
        return tuning is not null && tuning.TryGetValue(key, out var value) && double.IsFinite(value)
            ? Math.Clamp(value, 0.0, 1.0)
            : 0.5;
    }
}
