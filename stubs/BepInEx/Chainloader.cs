// Stand-in for BepInEx's chainloader (the host program is not rebuilt): loads a plug-in type as
// BepInEx does, as a component of one manager GameObject, so its Awake runs at once.
using System;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject s_managerObject;

        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (s_managerObject == null) s_managerObject = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)s_managerObject.AddComponent(pluginType);
        }
    }
}
