using BepInEx;
using System.IO;

namespace ZenbeFen
{
    /// <summary>The plugin that BepInEx creates: it installs ZenbeFen with the assets folder beside its dll.</summary>
    [BepInPlugin("com.jalrero.valheim.zenbefen", "ZenbeFen", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// A copy installing with a higher priority takes over; an equal one leaves the first.
        /// </summary>
        private const int Priority = 100;

        private void Awake()
        {
            Core.Install(Logger, Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets"), Priority);
        }
    }
}
