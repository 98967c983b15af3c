using System;
using BepInEx.Configuration;

namespace FensaTro
{
    // Atributos que lee el plugin ConfigurationManager (GUI F1). Son opcionales: sin ese plugin
    // las opciones salen igual en el archivo cfg.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Any field left null lets the GUI use its own default. Order sorts entries inside a
        /// section, and a higher value is listed first.
        /// </summary>
        public int? Order;
        public bool? HideDefaultButton;
        public string DispName;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
