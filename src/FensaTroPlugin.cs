/*
 * Runs the bloom override every frame from BepInEx config entries and hands each frame's settings
 * to BloomDriver. LateUpdate first handles reset requests, external cfg reloads and hotkeys inside
 * its own try block, then calls TickSafe, which builds a BloomRequest from the base settings and
 * the context multipliers. Those multipliers come from a weighted blend of day, night and twilight
 * plus smoothed weather and interior overlays. Setting and file-watcher events only raise a flag
 * or stamp a tick count, and the main thread acts on them later. Five failed ticks in a row switch
 * on a safe mode that stops ticking for the rest of the plugin's lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FensaTro
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class FensaTroPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id when Awake installs the optional patch.
        /// </summary>
        public const string PluginGuid = "mivorio.bloom";
        public const string PluginName = "FensaTro";
        public const string PluginVersion = "0.4.0";

        /// <summary>
        /// Only compared against the game version string for a log message; a mismatch does not
        /// disable anything here.
        /// </summary>
        private const string TestedGameVersion = "1.0.20";
        /// <summary>
        /// Counts consecutive failed ticks only, because any successful tick sets _failStreak back
        /// to zero.
        /// </summary>
        private const int MaxFailStreak = 5;
        private const string MasterSection = "0. Mod";
        /// <summary>
        /// Assigned in Awake; until then the static log helpers silently do nothing.
        /// </summary>
        internal static FensaTroPlugin Instance;

        private ConfigEntry<bool> _enabled;
        private ConfigEntry<bool> _reset;
        private volatile bool _resetRequested;   // marcado por el SettingChanged, atendido en LateUpdate
        /// <summary>
        /// Static because DrawResetButton is static; it holds a realtimeSinceStartup deadline, and
        /// 0 means the button is not armed.
        /// </summary>
        private static float _resetConfirmUntil;  // doble pulsacion para confirmar, en el GUI de F1
        private ConfigEntry<KeyboardShortcut> _toggleKey, _dumpKey;
        private ConfigEntry<bool> _autoReload;
        private ConfigEntry<float> _smoothing;
        private ConfigEntry<bool> _debugLog;
        private ConfigEntry<BloomMode> _mode;
        private ConfigEntry<float> _intensity;
        private ConfigEntry<ThresholdSpace> _thresholdSpace;
        private ConfigEntry<float> _threshold, _softKnee, _radius;
        private ConfigEntry<bool> _antiFlicker, _normalize;
        private ConfigEntry<int> _referenceLevels;
        private ConfigEntry<float> _dirtIntensity;
        private ConfigEntry<string> _dirtTexture;
        private ConfigEntry<bool> _modEnabled;
        private ContextCfg _day, _night, _twilight, _wet, _freezing, _interior;

        /// <summary>
        /// Not saved to the cfg; PerformReset clears it so the restored defaults are visible right
        /// away.
        /// </summary>
        private bool _bypass;          // alternar con el atajo: tu config vs. bloom vanilla a mano
        /// <summary>
        /// Set only in EnterSafeMode and never cleared here, so once set, TickSafe returns
        /// immediately until the game restarts.
        /// </summary>
        private bool _dead;            // modo seguro tras fallos repetidos
        private int _failStreak;
        /// <summary>
        /// Smoothed 0..1 strengths of the wet, freezing and interior overlays, moved toward their
        /// targets in ComputeModulation.
        /// </summary>
        private float _fWet, _fFreezing, _fInterior;
        private Texture2D _customTex;
        /// <summary>
        /// Starts as a sentinel that differs from the empty string, so the first call to
        /// GetCustomDirtTexture always goes through the load-or-clear path.
        /// </summary>
        private string _customTexKey = "\0";
        /// <summary>
        /// The set only grows, so each key warns at most once per session; it is locked because
        /// LogOnce is static and can be reached from any caller.
        /// </summary>
        private static readonly HashSet<string> LoggedOnce = new HashSet<string>();
        private FileSystemWatcher _watcher;
        /// <summary>
        /// UtcNow ticks of the latest watcher event; 0 means no reload is pending.
        /// </summary>
        private long _reloadAtTicks;
        /// <summary>
        /// UtcNow ticks of the last setting change that did not come from a reload, used to
        /// recognise the file write that follows a GUI edit.
        /// </summary>
        private long _lastSettingChangeTicks;
        /// <summary>
        /// True only while Config.Reload runs, so the SettingChanged events it raises are not
        /// stamped as GUI edits.
        /// </summary>
        private bool _reloading;
        private AppliedInfo _info;
        /// <summary>
        /// False until the first Apply call that returns Applied, so Dump skips the intensity line
        /// until _info holds real data.
        /// </summary>
        private bool _hasInfo;
        /// <summary>
        /// Last time-of-day weights, kept for Dump; they keep their old values on frames where the
        /// context has no time data.
        /// </summary>
        private float _lastWDay, _lastWNight, _lastWTwi;
        private float _nextDebug;

        internal static void LogInfo(string msg)
        { if (Instance != null) Instance.Logger.LogInfo(msg); }

        internal static void LogWarning(string msg)
        { if (Instance != null) Instance.Logger.LogWarning(msg); }

        internal static void LogOnce(string key, string msg)
        {
            if (Instance == null) return;
            // HashSet.Add returns false for a key already seen, which suppresses repeats; the
            // logging itself happens outside the lock.
            lock (LoggedOnce) { if (!LoggedOnce.Add(key)) return; }
            Instance.Logger.LogWarning(msg);
        }

        private void Awake()
        {
            Instance = this;
            BindConfig();
            // Only a true value requests a reset; PerformReset writes false back, which fires this
            // event again but is ignored.
            _reset.SettingChanged += delegate { if (_reset.Value) _resetRequested = true; };
            if (_reset.Value) _resetRequested = true;  // el valor llego del archivo y no saltaria el evento
            LogInfo("FensaTro " + PluginVersion + " cargado. Mod " + (_enabled.Value ? "activado" : "DESACTIVADO (bloom vanilla)") + " ('Enabled' en la seccion '0. Mod' del cfg).");
            LogGameVersion();
            try
            {
                // A failure here only loses the game-settings hook, because LateUpdate still
                // applies the bloom every frame.
                BloomDriver.InstallPatch(new Harmony(PluginGuid));
            }
            catch (Exception ex)
            {
                LogWarning("No se pudo instalar el parche opcional (" + ex.GetType().Name +
                    "); el mod funciona igual aplicando cada fotograma.");
            }
            // Runs after BindConfig, because the watcher and the SettingChanged stamp both rely on
            // Config already holding the bound entries.
            SetupWatcher();
        }

        private void LogGameVersion()
        {
            try
            {
                string v = BloomDriver.GameVersion();
                // An exact string comparison, so any other version string, including a suffix,
                // takes the warning branch.
                if (v == TestedGameVersion)
                    LogInfo("Valheim " + v + " (version con la que se probo el mod).");
                else
                    LogInfo("Valheim " + v + "; el mod se probo con " + TestedGameVersion +
                        ". Si una actualizacion cambio algo, el mod se apaga solo y el bloom queda en vanilla.");
            }
            catch (Exception ex)
            {
                LogWarning("No pude leer la version del juego (" + ex.GetType().Name + ").");
            }
        }

        private void OnDestroy()
        {
            // The restore is best effort on shutdown; the watcher stops raising events before it
            // is disposed, so no handler runs against a torn-down plugin.
            try { BloomDriver.Restore(); } catch { }
            if (_watcher != null) { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); _watcher = null; }
        }

        private void BindConfig()
        {
            _enabled = Config.Bind(MasterSection, "Enabled", true, new ConfigDescription(
                "Activa o desactiva TODO el mod. En false el bloom vuelve a ser exactamente el de " +
                "vanilla y las demas opciones se ignoran. Se aplica en vivo.",
                null, new ConfigurationManagerAttributes { Order = 100 }));
            // The custom drawer replaces the usual checkbox with DrawResetButton, and the default
            // button is hidden because this entry's default is just false.
            _reset = Config.Bind(MasterSection, "ResetToDefaults", false, new ConfigDescription(
                "Restablece TODAS las opciones del mod (incluidas las teclas y Enabled) a sus valores por " +
                "defecto. En ConfigurationManager aparece como un boton (pulsalo dos veces para confirmar). " +
                "En el archivo cfg: ponlo en true y guarda; se aplica solo y vuelve a false. Antes de " +
                "restablecer se guarda una copia del cfg con el sufijo .antes-de-restablecer.",
                null, new ConfigurationManagerAttributes
                {
                    Order = 90, HideDefaultButton = true,
                    DispName = "Restablecer todo a los valores por defecto",
                    CustomDrawer = DrawResetButton
                }));
            _toggleKey = Config.Bind("General", "ToggleKey",
                new KeyboardShortcut(KeyCode.B, KeyCode.LeftShift),
                "Atajo para alternar entre tu configuracion y el bloom vanilla (sirve para comparar). " +
                "No modifica el archivo cfg.");
            _dumpKey = Config.Bind("General", "DumpKey",
                new KeyboardShortcut(KeyCode.N, KeyCode.LeftShift),
                "Atajo que escribe en el log de BepInEx los valores que se estan aplicando ahora mismo " +
                "(intensidad real, niveles de la piramide, pesos de contexto, resolucion, espacio de color).");
            _autoReload = Config.Bind("General", "AutoReloadConfigFile", true,
                "Recarga el archivo cfg en cuanto lo guardas desde un editor de texto, sin reiniciar el " +
                "juego. (Con ConfigurationManager los cambios ya son en vivo.)");
            _smoothing = Config.Bind("General", "SmoothingSeconds", 1.5f, new ConfigDescription(
                "Segundos que tarda en mezclarse un cambio de contexto (entrar a una cueva, empezar a " +
                "llover...). 0 = instantaneo.",
                new AcceptableValueRange<float>(0f, 10f)));
            _debugLog = Config.Bind("General", "DebugLog", false,
                "Escribe en el log los valores aplicados cada pocos segundos.");

            _mode = Config.Bind("Bloom", "Mode", BloomMode.Game,
                "Game = respeta el interruptor 'Bloom' del menu de graficos del juego. ForceOn = bloom " +
                "siempre activo (incluso en el preset Very Low). ForceOff = siempre apagado.");
            _intensity = Config.Bind("Bloom", "Intensity", 0.4f, new ConfigDescription(
                "Fuerza del bloom. Vanilla 0.30. El bloom de Valheim es aditivo y suma varios niveles, asi que sube de a poco.",
                new AcceptableValueRange<float>(0f, 10f)));
            // Tick converts Linear values with LinearToGammaSpace, so the rest of the pipeline
            // always receives a gamma threshold.
            _thresholdSpace = Config.Bind("Bloom", "ThresholdSpace", ThresholdSpace.Gamma,
                "En que espacio esta escrito el valor de Threshold. Gamma = como lo guarda el juego " +
                "(0.70 vanilla). Linear = brillo lineal real (0.70 gamma equivale a 0.448 lineal).");
            _threshold = Config.Bind("Bloom", "Threshold", 0.9f, new ConfigDescription(
                "Brillo minimo para que un pixel produzca bloom. Vanilla 0.70 (gamma). Subirlo reduce el " +
                "velo en zonas claras (nieve, cielo, arena) y deja brillar solo luces y fuego.",
                new AcceptableValueRange<float>(0f, 20f)));
            _softKnee = Config.Bind("Bloom", "SoftKnee", 0f, new ConfigDescription(
                "Suavidad de la transicion bajo/sobre el umbral. 0 = corte seco, 1 = muy gradual. Vanilla 0.70.",
                new AcceptableValueRange<float>(0f, 1f)));
            _radius = Config.Bind("Bloom", "Radius", 1f, new ConfigDescription(
                "Tamano del halo, independiente de la resolucion. Vanilla 5. Ojo: cambia tambien cuantos " +
                "niveles tiene la piramide (ver seccion Resolution).",
                new AcceptableValueRange<float>(1f, 7f)));
            _antiFlicker = Config.Bind("Bloom", "AntiFlicker", true,
                "Filtro de mediana + promedio de Karis que evita parpadeos, pero tambien apaga el brillo " +
                "de luces muy pequenas (chispas, fuegos lejanos). Vanilla true. Ponlo en false si quieres " +
                "que las luces pequenas brillen mas (puede parpadear).");
            // Only passed through as a flag together with ReferenceLevels; the scaling itself
            // happens inside BloomDriver.Apply.
            _normalize = Config.Bind("Resolution", "NormalizeGain", false,
                "El bloom vanilla suma N niveles y N depende de la altura de render (5 a ~720p, 6 a " +
                "1080p-1440p, 7 a 4K), por eso en 4K brilla mas que en 1080p. En true se escala la " +
                "intensidad por ReferenceLevels/N para que se vea igual en cualquier resolucion o render scale.");
            _referenceLevels = Config.Bind("Resolution", "ReferenceLevels", 6, new ConfigDescription(
                "Niveles de piramide con los que la intensidad se ve 'como esta escrita'. 6 = lo que " +
                "obtienes en 1080p/1440p con Radius 5.",
                new AcceptableValueRange<int>(1, 10)));
            _dirtIntensity = Config.Bind("LensDirt", "Intensity", 15f, new ConfigDescription(
                "Intensidad de la suciedad de lente (manchas que se iluminan con el bloom). Vanilla 10.4. " +
                "0 = sin suciedad. Es un multiplicador sobre el bloom: con 10.4 las manchas mas claras " +
                "llegan a x8.",
                new AcceptableValueRange<float>(0f, 100f)));
            _dirtTexture = Config.Bind("LensDirt", "CustomTexture", "",
                "Imagen PNG/JPG propia para la suciedad de lente. Vacio = la de vanilla. Ruta absoluta, o " +
                "relativa a la carpeta del plugin o a BepInEx/config. Se estira a toda la pantalla, asi que " +
                "usa una proporcion 16:9 o 2:1. Se aplica en vivo al cambiarla.");

            _modEnabled = Config.Bind("Modulation", "Enabled", false,
                "Activa la modulacion por contexto (los ajustes de las secciones Context.*). Con false " +
                "se ignoran todos. Cada contexto multiplica la intensidad, desplaza el umbral y multiplica " +
                "la suciedad; los de hora del dia se mezclan entre si y los de clima/interior se superponen " +
                "con transicion suave.");
            // Day and night get non-neutral defaults, while the twilight, wet, freezing and
            // interior contexts keep the neutral 1, 0, 1.
            _day = ContextCfg.Bind(Config, "Context.Day", "a pleno dia", 1f, 0.1f, 1f);
            _night = ContextCfg.Bind(Config, "Context.Night", "de noche", 2.357f, -0.5f, 1f);
            _twilight = ContextCfg.Bind(Config, "Context.Twilight", "al amanecer y al atardecer");
            _wet = ContextCfg.Bind(Config, "Context.Wet", "cuando llueve (EnvMan.IsWet)");
            _freezing = ContextCfg.Bind(Config, "Context.Freezing", "en clima helado o nevando (EnvMan.IsFreezing)");
            _interior = ContextCfg.Bind(Config, "Context.Interior", "dentro de mazmorras y cuevas (Character.InInterior)");
        }

        private void SetupWatcher()
        {
            // Solo cambios hechos en la UI (no en el archivo) cuentan como "ya los aplicamos al escribir".
            Config.SettingChanged += delegate
            {
                // Edits made while a reload is running are skipped, otherwise the reload would
                // look like a GUI edit and the next external save could be ignored.
                if (!_reloading) Interlocked.Exchange(ref _lastSettingChangeTicks, DateTime.UtcNow.Ticks);
            };
            try
            {
                string path = Config.ConfigFilePath;
                // The watcher filters on the cfg file name inside its folder, so other files in
                // BepInEx/config do not trigger reloads.
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
                    EnableRaisingEvents = true
                };
                // Runs on the watcher's thread and only stamps the time; the reload itself happens
                // on the main thread in HandleConfigReload.
                FileSystemEventHandler handler = delegate { Interlocked.Exchange(ref _reloadAtTicks, DateTime.UtcNow.Ticks); };
                _watcher.Changed += handler;
                _watcher.Created += handler;
                // Renames also stamp, which covers saves that replace the file by renaming a
                // temporary file onto it.
                _watcher.Renamed += delegate { Interlocked.Exchange(ref _reloadAtTicks, DateTime.UtcNow.Ticks); };
            }
            catch (Exception ex)
            {
                // On failure _watcher stays null, _reloadAtTicks stays 0, and HandleConfigReload
                // always returns early.
                LogWarning("No se pudo vigilar el archivo cfg (la recarga automatica queda desactivada): " + ex.Message);
            }
        }

        // Todo lo que no es el bloom (atajos, recarga del cfg, restablecer) vive en try
        // propio: que nada de ello pueda saltarse el bloom.
        private void LateUpdate()
        {
            // Reset is handled first, so a reset requested in the same frame as a file event is
            // done before any reload.
            try
            {
                if (_resetRequested) PerformReset();
                HandleConfigReload();
                HandleHotkeys();
            }
            catch (Exception ex)
            {
                LogOnce("input", "Error en atajos/recarga de cfg (" + ex.GetType().Name + ": " + ex.Message +
                    "). El bloom sigue funcionando.");
            }
            // Called outside the try so the bloom still ticks when input handling throws; unscaled
            // time keeps smoothing running while the game is paused or slowed down.
            TickSafe(Time.unscaledDeltaTime);
        }

        private void HandleConfigReload()
        {
            long at = Interlocked.Read(ref _reloadAtTicks);
            // This is a debounce: 4,000,000 ticks is 0.4 s, and each new event pushes the stamp
            // forward. Events at 0 s and 0.3 s therefore reload at about 0.7 s.
            if (at == 0 || DateTime.UtcNow.Ticks - at <= 4000000L)
                return;
            // Cleared before the checks below, so an event that is skipped is not handled again. Only
            // this stamp is cleared: a newer event stamped meanwhile stays for its own reload.
            Interlocked.CompareExchange(ref _reloadAtTicks, 0L, at);
            long last = Interlocked.Read(ref _lastSettingChangeTicks);
            // 20,000,000 ticks is 2 s, and Math.Abs also covers a file event stamped just before
            // the GUI change. A GUI edit at T followed by a file event at T+0.1 s counts as the
            // plugin's own write and is skipped.
            bool ownWrite = last != 0 && Math.Abs(at - last) < 20000000L;
            // With auto-reload off the event is still consumed, so it does not fire later when the
            // option is turned back on.
            if (!_autoReload.Value || ownWrite)
                return;
            try
            {
                _reloading = true;
                Config.Reload();
                LogInfo("Archivo cfg editado desde fuera: recargado.");
            }
            catch (Exception ex)
            {
                LogWarning("Error al recargar el cfg: " + ex.Message);
            }
            finally { _reloading = false; }
        }

        private void HandleHotkeys()
        {
            // IsDown is true only on the frame the shortcut is pressed, so holding the keys
            // toggles once.
            if (_toggleKey.Value.IsDown())
            {
                _bypass = !_bypass;
                Toast(_bypass ? "FensaTro: bloom vanilla" : "FensaTro: tu configuracion");
            }
            if (_dumpKey.Value.IsDown()) Dump();
        }

        // Vuelve a poner todos los ajustes en sus defaults. Antes se guarda una copia del cfg y se
        // avisa en el log de donde queda.
        private void PerformReset()
        {
            // Cleared before the work, so a reset that fails is not retried every frame.
            _resetRequested = false;
            try
            {
                // Null when no cfg file exists yet or the copy failed; the reset goes ahead either
                // way.
                string backup = BackupConfigFile();
                // n is the count ResetAll returns and is used only in the log message.
                int n = ConfigReset.ResetAll(Config, _reset);
                _reset.Value = false;
                // Saves explicitly only when BepInEx is not already saving on each set.
                if (!Config.SaveOnConfigSet) Config.Save();

                _bypass = false;
                LogInfo("Configuracion restablecida a los valores por defecto (" + n + " opciones cambiadas)." +
                    (backup != null ? " Copia del cfg anterior: " + Path.GetFileName(backup) : string.Empty));
                Toast("FensaTro: configuracion restablecida");
            }
            catch (Exception ex)
            {
                LogWarning("No se pudo restablecer la configuracion: " + ex.Message);
                // Best effort so the flag is not left true in memory; a second failure is
                // swallowed.
                try { _reset.Value = false; } catch { }
            }
        }

        private string BackupConfigFile()
        {
            try
            {
                string path = Config.ConfigFilePath;
                // A fixed name copied with overwrite, so each reset replaces the previous backup.
                string bak = path + ".antes-de-restablecer";
                if (File.Exists(path))
                {
                    File.Copy(path, bak, true);
                    return bak;
                }
            }
            catch (Exception ex) { LogWarning("No pude guardar la copia del cfg antes de restablecer: " + ex.Message); }
            return null;
        }

        // En el GUI de F1: el boton pide pulsarlo dos veces para confirmar.
        internal static void DrawResetButton(ConfigEntryBase entry)
        {
            try
            {
                // The button is armed for 6 seconds after the first click; a second click inside
                // that window confirms.
                bool sure = Time.realtimeSinceStartup < _resetConfirmUntil;
                // The background color is saved and restored at 395 so the warning tint does not
                // leak into the other GUI entries.
                Color back = GUI.backgroundColor;
                if (sure) GUI.backgroundColor = new Color(1f, 0.55f, 0.45f);
                if (GUILayout.Button(sure ? "Seguro? Pulsa otra vez para restablecer TODO" :
                    "Restablecer todo a los valores por defecto", GUILayout.ExpandWidth(true)))
                {
                    if (sure)
                    {
                        _resetConfirmUntil = 0f;
                        // Setting the entry to true raises SettingChanged, and the handler from
                        // Awake sets _resetRequested.
                        entry.BoxedValue = true;   // el plugin atiende el cambio en su LateUpdate
                    }
                    else
                    {
                        _resetConfirmUntil = Time.realtimeSinceStartup + 6f;
                    }
                }
                GUI.backgroundColor = back;
            }
            catch { }
        }

        // El toast lo dibuja BloomDriver.
        private static void Toast(string msg)
        {
            try { BloomDriver.Toast(msg); } catch { }
        }

        // El driver llama aqui (con su propia proteccion) cuando el juego vuelve a escribir sus ajustes.
        internal static void OnGameSettingsApplied()
        {
            // A dt of 0 leaves the overlay strengths where they are, unless SmoothingSeconds is at
            // or below 0.001, where the step is 1 regardless of dt.
            try { if (Instance != null) Instance.TickSafe(0f); } catch { }
        }

        private void TickSafe(float dt)
        {
            if (_dead) return;
            try
            {
                Tick(dt);
                _failStreak = 0;
            }
            catch (Exception ex)
            {
                _failStreak++;
                // The key includes the exception type and message, so each distinct error is
                // logged once while identical repeats stay silent.
                LogOnce("tick-" + ex.GetType().Name + ex.Message, "Error al aplicar el bloom (" +
                    ex.GetType().Name + ": " + ex.Message + ").");
                if (_failStreak >= MaxFailStreak) EnterSafeMode(ex);
            }
        }

        private void EnterSafeMode(Exception ex)
        {
            _dead = true;
            // Restore is tried only once here; after this, TickSafe never calls Tick again, so
            // nothing reapplies the custom values.
            try { BloomDriver.Restore(); } catch { }
            Logger.LogError("FensaTro se desactivo solo para no afectar al juego: fallo " + MaxFailStreak +
                " fotogramas seguidos. El bloom vuelve a vanilla hasta que reinicies el juego. Lo mas probable " +
                "es que una actualizacion de Valheim haya cambiado algo; busca una version nueva del mod.\n" + ex);
        }

        private void Tick(float dt)
        {
            // While disabled or bypassed, every frame restores and returns early, so the overlay
            // strengths stay at their last values instead of fading.
            if (!_enabled.Value || _bypass)
            {
                BloomDriver.Restore();
                return;
            }

            // Neutral values: with modulation off the request uses the configured numbers
            // unchanged.
            float intensityMul = 1f, thresholdAdd = 0f, dirtMul = 1f;
            if (_modEnabled.Value)
                ComputeModulation(BloomDriver.SampleContext(), dt, ref intensityMul, ref thresholdAdd, ref dirtMul);
            else
                _fWet = _fFreezing = _fInterior = 0f;

            float thr = Fin(_threshold.Value, 0.7f);
            // Negative linear values are clamped before conversion. The context offset is then
            // added in gamma space and floored at 0, so a threshold of 0.9 with a full night
            // weight and a -0.5 offset gives 0.4.
            float thrG = _thresholdSpace.Value == ThresholdSpace.Gamma
                ? thr : Mathf.LinearToGammaSpace(Mathf.Max(0f, thr));
            // The Fin fallbacks (0.3, 0.7, 5, 10.4) match the vanilla values quoted in the config
            // descriptions.
            BloomRequest req = new BloomRequest
            {
                Mode = _mode.Value,
                Intensity = Fin(_intensity.Value, 0.3f) * intensityMul,
                ThresholdGamma = Mathf.Max(0f, thrG + thresholdAdd),
                SoftKnee = Fin(_softKnee.Value, 0.7f),
                Radius = Fin(_radius.Value, 5f),
                AntiFlicker = _antiFlicker.Value,
                DirtIntensity = Fin(_dirtIntensity.Value, 10.4f) * dirtMul,
                CustomDirt = GetCustomDirtTexture(),
                Normalize = _normalize.Value,
                ReferenceLevels = _referenceLevels.Value
            };

            // _info is written by the out parameter in every case, but only an Applied result
            // marks it as valid for Dump.
            if (BloomDriver.Apply(ref req, out _info) == ApplyResult.Applied)
            {
                _hasInfo = true;
            }

            // Debug dumps use unscaled time, so they keep coming every 5 seconds while the game is
            // paused.
            if (_debugLog.Value && Time.unscaledTime >= _nextDebug)
            {
                _nextDebug = Time.unscaledTime + 5f;
                Dump();
            }
        }

        private static float Fin(float v, float fallback)
        {
            // Any NaN or infinite value is replaced by the fallback before it reaches the request.
            return float.IsNaN(v) || float.IsInfinity(v) ? fallback : v;
        }

        // Multiplicadores por contexto: dia/noche/crepusculo se mezclan segun sus pesos;
        // clima e interior se superponen con transicion suave. Cada contexto solo aporta el delta a 1
        // segun su fuerza, asi que varios a la vez se componen.
        private void ComputeModulation(GameContext ctx, float dt,
            ref float intensityMul, ref float thresholdAdd, ref float dirtMul)
        {
            // Without time data the time-of-day part keeps the caller's neutral 1, 0, 1 and the
            // weather overlays still apply.
            if (ctx.HasTime)
            {
                float d = ctx.WDay, n = ctx.WNight, t = ctx.WTwilight;
                // A weighted sum: d=0.5 and n=0.5 with the defaults gives an intensity of 0.5×1 +
                // 0.5×2.357 ≈ 1.68 and a threshold of 0.5×0.1 + 0.5×(−0.5) = −0.2.
                intensityMul = d * _day.Intensity.Value + n * _night.Intensity.Value + t * _twilight.Intensity.Value;
                thresholdAdd = d * _day.ThresholdOffset.Value + n * _night.ThresholdOffset.Value + t * _twilight.ThresholdOffset.Value;
                dirtMul = d * _day.Dirt.Value + n * _night.Dirt.Value + t * _twilight.Dirt.Value;
                _lastWDay = d; _lastWNight = n; _lastWTwi = t;
            }

            // The step is the fraction moved per frame. With 1.5 s and dt≈0.0167 (60 fps) it is
            // about 0.011, so a full fade takes about 1.5 s.
            float step = _smoothing.Value <= 0.001f ? 1f : dt / _smoothing.Value;
            // The target is 1 only when that kind of data exists and the flag is set, so losing
            // the data fades the overlay out rather than freezing it.
            _fWet = Mathf.MoveTowards(_fWet, ctx.HasWeather && ctx.Wet ? 1f : 0f, step);
            _fFreezing = Mathf.MoveTowards(_fFreezing, ctx.HasWeather && ctx.Freezing ? 1f : 0f, step);
            _fInterior = Mathf.MoveTowards(_fInterior, ctx.HasInterior && ctx.Interior ? 1f : 0f, step);
            // Overlays are applied after the time-of-day blend; the multiplications and the offset
            // sum give the same result in any order.
            Overlay(_wet, _fWet, ref intensityMul, ref thresholdAdd, ref dirtMul);
            Overlay(_freezing, _fFreezing, ref intensityMul, ref thresholdAdd, ref dirtMul);
            Overlay(_interior, _fInterior, ref intensityMul, ref thresholdAdd, ref dirtMul);
        }

        private static void Overlay(ContextCfg c, float w, ref float intensityMul, ref float thresholdAdd, ref float dirtMul)
        {
            // At w=0.5, a wet intensity of 2 multiplies by 1.5 and an offset of 0.2 adds 0.1; at
            // w=0 nothing changes.
            if (w <= 0f) return;
            intensityMul *= Mathf.Lerp(1f, c.Intensity.Value, w);
            thresholdAdd += c.ThresholdOffset.Value * w;
            dirtMul *= Mathf.Lerp(1f, c.Dirt.Value, w);
        }

        // Carga la textura de suciedad propia (una vez por ruta). null = se usa la de vanilla.
        private Texture GetCustomDirtTexture()
        {
            // Null counts as empty and surrounding whitespace is ignored, so " " means the vanilla
            // texture.
            string path = (_dirtTexture.Value ?? string.Empty).Trim();
            // The cache key is set even when loading fails, so a bad path logs once and is not
            // read from disk every frame until the setting changes.
            if (path == _customTexKey) return _customTex;
            _customTexKey = path;
            // The previous texture is destroyed before the new path is tried, so a failed load
            // falls back to vanilla instead of the old custom image.
            if (_customTex != null) { Destroy(_customTex); _customTex = null; }
            if (path.Length == 0) return null;

            string full = ResolveFile(path);
            if (full == null)
            {
                Logger.LogWarning("No encuentro la textura de suciedad '" + path + "'. Uso la de vanilla.");
                return null;
            }
            Texture2D tex = null;
            try
            {
                // A 2x2 placeholder with mipmaps; LoadImage resizes it to the image, and passing
                // false keeps it readable.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(full), false))
                {
                    Destroy(tex);
                    Logger.LogWarning("No pude leer la imagen '" + Path.GetFileName(full) + "' (usa PNG o JPG). Uso la de vanilla.");
                    return null;
                }
                // Clamp stops the stretched image from wrapping at the screen edges.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.name = "FensaTro_LensDirt";
                _customTex = tex;
                Logger.LogInfo("Textura de suciedad cargada: " + Path.GetFileName(full) + " (" + tex.width + "x" + tex.height + ")");
            }
            catch (Exception ex)
            {
                // If the texture was already stored in _customTex before the exception, it is kept
                // and returned instead of destroyed.
                if (tex != _customTex) Destroy(tex);
                Logger.LogWarning("Error al cargar la textura de suciedad: " + ex.Message);
            }
            return _customTex;
        }

        private string ResolveFile(string path)
        {
            // A rooted path is checked as given; a relative one tries the plugin folder first,
            // then BepInEx/config, and the first existing file wins.
            if (Path.IsPathRooted(path)) return File.Exists(path) ? path : null;
            string pluginDir = Path.GetDirectoryName(Info.Location);
            string[] candidates = {
                Path.Combine(pluginDir ?? string.Empty, path),
                Path.Combine(Paths.ConfigPath, path)
            };
            foreach (string c in candidates) if (File.Exists(c)) return c;
            return null;
        }

        private void Dump()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("--- FensaTro " + PluginVersion + ": estado actual ---");
            // Safe mode is reported before the enabled and bypass states, because it overrides
            // both.
            sb.AppendLine("Modo: " + (_dead ? "APAGADO por modo seguro" :
                                      _enabled.Value ? (_bypass ? "bypass (vanilla por atajo)" : "activo") : "desactivado en el cfg"));
            if (_hasInfo)
                sb.AppendLine(string.Format("Intensidad aplicada {0:0.###} (cfg {1:0.###}, normalizacion x{2:0.###}) | umbral gamma {3:0.###} = lineal {4:0.###} | suciedad {5:0.###}",
                    _info.Intensity, _intensity.Value, _info.Norm, _info.ThresholdGamma, Mathf.GammaToLinearSpace(_info.ThresholdGamma), _info.Dirt));
            // Passes the level count from the last Apply result; before any Apply this is the
            // default value of the struct.
            try { sb.AppendLine(BloomDriver.DescribeCamera(_info.Levels)); }
            catch (Exception ex) { sb.AppendLine("Camara: no disponible (" + ex.GetType().Name + ")"); }
            sb.AppendLine(string.Format("Hora del dia: dia {0:0.00} noche {1:0.00} crepusculo {2:0.00} | lluvia {3:0.00} helado {4:0.00} interior {5:0.00}",
                _lastWDay, _lastWNight, _lastWTwi, _fWet, _fFreezing, _fInterior));
            Logger.LogInfo(sb.ToString());
        }
    }
}
