/*
 * Input helpers: the configured keys for skills and the passive, short labels for key names,
 * Interact checks through Rewired with an E fallback, and checks for typing, pausing and having
 * something to interact with. The helpers that query Rewired, the UI, time or the body catch
 * exceptions and return a fallback answer.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using RoR2.Navigation;
using Rewired;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

namespace RainCycler
{
    internal static class Keys
    {
        public static KeyCode Skill(int index)
        {
            // Indices outside 0..3 are clamped, so -1 reads the first skill key and 7 the fourth.
            // Only the shortcut's main key is used; its modifiers are ignored.
            return RainCyclerPlugin.SkillKeys[Mathf.Clamp(index, 0, 3)].Value.MainKey;
        }

        public static KeyCode Passive { get { return RainCyclerPlugin.PassiveKey.Value.MainKey; } }

        // "Alpha1" -> "1", "Keypad1" -> "Num1", mouse buttons are "M" and their number.
        public static string Label(KeyCode key)
        {
            // Example: Alpha1 gives 1, Keypad7 gives Num7 and Mouse0 gives M0. KeypadEnter gives
            // NumEnter, and other names pass through unchanged.
            string s = key.ToString();
            if (s.StartsWith("Alpha"))
            {
                return s.Substring(5);
            }
            if (s.StartsWith("Keypad"))
            {
                return "Num" + s.Substring(6);
            }
            if (s.StartsWith("Mouse"))
            {
                return "M" + s.Substring(5);
            }
            return s;
        }

        // Interact pressed, with whatever is bound to it; E when Rewired cannot be asked.
        public static bool InteractDown(LocalUser user)
        {
            try
            {
                if (user != null && user.inputPlayer != null)
                {
                    // Once a Rewired player exists, its answer is returned even when it is false.
                    // E is checked only when there is no user or player, or when the call throws.
                    return user.inputPlayer.GetButtonDown("Interact");
                }
            }
            catch (System.Exception)
            {
            }
            return Input.GetKeyDown(KeyCode.E);
        }

        /// <summary>
        /// Cached key label, reused until interactCheck.
        /// </summary>
        private static string interactName;
        private static float interactCheck;

        // The keyboard key the player has bound to Interact, read every few seconds; "E" when it cannot be read.
        public static string InteractName(LocalUser user)
        {
            if (interactName != null && Time.unscaledTime < interactCheck)
            {
                return interactName;
            }
            // The cache is refreshed every 3 s of unscaled time and reset to E before reading, so
            // any failure below leaves E.
            interactCheck = Time.unscaledTime + 3f;
            interactName = "E";
            try
            {
                Rewired.Player player = user != null ? user.inputPlayer : null;
                if (player == null)
                {
                    return interactName;
                }
                // Reaches Rewired by reflection through player.controllers.maps, then looks for a
                // GetFirstElementMapWithAction overload that takes an enum, a string and a third
                // argument.
                object controllers = player.GetType().GetProperty("controllers") == null ? null : player.GetType().GetProperty("controllers").GetValue(player, null);
                object maps = controllers == null ? null : controllers.GetType().GetProperty("maps") == null ? null : controllers.GetType().GetProperty("maps").GetValue(controllers, null);
                if (maps == null)
                {
                    return interactName;
                }
                foreach (MethodInfo m in maps.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (m.Name != "GetFirstElementMapWithAction")
                    {
                        continue;
                    }
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != 3 || !ps[0].ParameterType.IsEnum || ps[1].ParameterType != typeof(string))
                    {
                        continue;
                    }
                    // Parses the Keyboard member of the first parameter's enum, so only keyboard
                    // bindings are reported.
                    object kind = Enum.Parse(ps[0].ParameterType, "Keyboard");
                    object map = m.Invoke(maps, new object[] { kind, "Interact", true });
                    string name = map == null ? null : map.GetType().GetProperty("elementIdentifierName") == null ? null : map.GetType().GetProperty("elementIdentifierName").GetValue(map, null) as string;
                    // Only the first matching overload is tried; an empty name keeps E.
                    if (string.IsNullOrEmpty(name))
                    {
                        break;
                    }
                    interactName = name;
                    break;
                }
            }
            catch (Exception)
            {
            }
            return interactName;
        }

        // True while a text field is selected, so nothing is reacted to while someone is typing.
        public static bool Typing()
        {
            try
            {
                GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
                if (selected)
                {
                    // TMP_InputField is looked up by type name, so the check does not need a
                    // direct reference to that type.
                    if (selected.GetComponent<InputField>() || selected.GetComponent("TMP_InputField") != null)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        // The pause menu pauses by stopping time.
        public static bool Paused()
        {
            try
            {
                // A timeScale at or below 0.001 counts as paused; slow motion above that does not.
                return Time.timeScale <= 0.001f;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Asked through the body's own interactor, so it only answers for something that can actually be used.
        public static bool InteractableTargeted(CharacterBody body)
        {
            try
            {
                RoR2.InteractionDriver driver = body ? body.GetComponent<RoR2.InteractionDriver>() : null;
                if (!driver)
                {
                    return false;
                }
                // The returned object goes through Unity's bool conversion, giving true when an
                // interactable object was found.
                return (bool)driver.FindBestInteractableObject();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
