/*
 * Adds every setting in the plugin's config to the Risk of Options menu when that mod is loaded,
 * reaching it only through reflection. Register finds the assembly and its AddOption method,
 * orders the config entries, and hands each entry to Make, which picks an option class by setting
 * type and builds it. If the assembly or AddOption is missing, no options are added; a single
 * entry that fails is logged and skipped.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using RoR2.Navigation;
using Rewired;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

namespace RainCycler
{
    internal static class OptionsMenu
    {
        // The settings page lists whatever the settings file holds, module sections first,
        // then keybinds, then the rest; the Setup section is left out.
        public static void Register(ConfigFile config)
        {
            // Matches the loaded assembly by its simple name. If it is absent, the method returns
            // silently.
            Assembly risk = System.Linq.Enumerable.FirstOrDefault<Assembly>(
                AppDomain.CurrentDomain.GetAssemblies(),
                delegate (Assembly a) { return a.GetName().Name == "RiskOfOptions"; });
            if (risk == null)
            {
                return;
            }
            Type manager = risk.GetType("RiskOfOptions.ModSettingsManager");
            // Uses the AddOption overload with a single parameter and passes each option object to
            // it.
            MethodInfo add = manager == null ? null : System.Linq.Enumerable.FirstOrDefault<MethodInfo>(
                manager.GetMethods(BindingFlags.Public | BindingFlags.Static),
                delegate (MethodInfo m) { return m.Name == "AddOption" && m.GetParameters().Length == 1; });
            if (add == null)
            {
                RainCyclerPlugin.Log.LogWarning("Risk of Options found, but its API was not recognised.");
                return;
            }
            MethodInfo desc = manager.GetMethod("SetModDescription", new Type[] { typeof(string) });
            if (desc != null)
            {
                desc.Invoke(null, new object[] { "Priviza SkillCycler: swap skills, passives and skins; optional extras." });
            }
            int count = 0;
            // OrderBy is a stable sort, so entries of the same rank keep the order config.Keys
            // gives them. Example: a key in SkillCycler - Keybinds ranks 2, after both module
            // sections.
            foreach (ConfigDefinition definition in System.Linq.Enumerable.ToList<ConfigDefinition>(System.Linq.Enumerable.OrderBy<ConfigDefinition, int>(
                config.Keys,
                delegate (ConfigDefinition k)
                {
                    // Ranks: SkillCycler modules 0, Priviza modules 1, SkillCycler keybinds 2,
                    // everything else 3.
                    return k.Section == "SkillCycler - Modules" ? 0 : k.Section == "Priviza - Modules" ? 1 : k.Section == "SkillCycler - Keybinds" ? 2 : 3;
                })))
            {
                if (definition.Section == "Setup")
                {
                    continue;
                }
                ConfigEntryBase entry = config[definition];
                object option = Make(risk, entry);
                if (option == null)
                {
                    continue;
                }
                try
                {
                    add.Invoke(null, new object[] { option });
                    count++;
                }
                catch (Exception e)
                {
                    // Invoke wraps the exception the option throws, so the inner message is logged
                    // when there is one.
                    RainCyclerPlugin.Log.LogWarning("Option " + definition.Key + " not added: " + (e.InnerException ?? e).Message);
                }
            }
            RainCyclerPlugin.Log.LogInfo("Risk of Options: " + count + " options added.");
        }

        /// <summary>
        /// Maps bool, string, float and KeyboardShortcut settings to option class names; any other
        /// setting type gets no option.
        /// </summary>
        private static object Make(Assembly assembly, ConfigEntryBase entry)
        {
            Type t = entry.SettingType;
            string kind;
            if (t == typeof(bool))
            {
                kind = "CheckBoxOption";
            }
            else if (t == typeof(string))
            {
                kind = "StringInputFieldOption";
            }
            else if (t == typeof(float))
            {
                kind = "FloatFieldOption";
            }
            else if (t == typeof(KeyboardShortcut))
            {
                kind = "KeyBindOption";
            }
            else
            {
                return null;
            }
            Type option = assembly.GetType("RiskOfOptions.Options." + kind);
            if (option == null)
            {
                return null;
            }
            // Takes the first constructor whose first parameter accepts the entry's runtime type
            // and whose other parameters are all optional, filling those with their default
            // values. A constructor that throws is skipped and the next one is tried.
            foreach (ConstructorInfo ctor in option.GetConstructors())
            {
                ParameterInfo[] ps = ctor.GetParameters();
                if (ps.Length == 0 || !ps[0].ParameterType.IsAssignableFrom(entry.GetType()))
                {
                    continue;
                }
                if (System.Linq.Enumerable.Any<ParameterInfo>(System.Linq.Enumerable.Skip<ParameterInfo>(ps, 1), new Func<ParameterInfo, bool>(delegate (ParameterInfo p) { return !p.IsOptional; })))
                {
                    continue;
                }
                object[] args = new object[ps.Length];
                args[0] = entry;
                for (int i = 1; i < ps.Length; i++)
                {
                    args[i] = ps[i].DefaultValue;
                }
                try
                {
                    return ctor.Invoke(args);
                }
                catch (Exception)
                {
                }
            }
            return null;
        }
    }
}
