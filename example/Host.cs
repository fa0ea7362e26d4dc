// The host's part, as BepInEx and the game would do it: the host's folders, and the plug-in
// loaded from its folder.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public static class Host
{
    public static readonly string PluginFolder = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "PluginFolder").Value;

    // HOME's .fonts/arial.ttf is a blank placeholder for the Windows font; the game's data, its
    // cache and BepInEx's config folder lie under root too.
    public static void Prepare(string root)
    {
        Directory.CreateDirectory(Path.Combine(root, ".fonts"));
        File.WriteAllBytes(Path.Combine(root, ".fonts", "arial.ttf"), new byte[0]);
        Environment.SetEnvironmentVariable("HOME", root);
        Application.persistentDataPath = Path.Combine(root, "data");
        Application.temporaryCachePath = Path.Combine(root, "cache");
        Paths.ConfigPath = Path.Combine(root, "config");
    }

    // As BepInEx does: the plug-in's DLL is loaded, and each BaseUnityPlugin in it becomes a
    // component of a manager object that scene loads keep.
    public static GameObject LoadPlugins(string folder)
    {
        GameObject manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        Assembly plugin = Assembly.LoadFrom(Path.Combine(folder, "ArabicLocalizationPlugin.dll"));
        foreach (Type type in plugin.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
            manager.AddComponent(type);
        return manager;
    }
}
