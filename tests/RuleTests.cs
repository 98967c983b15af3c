using System;
using System.IO;
using Xunit;
using static FensaTro.Tests.Session;

namespace FensaTro.Tests
{
    /// <summary>The rules that the jobs rest on, where a fault could hide from the job tests.</summary>
    public class RuleTests
    {
        [Fact]
        public void LinearThreshold_IsConvertedToGamma()
        {
            var b = new Session("[Bloom]\nThresholdSpace = Linear\nThreshold = 0.448\n").Run("frames 1").Blooms[0];
            Assert.Equal(0.7f, F(b, "threshold"), 3);
        }

        [Fact]
        public void TimeOfDay_TwilightWeightsAreNormalized()
        {
            // At 0.26 dawn weighs 1 and day sqrt(0.04) = 0.2: twilight 5/6, day 1/6.
            var b = new Session("[Modulation]\nEnabled = true\n[Context.Twilight]\nIntensityMultiplier = 3\n")
                .Run("time 0.26", "frames 1").Blooms[1];
            Assert.Equal(0.4f * (1f / 6f + 5f / 6f * 3f), F(b, "intensity"), 3);
            Assert.Equal(0.9f + 0.1f / 6f, F(b, "threshold"), 3);
        }

        [Fact]
        public void Clamps_CapTheCfgRangesAndTheWrittenBloom()
        {
            // Intensity 50 is capped at 10 by the cfg; x2.357 at night and x5 by normalization is capped
            // at 100. Dirt 100 x10 is capped at 500; threshold 0 - 0.5 at night stays at 0.
            var s = new Session("[Bloom]\nIntensity = 50\nThreshold = 0\n[Resolution]\nNormalizeGain = true\n" +
                "ReferenceLevels = 10\n[LensDirt]\nIntensity = 100\n[Modulation]\nEnabled = true\n" +
                "[Context.Night]\nLensDirtMultiplier = 10\n").Run("time 0", "frames 1");
            var b = s.Blooms[1];
            Assert.Equal(("100", "0", "500"), (b["intensity"], b["threshold"], b["dirt"]));
            Assert.Contains("Intensity = 10" + Environment.NewLine, File.ReadAllText(s.Cfg));
        }

        [Fact]
        public void UnreadableCfgValues_KeepTheValueTheEntryHad()
        {
            var s = new Session("[Bloom]\nIntensity = 2\nThreshold = 0,5\nMode = Sideways\n");
            s.Run("frames 1", (Action)(() =>
            {
                s.Set("Bloom", "Intensity", "abc");
                s.Set("Bloom", "SoftKnee", "0.5");
            }), "frames 60");
            Assert.Equal(("True", "2", "0.9"), (s.Blooms[0]["enabled"], s.Blooms[0]["intensity"], s.Blooms[0]["threshold"]));
            Assert.Equal(("2", "0.5"), (s.Blooms[1]["intensity"], s.Blooms[1]["softKnee"]));
        }
    }
}
