using LorriNix.Contracts;

namespace LorriNix.Tests.Contracts;

public sealed class LorriNixWorkerEndpointTests
{
    [Fact]
    public void Only_an_https_or_loopback_origin_replaces_the_production_endpoint()
    {
        // Surrounding spaces and the trailing slash are stripped from an accepted value.
        Assert.Equal("https://staging.example", LorriNixWorkerEndpoint.Resolve(" https://staging.example/ "));
        Assert.Equal("http://127.0.0.1:8787", LorriNixWorkerEndpoint.Resolve("http://127.0.0.1:8787"));
        Assert.Equal(LorriNixWorkerEndpoint.ProductionUrl, LorriNixWorkerEndpoint.Resolve(null));
        // A rejected value falls back to production rather than throwing.
        Assert.Equal(LorriNixWorkerEndpoint.ProductionUrl, LorriNixWorkerEndpoint.Resolve("http://staging.example"));
        Assert.False(LorriNixWorkerEndpoint.IsAcceptable("https://staging.example/api"));
        Assert.False(LorriNixWorkerEndpoint.IsAcceptable("https://staging.example/?next=1"));
        Assert.False(LorriNixWorkerEndpoint.IsAcceptable("https://user@staging.example/"));
        Assert.False(LorriNixWorkerEndpoint.IsAcceptable("staging.example"));
    }
}

public sealed class CameraRigChoicesTests
{
    [Fact]
    public void Normalizing_keeps_known_choices_and_bounded_values()
    {
        // "drone" is an unknown car style and becomes "head". Amount 7 is clamped to 2. The
        // "unknown" rig is dropped. In "car.head", 1.23456 clamps to 1, and the NaN entry and the
        // empty key are dropped.
        var raw = new CameraRigSettingsPayload("drone", "bumper", "gimbal", "gimbal", 7,
            new Dictionary<string, IReadOnlyDictionary<string, double>>
            {
                ["car.head"] = new Dictionary<string, double> { ["fov"] = 1.23456, ["pose.yaw"] = double.NaN, [""] = 0.2 },
                ["unknown"] = new Dictionary<string, double> { ["fov"] = 0.3 }
            });

        var settings = CameraRigChoices.Normalize(raw)!;

        Assert.Equal(("head", "bumper", "gimbal", "gimbal", 2.0), (settings.CarStyle, settings.Mount, settings.CarRig, settings.WalkingRig, settings.Amount));
        Assert.Equal(["car.head"], settings.Values!.Keys);
        Assert.Equal(new Dictionary<string, double> { ["fov"] = 1 }, settings.Values["car.head"]);
        Assert.Null(CameraRigChoices.Normalize(null));
        // A NaN amount falls back to 1.
        Assert.Equal(1, CameraRigChoices.Normalize(raw with { Amount = double.NaN })!.Amount);
        Assert.True(CameraRigChoices.AreEqual(settings, CameraRigChoices.Normalize(settings)));
        // Removing the only remaining value leaves Values null, not an empty dictionary.
        Assert.Null(CameraRigChoices.Reset(settings, "car.head").Values);
        Assert.Null(CameraRigChoices.WithValue(settings, "car.head", "fov", null).Values);
    }

    [Fact]
    public void The_next_choice_walks_each_chain_and_wraps()
    {
        var settings = CameraRigChoices.Default;
        Assert.Equal("handheld", CameraRigChoices.NextChoice(settings, CameraRigChoices.CarMode).CarStyle);
        // "mounted" is the end of the car chain, so the next choice wraps to "head".
        Assert.Equal("head", CameraRigChoices.NextChoice(settings with { CarStyle = "mounted" }, CameraRigChoices.CarMode).CarStyle);
        Assert.Equal("steadicam", CameraRigChoices.NextChoice(settings, CameraRigChoices.WalkingMode).WalkingRig);
        Assert.Equal(1, CameraRigChoices.PoseReset(settings, 2).Values!["poses"]["reset.2"]);
        // PoseReset toggles: a second call on the same pose turns 1 back to 0.
        Assert.Equal(0, CameraRigChoices.PoseReset(CameraRigChoices.PoseReset(settings, 2), 2).Values!["poses"]["reset.2"]);
    }

