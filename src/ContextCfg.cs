using BepInEx.Configuration;

namespace FensaTro
{
    // Tres multiplicadores por cada contexto: como cambia la intensidad, cuanto baja o sube
    // el umbral (en gamma) y la suciedad de lente. Todos a 1 (o 0 en el desplazamiento) = sin cambio.
    internal sealed class ContextCfg
    {
        public ConfigEntry<float> Intensity;
        public ConfigEntry<float> ThresholdOffset;
        public ConfigEntry<float> Dirt;

        /// <summary>
        /// Builds the three entries of one context section. The defaults 1, 0 and 1 leave the bloom
        /// unchanged, so a new section has no effect until edited. Day and Night pass their own
        /// starting values.
        /// </summary>
        public static ContextCfg Bind(ConfigFile cfg, string section, string what,
            float intensity = 1f, float thresholdOffset = 0f, float dirt = 1f)
        {
            // The ranges cap a value read from the file at 0 to 10 for the multipliers and -1 to 2
            // for the offset. 0 on a multiplier switches that part off in this context.
            return new ContextCfg
            {
                Intensity = cfg.Bind(section, "IntensityMultiplier", intensity, new ConfigDescription(
                    "Multiplicador de la intensidad del bloom " + what + ". 1 = sin cambio.",
                    new AcceptableValueRange<float>(0f, 10f))),
                ThresholdOffset = cfg.Bind(section, "ThresholdOffset", thresholdOffset, new ConfigDescription(
                    "Se suma al umbral (en espacio gamma) " + what + ". Positivo = solo brilla lo mas " +
                    "claro; negativo = brilla casi todo. 0 = sin cambio.",
                    new AcceptableValueRange<float>(-1f, 2f))),
                Dirt = cfg.Bind(section, "LensDirtMultiplier", dirt, new ConfigDescription(
                    "Multiplicador de la suciedad de lente " + what + ". 1 = sin cambio.",
                    new AcceptableValueRange<float>(0f, 10f))),
            };
        }
    }
}
