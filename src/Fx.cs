using System;
using RoR2;
using UnityEngine;

namespace RainCycler
{
    /// <summary>
    /// The small sounds of the swap menus and item reactions. Each plays one sound event on the
    /// given object; a sound is only decoration, so a failure is ignored.
    /// </summary>
    internal static class Fx
    {
        public static void Laugh(GameObject on)
        {
            Play("Play_moonBrother_laugh", on);
        }

        // The padlock opening: the click of a mine arming.
        public static void Engi(GameObject on)
        {
            Play("Play_engi_M2_arm", on);
        }

        public static void MenuOpen(GameObject on)
        {
            Play("Play_UI_menuClick", on);
        }

        public static void MenuClose(GameObject on)
        {
            Play("Play_UI_menuBack", on);
        }

        public static void Hover(GameObject on)
        {
            Play("Play_UI_menuHover", on);
        }

        private static void Play(string sound, GameObject on)
        {
            // The sound is optional, as in FirstRun; a missing object or event never stops the
            // caller.
            if (!on) return;
            try { Util.PlaySound(sound, on); } catch (Exception) { }
        }
    }
}
