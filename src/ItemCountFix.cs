/*
 * Makes one chosen inventory report a count of 1 for chosen items it does not hold, using a
 * Harmony postfix on Inventory's item-count methods. Callers fill Items with item indices and set
 * Target; Install patches the methods, and Clear resets both. The postfix leaves untouched any
 * positive real count, any other inventory, calls made with Bypass set, and calls whose call stack
 * passes through a type whose name contains one of the shop words.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using RoR2.Navigation;
using Rewired;
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    internal static class ItemCountFix
    {
        /// <summary>
        /// Item indices to report as held. An empty set turns the postfix off.
        /// </summary>
        public static readonly HashSet<int> Items = new HashSet<int>();
        /// <summary>
        /// Only this exact inventory instance, compared by reference, is affected; null affects
        /// none.
        /// </summary>
        public static RoR2.Inventory Target;
        // Our own checks must still see the true count.
        [ThreadStatic]
        public static bool Bypass;

        /// <summary>
        /// Lower-case fragments searched for inside the full names of calling types. Stems such as
        /// duplicat and cleans match several word forms.
        /// </summary>
        private static readonly string[] shopWords = new[]
        {
            "cost", "purchase", "shrine", "cleans", "scrap", "duplicat", "cauldron",
            "shop", "terminal", "transfer", "steal", "inventoryui", "itemtake",
        };

        public static void Clear()
        {
            Target = null;
            Items.Clear();
        }

        public static void Install()
        {
            try
            {
                Harmony harmony = new Harmony("local.privizaraincycler");
                HarmonyMethod post = new HarmonyMethod(typeof(ItemCountFix).GetMethod(
                    "Postfix", BindingFlags.Public | BindingFlags.Static));
                int installed = 0;
                // Every GetItemCount overload that takes an item.
                foreach (MethodInfo info in typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Patches every instance method declared on Inventory itself whose name starts
                    // with GetItemCount, returns int, and takes an ItemIndex or ItemDef as its
                    // first parameter. DeclaredOnly leaves out inherited methods.
                    if (!info.Name.StartsWith("GetItemCount") || info.ReturnType != typeof(int))
                    {
                        continue;
                    }
                    ParameterInfo[] ps = info.GetParameters();
                    if (ps.Length == 0 || (ps[0].ParameterType != typeof(ItemIndex) && ps[0].ParameterType != typeof(ItemDef)))
                    {
                        continue;
                    }
                    harmony.Patch(info, postfix: post);
                    installed++;
                }
                RainCyclerPlugin.Log.LogInfo("Item count patch installed on " + installed + " methods");
            }
            catch (Exception e)
            {
                RainCyclerPlugin.Log.LogWarning("Item count patch failed: " + e.Message);
            }
        }

        /// <summary>
        /// Runs after each patched method; Harmony fills __instance, __args and __result by their
        /// names. The cheap checks come first, and the stack walk in AskedByAShop comes last.
        /// </summary>
        public static void Postfix(RoR2.Inventory __instance, object[] __args, ref int __result)
        {
            // A real count above zero is never changed, so the result can only go from zero or
            // less to 1.
            if (Bypass || __result > 0 || Items.Count == 0)
            {
                return;
            }
            if (!object.ReferenceEquals(__instance, Target))
            {
                return;
            }
            if (__args == null || __args.Length == 0)
            {
                return;
            }
            int index = -1;
            object a = __args[0];
            if (a is ItemIndex)
            {
                index = (int)(ItemIndex)a;
            }
            else
            {
                ItemDef def = a as ItemDef;
                // Rejects both a null ItemDef and a destroyed one.
                if (def != null && def)
                {
                    index = (int)def.itemIndex;
                }
            }
            if (index < 0 || !Items.Contains(index) || AskedByAShop())
            {
                return;
            }
            __result = 1;
        }

        // Callers whose type names sound like shops, shrines, scrappers and the like get the true count.
        private static bool AskedByAShop()
        {
            try
            {
                // Skips two frames, this method and the postfix, then checks every remaining
                // caller. Any failure counts as not a shop.
                StackFrame[] frames = new StackTrace(2, false).GetFrames();
                if (frames == null)
                {
                    return false;
                }
                for (int i = 0; i < frames.Length; i++)
                {
                    MethodBase m = frames[i].GetMethod();
                    Type t = m == null ? null : m.DeclaringType;
                    if (t == null)
                    {
                        continue;
                    }
                    string name = (t.FullName ?? t.Name).ToLowerInvariant();
                    for (int w = 0; w < shopWords.Length; w++)
                    {
                        if (name.Contains(shopWords[w]))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
