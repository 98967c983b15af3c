using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace FensaTro
{
    /// <summary>
    /// Toca el efecto <c>PostProcessing.Bloom</c> de la cámara del juego con ajuste fino.
    ///
    /// El juego reescribe el efecto al aplicar sus ajustes de gráficos. Por eso se engancha un
    /// postfijo a <c>CameraEffects.ApplySettings</c>, y además el efecto se aplica en cada fotograma.
    /// Ajustar el nivel de la pirámide con la resolución mantiene estable la apariencia.
    /// </summary>
    internal static class BloomDriver
    {
        // ── campos rastreados para NO machacar el perfil vanilla ──
        private static PostProcessingProfile _profile;
        /// <summary>
        /// Snapshot of the bloom settings taken when a profile is first bound; Apply copies it
        /// every time, so changes made to one request never build up on top of another.
        /// </summary>
        private static BloomModel.Settings _vanilla;
        /// <summary>
        /// Enabled state captured at bind time; Restore falls back to it only when the menu flag
        /// cannot be read.
        /// </summary>
        private static bool _vanillaEnabled;
        private static Camera _camera;
        /// <summary>
        /// Set only after a successful Apply and cleared by Bind, so Restore writes nothing to a
        /// profile this driver never changed.
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// Makes the vanilla-values log and the compatibility probe run once per session, not once
        /// for every new profile.
        /// </summary>
        private static bool _probed;
        private static bool _patchInstalled;

        // ── caché de búsqueda: ver FindBehaviour ──
        private static CameraEffects _ceCached;
        /// <summary>
        /// Valid only while _ceCached still refers to the same CameraEffects instance; it is
        /// cleared when that instance changes.
        /// </summary>
        private static PostProcessingBehaviour _ppCached;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GameVersion() => Version.GetVersionString(false);

        /// <summary>
        /// Engancha un postfijo a <c>CameraEffects.ApplySettings</c>. Si el método no existe, el
        /// postfijo no se coloca y el efecto se aplica solo por fotograma.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InstallPatch(Harmony harmony)
        {
            var apply = AccessTools.Method(typeof(CameraEffects), "ApplySettings");
            if (apply == null)
            {
                FensaTroPlugin.LogWarning("CameraEffects.ApplySettings ya no existe en esta version del juego; se aplica solo por fotograma (funciona igual).");
                return;
            }

            // From here on, each time the game applies its graphics settings the postfix reapplies
            // this mod's values on top of what the game just wrote.
            harmony.Patch(apply, postfix: new HarmonyMethod(typeof(BloomDriver), nameof(ApplySettingsPostfix)));
            _patchInstalled = true;
        }

        // El juego ha terminado de fijar sus gráficos: se repite la aplicación con estado propio.
        private static void ApplySettingsPostfix() => FensaTroPlugin.OnGameSettingsApplied();

        // ─────────────────────── cámara / post-proceso ───────────────────────

        private static PostProcessingBehaviour FindBehaviour()
        {
            PostProcessingBehaviour pp = null;
            try
            {
                pp = FindViaCameraEffects();
            }
            catch (System.Exception ex)
            {
                FensaTroPlugin.LogOnce("find-ce", "CameraEffects no esta disponible (" + ex.GetType().Name + "); busco el post-proceso en la camara principal.");
            }

            // Unity's bool conversion also treats a destroyed component as missing, so a stale
            // behaviour falls through to the main camera.
            if (pp) return pp;

            var camera = Camera.main;
            return camera ? camera.GetComponent<PostProcessingBehaviour>() : null;
        }

        // El post-proceso cuelga de la cámara que da CameraEffects.instance; se cachea por instancia.
        //
        // NoInlining: si la clase faltara, el fallo de carga quedaría aquí y FindBehaviour caería a la
        // cámara principal.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PostProcessingBehaviour FindViaCameraEffects()
        {
            var ce = CameraEffects.instance;
            if (!ce) return null;

            // A new CameraEffects instance, for example after a scene change, makes the cached
            // behaviour stale.
            if (ce != _ceCached)
            {
                _ceCached = ce;
                _ppCached = null;
            }

            // The bool check also catches a cached component that Unity has since destroyed.
            if (!_ppCached) _ppCached = ce.GetComponent<PostProcessingBehaviour>();
            return _ppCached;
        }

        /// <summary>
        /// El interruptor de Bloom de los ajustes de gráficos vigentes; null si no se puede leer.
        /// Leído desde un método propio para aislar el acceso a <c>GraphicsSettingsManager</c>.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool? GameBloomFlag()
        {
            try
            {
                var gsm = GraphicsSettingsManager.Instance;
                // The game's own menu setting is returned here even when a forced mode will ignore
                // it.
                if (gsm) return gsm.ActiveSettings.m_bloom;
            }
            catch (System.Exception ex)
            {
                FensaTroPlugin.LogOnce("gsm", "No puedo leer el interruptor de bloom del menu (" + ex.GetType().Name + "); en modo Game dejo el valor como esta.");
            }
            return null;
        }

        /// <summary>
        /// Escribe el efecto. Devuelve <see cref="ApplyResult.Applied"/> solo cuando ha tocado algo de
        /// verdad; si el efecto aún no está disponible devuelve <see cref="ApplyResult.NotReady"/>.
        /// </summary>
        public static ApplyResult Apply(ref BloomRequest r, out AppliedInfo info)
        {
            info = default;

            var pp = FindBehaviour();
            if (!pp || !pp.profile) return ApplyResult.NotReady;

            var profile = pp.profile;
            var model = profile.bloom;
            if (model == null) return ApplyResult.NotReady;

            // A different profile means different vanilla values, so they are captured again
            // before anything is written over them.
            if (profile != _profile) Bind(pp, profile, model);

            // El interruptor de Bloom que manda en este momento: en modo Game el efecto se enciende y
            // apaga con él.
            var gameFlag = GameBloomFlag();

            // Radius is clamped before the pyramid level count is computed, so levels and the
            // written radius always agree.
            float radius = Mathf.Clamp(r.Radius, 1f, 7f);
            int levels = PyramidLevels(radius);

            // Normalización por niveles: el brillo global se mantiene estable al cambiar la resolución.
            float norm = 1f;
            // Worked example: 1080p gives h=540, log2 ≈ 9.08; with radius 4 that is 5 levels. A
            // reference of 6 then gives norm 1.2. With no camera, levels is 0 and norm stays 1.
            if (r.Normalize && levels > 0) norm = Mathf.Clamp(r.ReferenceLevels, 1, 16) / (float)levels;

            // Normalization is applied before the clamp, so the 100 cap holds even after scaling.
            float intensity = Mathf.Clamp(r.Intensity * norm, 0f, 100f);
            float threshold = Mathf.Clamp(r.ThresholdGamma, 0f, 50f);
            float dirt = Mathf.Clamp(r.DirtIntensity, 0f, 500f);

            // Se copia la estructura vanilla y solo se cambian los siete campos de Bloom y Lens Dirt; lo
            // demás se queda como lo dejó el perfil.
            var s = _vanilla;
            s.bloom.intensity = intensity;
            s.bloom.threshold = threshold;
            s.bloom.softKnee = Mathf.Clamp01(r.SoftKnee);
            s.bloom.radius = radius;
            s.bloom.antiFlicker = r.AntiFlicker;
            s.lensDirt.intensity = dirt;
            // A null custom texture keeps the vanilla one, never the texture from an earlier
            // request.
            s.lensDirt.texture = r.CustomDirt != null ? r.CustomDirt : _vanilla.lensDirt.texture;
            model.settings = s;

            bool wantEnabled;
            switch (r.Mode)
            {
                case BloomMode.ForceOn:  wantEnabled = true; break;
                case BloomMode.ForceOff: wantEnabled = false; break;
                // Game mode with an unreadable menu flag leaves the current enabled state as it
                // is.
                default:                 wantEnabled = gameFlag ?? model.enabled; break;
            }

            // Writing only on a change avoids touching the model's enabled state every frame.
            if (model.enabled != wantEnabled) model.enabled = wantEnabled;

            _applied = true;
            info.Intensity = intensity;
            info.ThresholdGamma = threshold;
            info.Dirt = dirt;
            info.Norm = norm;
            info.Levels = levels;
            return ApplyResult.Applied;
        }

        /// <summary>Devuelve el perfil a sus valores vanilla del juego.</summary>
        public static void Restore()
        {
            // Cleared first, so a second call does nothing even if the profile has since gone
            // away.
            if (!_applied) return;
            _applied = false;

            if (_profile == null) return;
            var model = _profile.bloom;
            if (model == null) return;

            model.settings = _vanilla;
            // The menu flag is preferred to the bind-time state because the player may have
            // toggled it since.
            model.enabled = GameBloomFlag() ?? _vanillaEnabled;
        }

        private static void Bind(PostProcessingBehaviour pp, PostProcessingProfile profile, BloomModel model)
        {
            _profile = profile;
            _vanilla = model.settings;
            _vanillaEnabled = model.enabled;
            _camera = pp.GetComponent<Camera>();
            // A freshly bound profile has not been touched yet, so Restore must not write to it
            // before the next Apply.
            _applied = false;

            if (_probed) return;
            _probed = true;

            // Solo la primera vez: se registran los valores vanilla y la comprobación de compatibilidad.
            var b = _vanilla.bloom;
            FensaTroPlugin.LogInfo(
                $"Perfil de post-proceso '{profile.name}' encontrado. Valores vanilla: " +
                $"intensity {b.intensity:0.###}, threshold {b.threshold:0.###}, " +
                $"softKnee {b.softKnee:0.###}, radius {b.radius:0.###}, " +
                $"antiFlicker {b.antiFlicker}, dirt {_vanilla.lensDirt.intensity:0.###}. " +
                $"Espacio de color: {QualitySettings.activeColorSpace}. " +
                $"Camara HDR: {_camera != null && _camera.allowHDR}.");
            FensaTroPlugin.LogInfo("Comprobacion de compatibilidad: " + Probe());
        }

        /// <summary>Niveles de la pirámide descendente del shader de Bloom: log2(alto/2) + radio − 8.</summary>
        private static int PyramidLevels(float radius)
        {
            // With no camera, 0 is returned; Apply then skips normalization.
            if (_camera == null) return 0;
            // The floor of 1 keeps the log defined for a zero-height camera.
            int h = Mathf.Max(1, _camera.pixelHeight / 2);
            // Worked example: a height of 1440 gives h=720, log2 ≈ 9.49; with radius 7 that is
            // (int)8.49 = 8. The result is clamped to 1..16.
            return Mathf.Clamp((int)(Mathf.Log(h, 2f) + radius - 8f), 1, 16);
        }

        // ──────────────────────── contexto del juego ────────────────────────

        /// <summary>
        /// Lee el estado del juego que usan los intensificadores de Día/Noche, Crepúsculo, Mojado,
        /// Congelado e Interior. Cada parte va protegida: si falla, se avisa una vez y se ignora.
        /// </summary>
        public static GameContext SampleContext()
        {
            // A section that fails or has no instance leaves its Has* flag false, so callers
            // ignore its values.
            var c = new GameContext();

            try
            {
                SampleTime(ref c);
            }
            catch (System.Exception ex)
            {
                FensaTroPlugin.LogOnce("ctx-time", "Hora del dia no disponible (" + ex.GetType().Name + "); ignoro Day/Night/Twilight.");
            }

            try
            {
                SampleWeather(ref c);
            }
            catch (System.Exception ex)
            {
                FensaTroPlugin.LogOnce("ctx-weather", "Clima no disponible (" + ex.GetType().Name + "); ignoro Wet/Freezing.");
            }

            try
            {
                SampleInterior(ref c);
            }
            catch (System.Exception ex)
            {
                FensaTroPlugin.LogOnce("ctx-interior", "Deteccion de interiores no disponible (" + ex.GetType().Name + "); ignoro Interior.");
            }

            return c;
        }

        // NoInlining: aísla el acceso a EnvMan; un fallo aquí lo recoge SampleContext.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SampleTime(ref GameContext c)
        {
            var env = EnvMan.instance;
            if (!env) return;

            float d = env.GetDayFraction(); // 0 = medianoche, 0.5 = mediodía
            const float window = 0.25f;
            const float gamma = 0.5f;       // raíz cuadrada

            // Night comes from two ramps, one falling across 0..0.25 and one rising across
            // 0.75..1; the larger one wins. Example: at d=0.1, 1−0.4 = 0.6, and its square root ≈
            // 0.77.
            float night = Mathf.Pow(Mathf.Max(1f - Mathf.Clamp01(d / window), Mathf.Clamp01((d - 0.75f) / window)), gamma);
            // Day peaks at noon and reaches 0 at 0.25 and 0.75. Example: at d=0.4, 1−0.4 = 0.6,
            // giving ≈ 0.77.
            float day = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(d - 0.5f) / window), gamma);

            // Crepúsculo: rampas alrededor del alba (0.26) y del ocaso (0.74) con las transiciones de
            // horizonte del propio juego.
            float dawn = Mathf.Min(Mathf.Clamp01(1f - (d - 0.26f) / -env.m_sunHorizonTransitionL),
                                   Mathf.Clamp01(1f - (d - 0.26f) / env.m_sunHorizonTransitionH));
            // The transition divisors come from the game; a zero there can produce NaN or
            // infinity, which the check below filters out.
            float dusk = Mathf.Min(Mathf.Clamp01(1f - (d - 0.74f) / -env.m_sunHorizonTransitionH),
                                   Mathf.Clamp01(1f - (d - 0.74f) / env.m_sunHorizonTransitionL));

            float sum = night + day + dawn + dusk;
            // Normalizing makes the three weights sum to 1. A sum near zero or NaN leaves HasTime
            // false.
            if (sum > 0.0001f && !float.IsNaN(sum))
            {
                c.WNight = night / sum;
                c.WDay = day / sum;
                c.WTwilight = (dawn + dusk) / sum;
                c.HasTime = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SampleWeather(ref GameContext c)
        {
            if (!EnvMan.instance) return;

            c.Wet = EnvMan.IsWet();
            c.Freezing = EnvMan.IsFreezing();
            c.HasWeather = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SampleInterior(ref GameContext c)
        {
            var player = Player.m_localPlayer;
            if (!player) return;

            c.Interior = player.InInterior();
            c.HasInterior = true;
        }

        public static string DescribeCamera(int levels)
        {
            string bloom = "?";
            try
            {
                var flag = GameBloomFlag();
                bloom = flag.HasValue ? flag.Value.ToString() : "desconocido";
            }
            catch { }

            if (_camera == null) return $"Camara: no encontrada | interruptor Bloom del menu: {bloom}";

            return $"Camara: {_camera.pixelWidth}x{_camera.pixelHeight} | " +
                   $"niveles de piramide N = {levels} | HDR {_camera.allowHDR} | " +
                   $"espacio de color {QualitySettings.activeColorSpace} | " +
                   $"interruptor Bloom del menu: {bloom}";
        }

        private static string Probe()
        {
            var sb = new StringBuilder();
            sb.Append("CameraEffects=").Append(Check(ProbeCameraEffects));
            sb.Append(" | GraphicsSettingsManager=").Append(Check(ProbeGraphics));
            sb.Append(" | EnvMan=").Append(Check(ProbeEnv));
            sb.Append(" | Player=").Append(Check(ProbePlayer));
            sb.Append(" | parche Harmony=").Append(_patchInstalled ? "OK" : "no (se aplica por fotograma)");
            return sb.ToString();
        }

        private static string Check(System.Func<bool> test)
        {
            try { return test() ? "OK" : "aun no disponible"; }
            catch (System.Exception ex) { return "FALLA (" + ex.GetType().Name + ")"; }
        }

        // NoInlining en cada uno: si uno de estos accesos fallara en una versión futura del juego, la
        // barrera protege a los demás y a Probe, que reporta qué falla por nombre.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ProbeCameraEffects() => CameraEffects.instance != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ProbeGraphics()
        {
            var gsm = GraphicsSettingsManager.Instance;
            if (gsm == null) return false;
            _ = gsm.ActiveSettings.m_bloom; // fuerza la lectura del campo
            // Always true once the read succeeds; the probe only checks that the field can be
            // accessed.
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ProbeEnv() => EnvMan.instance != null && EnvMan.instance.GetDayFraction() >= 0f;

        /// <summary>
        /// Checked by reflection on Character so the probe does not depend on a local player
        /// existing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ProbePlayer() => typeof(Character).GetMethod("InInterior", System.Type.EmptyTypes) != null;

        /// <summary>Mensaje discreto en pantalla, sin pitido.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Toast(string msg)
        {
            var player = Player.m_localPlayer;
            if (player != null)
                player.Message(MessageHud.MessageType.TopLeft, msg, 0, null, false);
        }
    }
}
