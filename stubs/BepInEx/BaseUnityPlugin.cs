/*
 * Stand-in for the plug-in loader's plug-in base (BepInEx): the BepInPlugin attribute, the loader's
 * config folder, and BaseUnityPlugin, a MonoBehaviour that gets its own config file and log source.
 * Only the members this project calls.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The folder that holds each plug-in's .cfg file; the host may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
