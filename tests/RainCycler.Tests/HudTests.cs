using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RainCycler.Tests
{
    public class HudTests
    {
        // What each `show hud` printed, in order.
        private static string[] Shows(string output)
        {
            return output.Split("> show hud").Skip(1).ToArray();
        }

        private static string[] Active(string show, string name)
        {
            return HostRun.Lines(show, "hud: " + name + " active=True");
        }

        private static float RectPart(string line, int group)
        {
            return float.Parse(Regex.Match(line, @"rect=\(([\d.]+),([\d.]+) ([\d.]+)x([\d.]+)\)").Groups[group].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        // Job 5: Acrid's passive row above the skill bar with tooltips; skin button only in peaceful stages.
        [Fact]
        public void PassiveRowSkinButtonAndTooltips()
        {
            string[] s = Shows(HostRun.Run("run Acrid\nscene bazaar\nwait 1\nshow hud\nscene golemplains\nwait 1\nshow hud\n"));
            string[] passives = Active(s[0], "PassiveSkillIcon");
            Assert.Equal(2, passives.Length);
            Assert.Contains("sprite=texCrocoPassiveIcon title=\"Regenerative\" body=\"Heal 10% of your health over time after hitting a poisoned enemy. /  / Regenerative: heals over time.\"", passives[0]);
            Assert.Contains("title=\"Poison\" body=\"Certain attacks poison enemies. /  / Poisonous: deals damage equal to 10% of the enemy's health over time.\"", passives[1]);
            string skin = Assert.Single(Active(s[0], "RainCyclerSkin"));
            Assert.Contains("sprite=texskinCrocoDefaultIcon title=\"Default\"", skin);
            // The skin button sits level with the skills; the row above them.
            Assert.All(passives, p => Assert.True(RectPart(p, 2) >= RectPart(skin, 2) + RectPart(skin, 4)));
            Assert.Equal(2, Active(s[1], "PassiveSkillIcon").Length);
            Assert.Empty(Active(s[1], "RainCyclerSkin"));
        }

        // Jobs 5 and 12: "Show Passive Row" off hides the row, "Stage Names and Seer Quotes" off the card.
        [Fact]
        public void SettingsOffHideRowAndCard()
        {
            string dir = HostRun.DirWithConfig(
                "[SkillCycler - UI]\nShow Passive Row = false\n[SkillCycler - Modules]\nStage Names and Seer Quotes = false\n");
            string output = HostRun.Run("run Acrid\nscene bazaar\nwait 4\nshow hud\n", dir);
            Assert.Single(Active(output, "RainCyclerSkin"));
            Assert.DoesNotContain("PassiveSkillIcon", output);
            Assert.DoesNotContain("RainCyclerStage", output);
            Assert.DoesNotContain("RainCyclerSeer", output);
        }

        // Job 11: skill key hints after the first Interact of a run, once per run; a rebuild
        // while they show leaves no stray hint on the copied icons.
        [Fact]
        public void KeyHintsOncePerRun()
        {
            string[] s = Shows(HostRun.Run("run Acrid\ninteract\nwait 1\nshow hud\nscene sulfurpools\nwait 8\ninteract\nwait 1\nshow hud\nrun Acrid\ninteract\nwait 1\nshow hud\n"));
            string[] keys = { "1", "2", "3", "4" };
            Assert.Equal(keys, Active(s[0], "RainCyclerKey").Select(l => Regex.Match(l, "text=\"(.)\"").Groups[1].Value));
            Assert.Empty(Active(s[1], "RainCyclerKey"));
            Assert.Equal(keys, Active(s[2], "RainCyclerKey").Select(l => Regex.Match(l, "text=\"(.)\"").Groups[1].Value));
        }

        // Job 11: the glow on the first peaceful stage of a run only; the proud glow ends after ten seconds.
        [Fact]
        public void GlowOncePerRunAndProudGlow()
        {
            string[] s = Shows(HostRun.Run("run Acrid\nscene bazaar\nwait 1\nshow hud\nscene golemplains\nscene bazaar\nwait 1\nshow hud\n"
                + "scene moon2\nwait 9\nshow hud\nwait 2\nshow hud\nrun Acrid\nscene bazaar\nwait 1\nshow hud\n"));
            Assert.Single(Active(s[0], "RainCyclerSpiral"));
            Assert.DoesNotContain("RainCyclerSpiral ", s[1]);
            Assert.Single(Active(s[2], "RainCyclerSpiral"));
            Assert.DoesNotContain("RainCyclerSpiral ", s[3]);
            Assert.Single(Active(s[4], "RainCyclerSpiral"));
        }

        // Job 12: category first, then the name; subtitle while the scoreboard is held; the Seer's quote.
        [Fact]
        public void StageCardCategoryNameSubtitleQuote()
        {
            string[] s = Shows(HostRun.Run("run Acrid\nscene bazaar\nwait 3\nshow hud\nwait 9\nshow hud\nhold info\nwait 1\nshow hud\n"));
            Assert.Contains("text=\"Semi-arid Environment\" alpha=1", Assert.Single(Active(s[0], "RainCyclerStage")));
            Assert.Contains("text=\"You dream of a shop outside of time.\" alpha=1", Assert.Single(Active(s[0], "RainCyclerSeer")));
            Assert.Contains("text=\"Bazaar Between Time\" alpha=1 Subtitle=\"Hidden Realm\" alpha=0 ", Assert.Single(Active(s[1], "RainCyclerStage")));
            Assert.Contains("Subtitle=\"Hidden Realm\" alpha=1 ", Assert.Single(Active(s[2], "RainCyclerStage")));
        }

        // Job 12 rules: proud category, plain name, override name for a missing token, mod palette colour.
        [Fact]
        public void StageCardNamesAndColours()
        {
            string[] s = Shows(HostRun.Run("run Acrid\nwait 3\nshow hud\nscene moon2\nwait 3\nshow hud\nscene ss2_slatemines\nwait 3\nshow hud\nscene mymod_canyon\nwait 4\nshow hud\n"));
            Assert.Contains("text=\"Titanic Plains\"", Assert.Single(Active(s[0], "RainCyclerStage")));
            Assert.Contains("text=\"Cataclysmic Environment\"", Assert.Single(Active(s[1], "RainCyclerStage")));
            Assert.Contains("text=\"Slate Mines\"", Assert.Single(Active(s[2], "RainCyclerStage")));
            Assert.Contains("text=\"Crimson Canyon\" alpha=1 Subtitle=\"Dry Riverbed\" alpha=0 color=RGBA(0.930, 0.400, 0.340, 1.000)", Assert.Single(Active(s[3], "RainCyclerStage")));
        }
    }
}
