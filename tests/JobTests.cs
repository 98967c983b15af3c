/*
 * Checks each job of the plug-in end to end: a Session is built from optional cfg text and runs
 * host commands and Actions in order, and the test reads back the printed bloom states, the log
 * output and the cfg file. Blooms is indexed by accepted command, since the host prints one state
 * line per command and the Actions add none. Harmony patches, applied and removed by Actions
 * between commands, make the plug-in fail or count the textures it makes at exact points in the
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;
using static FensaTro.Tests.Session;

namespace FensaTro.Tests
{
    /// <summary>One test a job of the plug-in, driven through the host's command loop.</summary>
    public class JobTests
    {
        /// <summary>
        /// The host's vanilla bloom intensity, which the tests expect whenever the plug-in's values
        /// are switched off or undone.
        /// </summary>
        private const string Vanilla = "0.3";

        [Fact]
        public void Load_WritesEverySectionWithItsDefaultsAndLogsTheProbe()
        {
            var s = new Session().Run("frames 1");
            string cfg = File.ReadAllText(s.Cfg);
            foreach (string section in new[] { "0. Mod", "General", "Bloom", "Resolution", "LensDirt", "Modulation",
                "Context.Day", "Context.Night", "Context.Twilight", "Context.Wet", "Context.Freezing", "Context.Interior" })
                Assert.Contains("[" + section + "]", cfg);
            // The newline after each value ends the match there, so "Intensity = 0.4" can't match
            // a longer number.
            foreach (string value in new[] { "ResetToDefaults = false", "ToggleKey = B + LeftShift", "SmoothingSeconds = 1.5",
                "Mode = Game", "Intensity = 0.4", "ThresholdSpace = Gamma", "ReferenceLevels = 6", "Intensity = 15",
                "IntensityMultiplier = 2.357", "ThresholdOffset = -0.5", "ThresholdOffset = 0.1" })
                Assert.Contains(value + Environment.NewLine, cfg);
            Assert.Contains("1.0.20 (version con la que se probo el mod)", s.Output);
            Assert.Contains("Comprobacion de compatibilidad: CameraEffects=OK | GraphicsSettingsManager=OK | EnvMan=OK | " +
                "Player=OK | parche Harmony=OK", s.Output);
        }

        [Fact]
        public void BloomValues_AfterAFrameHoldTheCfgAndLeaveTheRestVanilla()
        {
            // AntiFlicker is the only value the cfg gives, and vanilla's is true, so False proves
            // the file was read; the other numbers are the plug-in's defaults, and the lens dirt
            // texture stays the host's 2x2 one.
            var b = new Session("[Bloom]\nAntiFlicker = false\n").Run("frames 1").Blooms[0];
            Assert.Equal(("True", "0.4", "0.9", "0", "1", "False", "15"),
                (b["enabled"], b["intensity"], b["threshold"], b["softKnee"], b["radius"], b["antiFlicker"], b["dirt"]));
            Assert.Equal(("LensDirt", "2x2"), (b["dirtTexture"], b["size"]));
        }

        [Fact]
        public void Mode_GameFollowsTheMenuAndForcedModesOverrideIt()
        {
            // Blooms[1] is printed right after menubloom off with no frame between, so it still
            // shows True; the change shows only after the next frame.
            var game = new Session().Run("frames 1", "menubloom off", "frames 1").Blooms;
            Assert.Equal(new[] { "True", "True", "False" }, game.Take(3).Select(b => b["enabled"]));
            Assert.Equal("True", new Session("[Bloom]\nMode = ForceOn\n").Run("menubloom off", "frames 1").Blooms[1]["enabled"]);
            Assert.Equal("False", new Session("[Bloom]\nMode = ForceOff\n").Run("frames 1").Blooms[0]["enabled"]);
        }

        [Fact]
        public void Resolution_NormalizeGainScalesByReferenceLevelsOverPyramidLevels()
        {
            var blooms = new Session("[Bloom]\nRadius = 4\n[Resolution]\nNormalizeGain = true\n")
                .Run("frames 1", "resolution 3840 2160", "frames 1").Blooms;
            // ReferenceLevels defaults to 6, so 0.48 = 0.4 × 6/5 expects five pyramid levels at
            // 1920x1080 with radius 4, and 0.4 = 0.4 × 6/6 expects six at 3840x2160; Blooms[1] is
            // the resolution command itself.
            Assert.Equal(0.48f, F(blooms[0], "intensity"), 4);
            Assert.Equal(0.4f, F(blooms[2], "intensity"), 4);
        }

        [Fact]
        public void Modulation_NightValuesAndWeatherAndInteriorFadeInOverSmoothingSeconds()
        {
            // At 60 frames a second, a SmoothingSeconds of 0.5 is 30 frames, so each frames 15
            // covers half a fade.
            var blooms = new Session("[General]\nSmoothingSeconds = 0.5\n[Modulation]\nEnabled = true\n" +
                    "[Context.Wet]\nIntensityMultiplier = 2\n[Context.Freezing]\nThresholdOffset = 1\n" +
                    "[Context.Interior]\nLensDirtMultiplier = 0\n")
                .Run("time 0", "frames 1", "time 0.5", "wet on", "frames 15", "frames 15",
                    "freezing on", "interior on", "frames 30").Blooms;
            // The first frame at midnight already holds the full night values: intensity 0.4 ×
            // 2.357, and threshold 0.4, the default 0.9 lowered by 0.5.
            Assert.Equal(0.4f * 2.357f, F(blooms[1], "intensity"), 4);
            Assert.Equal(0.4f, F(blooms[1], "threshold"), 4);
            // Half the wet fade gives a multiplier halfway from 1 to 2, so intensity is 0.4 × 1.5
            // = 0.6; the threshold 1.0 = 0.9 + 0.1 expects the change to day at once.
            Assert.Equal(0.6f, F(blooms[4], "intensity"), 3);
            Assert.Equal(1.0f, F(blooms[4], "threshold"), 3);
            // After the second 15 frames the wet multiplier is whole: 0.4 × 2 = 0.8.
            Assert.Equal(0.8f, F(blooms[5], "intensity"), 3);
            // Thirty more frames complete the freezing offset of 1 on top of 1.0, and the interior
            // multiplier 0 takes the lens dirt from 15 to 0.
            Assert.Equal(2.0f, F(blooms[8], "threshold"), 3);
            Assert.Equal(0f, F(blooms[8], "dirt"), 3);
        }

        [Fact]
        public void CustomLensDirt_UsesTheImageAndKeepsVanillaForMissingOrUnreadableFiles()
        {
            byte[] png = Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAYAAAB/qH1jAAAAEUlEQVR42mNoaGj4j4wZ0AUATbUT+TaeRfsAAAAASUVORK5CYII=");
            var good = new Session("[LensDirt]\nCustomTexture = dirt.png\n");
            File.WriteAllBytes(Path.Combine(good.ConfigDir, "dirt.png"), png);
            var b = good.Run("frames 1").Blooms[0];
            // The plug-in's own texture replaces the host's one and takes the image's size, 4x2.
            Assert.Equal(("FensaTro_LensDirt", "4x2"), (b["dirtTexture"], b["size"]));

            b = new Session("[LensDirt]\nCustomTexture = missing.png\n").Run("frames 1").Blooms[0];
            Assert.Equal(("LensDirt", "2x2"), (b["dirtTexture"], b["size"]));

            var bad = new Session("[LensDirt]\nCustomTexture = bad.png\n");
            // Text without a PNG or JPG signature fails to load, so vanilla stays and the failure
            // is logged.
            File.WriteAllText(Path.Combine(bad.ConfigDir, "bad.png"), "not an image");
            Assert.Equal("LensDirt", bad.Run("frames 1").Blooms[0]["dirtTexture"]);
            Assert.Contains("No pude leer la imagen 'bad.png'", bad.Output);

            // Locked while another program saves it: the texture made for it is destroyed again.
            var locked = new Session("[LensDirt]\nCustomTexture = dirt.png\n");
            string lockedPath = Path.Combine(locked.ConfigDir, "dirt.png");
            File.WriteAllBytes(lockedPath, png);
            // The Texture2D type is taken from the session's own load context, so the patch
            // reaches the copy the plug-in runs against.
            var stubs = locked.Context.LoadFromAssemblyName(new AssemblyName("Stubs"));
            var harmony = new Harmony("fensatro.tests.dirt");
            Action count = () => harmony.Patch(
                AccessTools.GetDeclaredConstructors(stubs.GetType("UnityEngine.Texture2D")).Single(),
                postfix: new HarmonyMethod(typeof(JobTests), nameof(Make)));
            Action stop = () => harmony.UnpatchAll(harmony.Id);
            Made.Clear();
            // Patched once the host has made its own texture, so only the plug-in's are counted.
            using (new FileStream(lockedPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                locked.Run(count, "frames 1", stop);
            Assert.Equal("LensDirt", locked.Blooms[0]["dirtTexture"]);
            Assert.Contains("Error al cargar la textura de suciedad", locked.Output);
            // Exactly one texture is made for the locked file, and the stubbed Object's implicit
            // bool being false shows it was destroyed.
            Assert.Single(Made);
            Assert.False((bool)stubs.GetType("UnityEngine.Object").GetMethod("op_Implicit").Invoke(null, new[] { Made[0] }));
        }

        private static readonly List<object> Made = new List<object>();

        /// <summary>
        /// Harmony postfix for the constructor; __instance is the texture just built.
        /// </summary>
        private static void Make(object __instance) => Made.Add(__instance);

        [Fact]
        public void ToggleKey_SwitchesToVanillaAndBackWithAMessage()
        {
            // Each key command holds Left Shift and B for one frame, switching to vanilla 0.3 and
            // back to the cfg's 0.4.
            var s = new Session().Run("frames 1", "key LeftShift B", "key LeftShift B");
            Assert.Equal(new[] { "0.4", Vanilla, "0.4" }, s.Blooms.Take(3).Select(b => b["intensity"]));
            Assert.Contains("[TopLeft] FensaTro: bloom vanilla", s.Output);
            Assert.Contains("[TopLeft] FensaTro: tu configuracion", s.Output);
        }

        [Fact]
        public void DumpKey_WritesTheStateToTheLog()
        {
            string output = new Session().Run("frames 1", "key LeftShift N").Output;
            Assert.Contains("estado actual", output);
            Assert.Contains("Intensidad aplicada 0.4 (cfg 0.4, normalizacion x1)", output);
            // N = 2 is the pyramid level count expected at 1920x1080 with the default radius of 1.
            Assert.Contains("Camara: 1920x1080 | niveles de piramide N = 2", output);
        }

        [Fact]
        public void LiveReload_PicksUpAnEditedCfgUnlessTurnedOff()
        {
            var s = new Session();
            // The Action runs between the two commands; the 60 frames give a second of game and
            // wall-clock time for the edit to be picked up, and Blooms[1] is the state after them.
            s.Run("frames 1", (Action)(() => s.Set("Bloom", "Intensity", "2")), "frames 60");
            Assert.Equal("2", s.Blooms[1]["intensity"]);

            var off = new Session("[General]\nAutoReloadConfigFile = false\n");
            off.Run("frames 1", (Action)(() => off.Set("Bloom", "Intensity", "2")), "frames 60");
            Assert.Equal("0.4", off.Blooms[1]["intensity"]);
        }

        [Fact]
        public void Reset_FromTheFileAndFromTheF1Button()
        {
            var file = new Session("[Bloom]\nMode = ForceOff\nIntensity = 2\n");
            file.Run("frames 1", (Action)(() => file.Set("0. Mod", "ResetToDefaults", "true")), "frames 60");
            // Resetting puts Mode back to Game, which follows the menu switch that is still on,
            // and the intensity back to 0.4; the old file is kept beside the cfg with the
            // .antes-de-restablecer suffix.
            Assert.Equal(("True", "0.4"), (file.Blooms[1]["enabled"], file.Blooms[1]["intensity"]));
            Assert.Contains("Intensity = 2", File.ReadAllText(file.Cfg + ".antes-de-restablecer"));
            string cfg = File.ReadAllText(file.Cfg);
            Assert.Contains("ResetToDefaults = false", cfg);
            Assert.Contains("Mode = Game", cfg);

            var button = new Session("[Bloom]\nIntensity = 2\n")
                .Run("frames 1", "click ResetToDefaults", "frames 1", "click ResetToDefaults", "frames 1");
            // Blooms[1] to [3] stay at 2 and only the frame after the second click shows 0.4, so
            // one click alone doesn't reset.
            Assert.Equal(new[] { "2", "2", "2", "2", "0.4" }, button.Blooms.Take(5).Select(b => b["intensity"]));
        }

        [Fact]
        public void GameApplyingItsSettings_GetsThePluginValuesBackWithoutAFrame()
        {
            // apply has the game write its own bloom back with the menu switch off, yet Blooms[2],
            // printed with no frame after it, still holds the forced and cfg values.
            var b = new Session("[Bloom]\nMode = ForceOn\n").Run("menubloom off", "frames 1", "apply").Blooms[2];
            Assert.Equal(("True", "0.4"), (b["enabled"], b["intensity"]));
        }

        [Fact]
        public void DisablingAndUnloading_BringBackTheVanillaBloomAndSwitch()
        {
            var s = new Session("[Bloom]\nMode = ForceOff\n");
            s.Run("frames 1", (Action)(() => s.Set("0. Mod", "Enabled", "false")), "frames 60");
            // Blooms[0] is the plug-in's forced-off state at 0.4; once the plug-in is disabled,
            // the menu's switch (on) and the vanilla 0.3 come back.
            Assert.Equal(("False", "0.4"), (s.Blooms[0]["enabled"], s.Blooms[0]["intensity"]));
            Assert.Equal(("True", Vanilla), (s.Blooms[1]["enabled"], s.Blooms[1]["intensity"]));

            // quit ends the loop, and the host's last line, printed after the loader is destroyed,
            // must show vanilla.
            var last = new Session("[Bloom]\nMode = ForceOff\n").Run("frames 1", "quit").Blooms.Last();
            Assert.Equal(("True", Vanilla), (last["enabled"], last["intensity"]));
        }

        [Fact]
        public void SafeMode_FiveFailingFramesInARowRestoreVanillaAndLeaveThePluginOff()
        {
            var s = new Session();
            var harmony = new Harmony("fensatro.tests");
            // The prefix throws before BloomDriver.Apply runs, so every frame between fail and
            // heal fails inside the plug-in.
            Action fail = () => harmony.Patch(
                AccessTools.Method(s.Context.Assemblies.Single(a => a.GetName().Name == "FensaTro").GetType("FensaTro.BloomDriver"), "Apply"),
                prefix: new HarmonyMethod(typeof(JobTests), nameof(Fail)));
            Action heal = () => harmony.UnpatchAll(harmony.Id);
            // Four failing frames, one good frame, then four more: a good frame restarts the
            // count, so the plug-in keeps running and Blooms[4] shows 0.4.
            s.Run("frames 1", fail, "frames 4", heal, "frames 1", fail, "frames 4", heal, "frames 1");
            Assert.Equal("0.4", s.Blooms[4]["intensity"]);
            Assert.DoesNotContain("se desactivo solo", s.Output);

            s = new Session();
            // Five failures in a row switch to vanilla, which stays even after the patch is
            // removed and another frame runs.
            s.Run("frames 1", fail, "frames 5", heal, "frames 1");
            Assert.Equal(Vanilla, s.Blooms[1]["intensity"]);
            Assert.Equal(Vanilla, s.Blooms[2]["intensity"]);
            Assert.Contains("se desactivo solo", s.Output);
        }

        private static bool Fail() => throw new InvalidOperationException("fallo simulado");
    }
}
