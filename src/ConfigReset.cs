using BepInEx.Configuration;
using System.Linq;

namespace FensaTro
{
    /// <summary>
    /// Devuelve las entradas del cfg a sus valores por defecto.
    ///
    /// Con <c>SaveOnConfigSet</c> desactivado mientras se escriben los valores, el fichero no se
    /// reescribe en cada asignación.
    /// </summary>
    internal static class ConfigReset
    {
        /// <param name="exclude">La entrada que está pintando el slider: su propio <c>BoxedValue</c> es
        /// el que manda la interfaz en el siguiente fotograma y no debe tocarse desde fuera.</param>
        public static int ResetAll(ConfigFile cfg, ConfigEntryBase exclude)
        {
            int touched = 0;
            // Restored in finally, so an exception while writing cannot leave automatic saving
            // turned off.
            bool save = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            try
            {
                // Instantánea antes de tocar nada: escribir por la propiedad modifica la colección que se
                // está enumerando y lanzaría una InvalidOperationException a mitad del bucle.
                foreach (var def in cfg.Keys.ToArray())
                {
                    var entry = cfg[def];
                    // Skipping the excluded entry keeps the UI's value for it from being
                    // overwritten by this reset.
                    if (ReferenceEquals(entry, exclude)) continue;
                    // Entries already at their default are not counted and raise no change.
                    if (Equals(entry.BoxedValue, entry.DefaultValue)) continue;
                    entry.BoxedValue = entry.DefaultValue;
                    touched++;
                }
            }
            finally
            {
                cfg.SaveOnConfigSet = save;
            }
            return touched;
        }
    }
}
