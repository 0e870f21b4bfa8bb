/*
 * Stand-in for the plug-in loader's start-up (BepInEx.Bootstrap): finds each [BepInPlugin] class in
 * an assembly and creates it on the loader's manager GameObject, which runs its Awake.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        public static List<BaseUnityPlugin> Start(Assembly assembly)
        {
            if (ManagerObject == null)
                ManagerObject = new GameObject("BepInEx_Manager");
            return assembly.GetTypes()
                .Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin)) && !type.IsAbstract &&
                               type.GetCustomAttribute<BepInPlugin>() != null)
                .Select(type => (BaseUnityPlugin)ManagerObject.AddComponent(type))
                .ToList();
        }
    }
}
