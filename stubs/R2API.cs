// Stand-in for R2API: language strings added to the game's, and dependencies injected into the game's
// system initializers.
using System;
using System.Collections.Generic;
using RoR2;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.strings[key] = value;
    }
}

namespace R2API.Utils
{
    public static class SystemInitializerInjector
    {
        /// <summary>
        /// The initializers of typeToInjectInto run only after those of dependency.
        /// </summary>
        public static void InjectDependency(Type typeToInjectInto, Type dependency)
        {
            if (!SystemInitializerAttribute.injected.TryGetValue(typeToInjectInto, out var list)) SystemInitializerAttribute.injected[typeToInjectInto] = list = new List<Type>();
            list.Add(dependency);
        }
    }
}
