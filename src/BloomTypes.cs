using UnityEngine;

namespace FensaTro
{
    /// <summary>
    /// Only Game mode reads the menu flag; the other two decide the enabled state themselves.
    /// </summary>
    public enum BloomMode
    {
        /// <summary>Sigue el ajuste de Bloom del menú del juego.</summary>
        Game,
        /// <summary>Fuerza el efecto encendido con los valores ajustados.</summary>
        ForceOn,
        /// <summary>Apaga el efecto independientemente del ajuste del juego.</summary>
        ForceOff
    }

    public enum ThresholdSpace { Gamma, Linear }

    /// <summary>La decisión de esta vuelta, ya hecha, que se le pasa a <see cref="BloomDriver.Apply"/>.</summary>
    internal struct BloomRequest
    {
        public BloomMode Mode;
        public float Intensity;
        /// <summary>
        /// Apply clamps this to 0..50 and does no colour-space conversion of its own.
        /// </summary>
        public float ThresholdGamma; // ya convertido a gamma si hacía falta
        public float SoftKnee;
        public float Radius;
        public bool AntiFlicker;
        public float DirtIntensity;
        public Texture CustomDirt; // null → textura vanilla del juego
        public bool Normalize;
        /// <summary>
        /// Apply clamps this to 1..16 and uses it only when Normalize is set.
        /// </summary>
        public int ReferenceLevels;
    }

    /// <summary>Valores ya calculados de la última aplicación.</summary>
    internal struct AppliedInfo
    {
        /// <summary>
        /// Already clamped to 0..100 after the normalization factor was multiplied in.
        /// </summary>
        public float Intensity; // ya con la normalización aplicada
        public float ThresholdGamma;
        public float Dirt;
        public float Norm;
        /// <summary>
        /// 0 when no camera was found; otherwise 1..16.
        /// </summary>
        public int Levels;
    }

    /// <summary>
    /// NotReady means nothing was written because the behaviour, profile or bloom model was
    /// missing.
    /// </summary>
    internal enum ApplyResult { NotReady, Applied }

    /// <summary>Estado del juego que usan los intensificadores de Día/Noche, Crepúsculo, Mojado, Congelado e Interior.</summary>
    internal struct GameContext
    {
        public bool HasTime;
        /// <summary>
        /// These weights sum to 1 only when HasTime is true.
        /// </summary>
        public float WDay, WNight, WTwilight;
        public bool HasWeather;
        public bool Wet, Freezing;
        public bool HasInterior;
        public bool Interior;
    }
}