    [Fact]
    public void Centred_values_follow_each_curve()
    {
        // Gain: a value equal to its centre maps to 0.5. Rate: 0.7 stays 0.7 whatever the centre.
        Assert.Equal(0.5, CameraRigChoices.ToCentred(0.3, 0.3, CameraRigCurve.Gain));
        Assert.Equal(0.7, CameraRigChoices.ToCentred(0.7, 0.5, CameraRigCurve.Rate));
        // Position is piecewise around the centre. 0.2 / 0.4 × 0.5 = 0.25. 0.5 + (0.7 − 0.4) / (1
        // − 0.4) × 0.5 = 0.75. A centre of 1 maps 1 to 0.5.
        Assert.Equal(0.25, CameraRigChoices.ToCentred(0.2, 0.4, CameraRigCurve.Position));
        Assert.Equal(0.75, CameraRigChoices.ToCentred(0.7, 0.4, CameraRigCurve.Position));
        Assert.Equal(0.5, CameraRigChoices.ToCentred(1, 1, CameraRigCurve.Position));
        Assert.Equal(CameraRigCurve.Rate, CameraRigChoices.CurveOf("steps.cadence"));
        Assert.Equal(CameraRigCurve.Gain, CameraRigChoices.CurveOf("hand.tremor"));
    }

    [Fact]
    public void Factory_values_per_game_lay_game_values_and_centres_over_the_defaults()
    {
        // Assert.Same: a null or unknown game returns the shared defaults instance, not a copy.
        Assert.Same(CameraRigChoices.FactoryValues, CameraRigChoices.FactoryValuesFor(null));
        Assert.Same(CameraRigChoices.FactoryValues, CameraRigChoices.FactoryValuesFor("unknown-game"));

        var forza = CameraRigChoices.FactoryValuesFor("forza-horizon-6");
        Assert.Equal(0.51, forza["car.head"]["pose.pitch"]);
        Assert.Equal(0.5, forza["car.head"]["head.look"]);
        Assert.Equal(1, forza["car.head"]["fov"]);
        Assert.Equal(0, forza["walking.steadicam"]["steps"]);
        // A game value replaces the default: assetto-corsa has 0.5 here, while the default is
        // 0.83.
        Assert.Equal(0.5, CameraRigChoices.FactoryValuesFor("assetto-corsa")["walking.handheld"]["steps"]);
        Assert.Equal(0.83, CameraRigChoices.FactoryValues["walking.handheld"]["steps"]);
        Assert.Null(CameraRigChoices.CentersFor("assetto-corsa", "poses"));
    }
}

public sealed class MotionFxTuningTests
{
    [Fact]
    public void Normalizing_clamps_rounds_and_drops_neutral_or_invalid_entries()
    {
        var tuning = MotionFxTuning.Normalize(new Dictionary<string, double>
        {
            ["road.bumps"] = 0.123456, ["air"] = 1.7, ["look"] = 0.5002, ["1bad"] = 0.2, ["sway"] = double.NaN
        });
        // 0.123456 rounds to four places (0.1235) and 1.7 clamps to 1. "look" at 0.5002 is dropped
        // as neutral, "1bad" as an invalid key, and "sway" as NaN.
        Assert.Equal(new Dictionary<string, double> { ["air"] = 1, ["road.bumps"] = 0.1235 }, tuning);
        Assert.True(MotionFxTuning.IsValid(tuning));
        Assert.False(MotionFxTuning.IsValid(new Dictionary<string, double> { ["air"] = 1.5 }));
        // 129 entries exceed the accepted count.
        Assert.False(MotionFxTuning.IsValid(Enumerable.Range(0, 129).ToDictionary(i => $"k{i}", _ => 0.2)));
        var many = Enumerable.Range(0, 129).Select(i => KeyValuePair.Create($"k{i}", 0.2)).ToArray();
        // When entries must be cut, the kept set does not depend on insertion order.
        Assert.Equal(MotionFxTuning.Normalize(new Dictionary<string, double>(many)), MotionFxTuning.Normalize(new Dictionary<string, double>(many.Reverse())));
    }

    [Fact]
    public void Curves_migrate_gain_keys_and_the_walking_arm()
    {
        var stored = new Dictionary<string, double> { ["air"] = 0.32, ["walking.arm"] = 0.8, ["steady"] = 0.9 };
        // Migrating from version 1 rescales gain keys (air 0.32 → 0.4) and the walking arm (0.8 →
        // 0.7) and leaves "steady" alone.
        var migrated = MotionFxTuning.MigrateCurves(stored, 1)!;
        Assert.Equal(0.4, migrated["air"]);
        Assert.Equal(0.7, migrated["walking.arm"]);
        Assert.Equal(0.9, migrated["steady"]);
        // At the current version the same instance is returned untouched.
        Assert.Same(stored, MotionFxTuning.MigrateCurves(stored, MotionFxTuning.CurvesVersion));
    }

    [Fact]
    public void Switches_fall_back_to_their_defaults()
    {
        Assert.True(MotionFxTuning.IsOn(null, "road.on"));
        Assert.False(MotionFxTuning.IsOn(null, "steady.on"));
        Assert.False(MotionFxTuning.IsOn(null, "gforce.pitch.invert"));
        // A stored value below on turns a default-on switch off.
        Assert.False(MotionFxTuning.IsOn(new Dictionary<string, double> { ["road.on"] = 0.2 }, "road.on"));
        // NaN values and unrelated keys leave the switch at its default.
        Assert.True(MotionFxTuning.IsOn(new Dictionary<string, double> { ["steady.on"] = double.NaN, ["x"] = 0 }, "road.on"));
    }

