// The host's part of starting the plug-in, as BepInEx does inside the game: every add-on stand-in is
// registered in the chainloader and woken, then ModsPatch.Plugin is created and woken as Unity would.
// The log shows one line per repair module.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace ModsPatch.Example
{
    public static class Host
    {
        /// <summary>Registers and wakes every add-on, then wakes the plug-in; returns the plug-in.</summary>
        public static Plugin Start()
        {
            foreach (Type type in typeof(GameMain).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = (BaseUnityPlugin)Activator.CreateInstance(type) };
            }
            foreach (PluginInfo info in Chainloader.PluginInfos.Values) Awake(info.Instance);
            var plugin = new Plugin();
            Awake(plugin);
            return plugin;
        }

        /// <summary>Unity calls a behaviour's Awake, private or not, once it is created.</summary>
        static void Awake(object behaviour) =>
            behaviour.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);

        static void Main() => Start();
    }
}
