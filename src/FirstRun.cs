/*
 * Shows a one-time start dialog that lets the player choose which modules to turn on. Check starts
 * the Ask coroutine at most once per session. Ask waits on the title screen, lists every config
 * entry in the module section with its description, and opens a dimmed dialog with three buttons.
 * Answer applies the choice, sets FirstRunDone and saves the config, so Check returns early on
 * later starts.
 */
using System;
using System.Collections;
using System.Text;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RainCycler
{
    /// <summary>
    /// Asked the first time the game starts: which parts to turn on. This asks
    /// once and remembers the answer in its own flag, so it never appears again.
    /// </summary>
    internal static class FirstRun
    {
        /// <summary>
        /// Both Ask and Answer go through the config keys by this section name, so any entry added
        /// under it is listed and enabled without further changes here.
        /// </summary>
        private const string Section = "Priviza - Modules";
        /// <summary>
        /// Stops a second coroutine from starting while one is pending. It is cleared again when
        /// the dialog cannot be shown, so a later Check can retry.
        /// </summary>
        private static bool shown;

        public static void Check()
        {
            // FirstRunDone is set only in Answer, so the dialog keeps coming back on each start
            // until a button is pressed.
            if (shown || RainCyclerPlugin.FirstRunDone.Value || !RainCyclerPlugin.Instance) return;
            shown = true;
            RainCyclerPlugin.Instance.StartCoroutine(Ask());
        }

        private static IEnumerator Ask()
        {
            // Real time is used, so a paused or scaled clock does not hold the dialog back.
            yield return new WaitForSecondsRealtime(2.5f);
            // Off the title screen nothing is shown. Clearing the flag lets a later Check try
            // again.
            if (SceneManager.GetActiveScene().name != "title") { shown = false; yield break; }
            try
            {
                StringBuilder body = new StringBuilder();
                body.AppendLine("This mod is made of two parts:");
                body.AppendLine();
                body.AppendLine("<b>SkillCycler</b>: swap skills, passives and skins (already on).");
                body.AppendLine();
                body.AppendLine("<b>Priviza</b>: miscellaneous features that change how the game plays. " +
                                "They are off until you enable them:");
                body.AppendLine();
                ConfigFile cfg = RainCyclerPlugin.Instance.Config;
                foreach (ConfigDefinition key in cfg.Keys)
                {
                    if (key.Section != Section) continue;
                    body.AppendLine("<b>" + key.Key + "</b>");
                    // Each description is the one given when the entry was bound, so the list
                    // always matches the config.
                    body.AppendLine(cfg[key].Description.Description);
                    body.AppendLine();
                }
                body.Append("You can change any of them later in Risk of Options or in the config file. " +
                            "This question is only asked once.");
                // A failed click sound is ignored so it cannot stop the dialog from opening.
                try { Util.PlaySound("Play_UI_menuClick", RoR2Application.instance.gameObject); } catch (Exception) { }
                // Box with a dimmed background, so it stands out.
                Show("Priviza SkillCycler", body.ToString(),
                    new[] { "Enable All", "Keep Them Off", "Enable only Priviza" },
                    new Action[] { () => Answer(true, true), () => Answer(false, true), () => Answer(true, false) });
            }
            catch (Exception e)
            {
                // As on the scene check, the flag is cleared so the question can be asked again.
                shown = false;
                RainCyclerPlugin.Log.LogWarning("First start window failed: " + e.Message);
            }
        }

        private static void Show(string header, string body, string[] buttons, Action[] actions)
        {
            SimpleDialogBox box = SimpleDialogBox.Create();
            Dim(box);
            box.headerToken = new SimpleDialogBox.TokenParamsPair { token = header };
            box.descriptionToken = new SimpleDialogBox.TokenParamsPair { token = body };
            for (int i = 0; i < buttons.Length; i++)
            {
                // Copied into a local because the lambda would otherwise capture the shared loop
                // variable i. By the time a button is clicked, i equals buttons.Length.
                Action act = actions[i];
                box.AddActionButton(() => act(), buttons[i], true);
            }
        }

        /// <summary>Paint a dim panel behind the dialog (it has no scrim of its own).</summary>
        private static void Dim(SimpleDialogBox box)
        {
            try
            {
                GameObject e = new GameObject("RainCyclerDim", typeof(RectTransform), typeof(UnityEngine.UI.Image));
                e.layer = box.gameObject.layer;
                RectTransform rt = (RectTransform)e.transform;
                rt.SetParent(box.transform, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                // With centre anchors, an 8000 by 8000 panel reaches past the screen edges at
                // common resolutions.
                rt.sizeDelta = new Vector2(8000f, 8000f);
                // As the first child it is drawn before the dialog's own content, so it sits
                // behind it.
                rt.SetAsFirstSibling();
                UnityEngine.UI.Image img = e.GetComponent<UnityEngine.UI.Image>();
                img.color = new Color(0f, 0f, 0f, 0.6f);
                // As a raycast target the panel catches clicks meant for the menu behind it.
                img.raycastTarget = true;
            }
            catch (Exception) { }
        }

        private static void Answer(bool priviza, bool skillCycler)
        {
            if (priviza)
            {
                // Flip every Priviza module entry without listing them here.
                ConfigFile cfg = RainCyclerPlugin.Instance.Config;
                foreach (ConfigDefinition key in cfg.Keys)
                {
                    if (key.Section != Section) continue;
                    // Only bool entries are switched on, and entries of other types in the section
                    // are left as they are.
                    if (cfg[key] is ConfigEntry<bool> e) e.Value = true;
                }
            }
            // Keep Them Off passes true here, so only Enable only Priviza turns SkillCycler off.
            if (!skillCycler) RainCyclerPlugin.ModSkillCycler.Value = false;
            RainCyclerPlugin.FirstRunDone.Value = true;
            // Saved right away so the answer and the flag are written to the file even if the game
            // closes before its next save.
            RainCyclerPlugin.Instance.Config.Save();
            if (priviza)
            {
                try
                {
                    Show("Priviza Features", "The features are enabled. Restarting the game is recommended so " +
                        "everything starts cleanly.", new[] { "OK" }, new Action[] { () => { } });
                }
                catch (Exception) { }
            }
        }
    }
}