    [Fact]
    public void Settings_compare_their_tuning_by_value()
    {
        var effect = new MotionEffectSettingsPayload(true, 1);
        MotionFxSettingsPayload With(double air) => new(true, effect, effect, effect, effect, effect, effect, effect,
            Tuning: new Dictionary<string, double> { ["air"] = air });

        // Records compare dictionaries by reference by default, so these asserts require Tuning
        // equality and hashing by content.
        Assert.Equal(With(0.2), With(0.2));
        Assert.Equal(With(0.2).GetHashCode(), With(0.2).GetHashCode());
        Assert.NotEqual(With(0.2), With(0.3));
    }
}

public sealed class SmallContractRulesTests
{
    [Fact]
    public void Version_labels_name_dev_and_stable_builds()
    {
        // The build suffix after '-' is dropped, "sta.4.12" reads "sta 4.12", and "rel" builds
        // show no label.
        Assert.Equal("1.2.0 dev.23", ProductVersionLabel.Format("1.2.0", "dev.23-4f2a"));
        Assert.Equal("1.2.0 sta 4.12", ProductVersionLabel.Format("1.2.0", "sta.4.12"));
        Assert.Equal("1.2.0", ProductVersionLabel.Format("1.2.0", "rel.4"));
        Assert.Null(ProductVersionLabel.BuildLabel(" "));
    }

    [Fact]
    public void Capture_mode_is_stored_and_unreadable_values_read_as_direct()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "capture-mode.json");
        Assert.Equal(CaptureModePreferences.Direct, CaptureModePreferences.Read(path));
        // The temp folder does not exist yet, so Write must create the directory.
        CaptureModePreferences.Write(CaptureModePreferences.Compatible, path);
        Assert.Equal(CaptureModePreferences.Compatible, CaptureModePreferences.Read(path));
        File.WriteAllText(path, "{broken");
        Assert.Equal(CaptureModePreferences.Direct, CaptureModePreferences.Read(path));
        // An unknown mode throws rather than being stored.
        Assert.Throws<ArgumentOutOfRangeException>(() => CaptureModePreferences.Write("fast", path));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void Records_storage_accepts_only_non_root_absolute_folders()
    {
        var folder = Path.Combine(Path.GetTempPath(), "Records");
        Assert.True(RecordsStoragePreferences.IsValidDirectory(folder));
        Assert.False(RecordsStoragePreferences.IsValidDirectory("Records"));
        // A drive root is absolute but is refused.
        Assert.False(RecordsStoragePreferences.IsValidDirectory(Path.GetPathRoot(folder)));
        Assert.False(RecordsStoragePreferences.IsValidDirectory(null));
        Assert.Throws<ArgumentException>(() => RecordsStoragePreferences.Write("Records"));
        Assert.Equal(Path.Combine(folder, "Data"), RecordsStoragePreferences.DataDirectory(folder));

        Assert.True(RecordsRetentionOptions.IsSupported(15));
        Assert.False(RecordsRetentionOptions.IsSupported(20));
        Assert.True(RecordingFrameRateOptions.IsSupported(60));
        Assert.False(RecordingFrameRateOptions.IsSupported(45));
        Assert.True(RecordsStorageMessages.IsFolderBlocked(RecordsStorageMessages.FolderBlocked));
        Assert.False(RecordsStorageMessages.IsFolderBlocked(null));
    }

    [Fact]
    public void Platform_wording_case_ids_and_record_frames()
    {
        Assert.Equal("ios", MobilePlatformWording.Normalize(" iOS "));
        Assert.Equal("Mobile app", MobilePlatformWording.Label("symbian"));
        Assert.Equal("Not connected", MobilePlatformWording.ConnectionStatus(false, "2.0", "ios"));
        // A blank version reads "version unknown".
        Assert.Equal("Connected · version unknown · Android", MobilePlatformWording.ConnectionStatus(true, " ", "android"));

        Assert.True(SupportCase.IsCaseId(SupportCase.NewCaseId()));
        // Case ids are lower case only, and a bare 32-hex Guid is not one.
        Assert.False(SupportCase.IsCaseId(SupportCase.NewCaseId().ToUpperInvariant()));
        Assert.False(SupportCase.IsCaseId(Guid.NewGuid().ToString("N")));

        Assert.Equal("portrait", StudioRecordFrames.Orientation(StudioRecordFrames.Portrait));
        Assert.Null(StudioRecordFrames.Orientation("4:3"));
        Assert.False(StudioRecordFrames.IsValid("4:3"));
    }
}
