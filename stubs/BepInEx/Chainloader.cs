// Stand-in for BepInEx's chainloader: loads the assemblies in BepInEx/plugins, finds the
// [BepInPlugin] types, orders them by [BepInDependency] and adds each to the manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Sets the game root (BepInEx lives in its BepInEx folder) and starts logging.</summary>
        public static void Initialize(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            if (Logger.Listeners.Count == 0)
            {
                Logger.Listeners.Add(new ConsoleLogListener());
                Logger.Listeners.Add(new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
            }
        }

        public static void Start()
        {
            var log = Logger.CreateLogSource("BepInEx");
            var found = new List<(Type type, BepInPlugin meta, string[] deps)>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly asm = LoadAssembly(dll);
                foreach (Type t in asm.GetTypes())
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t) || t.IsAbstract) continue;
                    found.Add((t, meta, t.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).ToArray()));
                }
            }
            log.LogInfo($"{found.Count} plugins to load");
            // Unlike BepInEx, the manager object is not passed to DontDestroyOnLoad, so loading
            // another scene destroys it and every plugin on it.
            ManagerObject = new GameObject("BepInEx_Manager");
            var pending = new List<(Type type, BepInPlugin meta, string[] deps)>(found);
            while (pending.Count > 0)
            {
                var next = pending.FirstOrDefault(p => p.deps.All(d => PluginInfos.ContainsKey(d) || !found.Any(f => f.meta.GUID == d)));
                if (next.type == null)
                {
                    foreach (var p in pending) log.LogError($"Could not load [{p.meta.Name}] because of a dependency cycle or a missing dependency");
                    break;
                }
                pending.Remove(next);
                if (next.deps.Any(d => !PluginInfos.ContainsKey(d)))
                {
                    log.LogError($"Could not load [{next.meta.Name} {next.meta.Version}] because it has missing dependencies: {string.Join(", ", next.deps.Where(d => !PluginInfos.ContainsKey(d)))}");
                    continue;
                }
                log.LogInfo($"Loading [{next.meta.Name} {next.meta.Version}]");
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(next.type);
                // Two plugins with one GUID are both added, and the later one replaces the earlier
                // here; BepInEx loads only one of them.
                PluginInfos[next.meta.GUID] = plugin.Info;
            }
            log.LogMessage("Chainloader startup complete");
        }

        /// <summary>An assembly the host already resolves by name is used as is; others are loaded from the file.</summary>
        private static Assembly LoadAssembly(string path)
        {
            try { return Assembly.Load(AssemblyName.GetAssemblyName(path)); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(path); }
        }
    }
}
