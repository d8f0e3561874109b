// Stand-in for CommonAPI: the plug-in, [CommonAPISubmoduleDependency] and ProtoRegistry.RegisterString (strings kept for the host).
using System;
using System.Collections.Generic;
using BepInEx;

namespace CommonAPI
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CommonAPISubmoduleDependency : Attribute
    {
        public string[] SubmoduleNames { get; }
        public CommonAPISubmoduleDependency(params string[] submoduleNames) { SubmoduleNames = submoduleNames ?? new string[0]; }
    }

    [BepInPlugin("dsp.common-api.CommonAPI", "CommonAPI", "1.0.0")]
    public class CommonAPIPlugin : BaseUnityPlugin
    {
        private void Awake() { }
    }
}

namespace CommonAPI.Systems
{
    public static class ProtoRegistry
    {
        // key -> { English, Chinese }
        public static readonly Dictionary<string, string[]> Strings = new Dictionary<string, string[]>();

        public static void RegisterString(string key, string enTrans, string cnTrans)
        {
            // Only records the pair; CommonAPI itself adds the string to the game's translations.
            Strings[key] = new[] { enTrans, cnTrans };
        }
    }
}
