/*
 * Runs the host in its own process against a fresh settings folder, then checks both its printed
 * output and the settings file it leaves behind. The tests cover the first-start dialog, the Risk
 * of Options page and the in-memory change to PassiveSkillHud. PrivizaModules reads the saved file
 * back into (key, description) pairs so the dialog text can be compared against it entry by entry.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RainCycler.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// Full key text of the master switch; a test appends "true" or "false" to match the saved
        /// line.
        /// </summary>
        private const string SkillCycler = "Enable SkillCycler (skill, passive and skin swapping) = ";

        // (key, description) of every "Priviza - Modules" entry in the saved file.
        private static (string Key, string Desc)[] PrivizaModules(string config)
        {
            // Splitting on "\n[" leaves each section's name at the start of a chunk without its
            // bracket, and Single fails unless exactly one Priviza section exists.
            string section = config.Split("\n[").Single(s => s.StartsWith("Priviza - Modules]"));
            // Matches a "## description" line, skips any further "#" comment lines, then captures
            // the key up to " = ".
            return Regex.Matches(section, @"## (.*)\n(?:#.*\n)*(.+?) = ")
                .Select(m => (m.Groups[2].Value, m.Groups[1].Value)).ToArray();
        }

        // Job 2: the title dialog lists every Priviza module, each answer saves its choice and
        // the flag, an enabling answer opens the follow-up box, and the next start asks nothing.
        [Theory]
        [InlineData(0, "true", "true")]
        [InlineData(1, "false", "true")]
        [InlineData(2, "true", "false")]
        public void EachAnswerIsSavedAndAskedOnce(int choice, string priviza, string skillCycler)
        {
            string dir = HostRun.NewDir();
            // The second "dialog" line checks that nothing is still pending once the choice has
            // been made.
            string output = HostRun.Run("wait 3\ndialog\nchoose " + choice + "\ndialog\n", dir);
            string config = HostRun.Config(dir);
            var modules = PrivizaModules(config);
            // There are four Priviza modules, so every one of them is checked against the dialog
            // and the file.
            Assert.Equal(4, modules.Length);
            foreach (var (key, desc) in modules)
            {
                Assert.Contains("<b>" + key + "</b>\n" + desc + "\n", output);
                Assert.Contains("\n" + key + " = " + priviza + "\n", config);
            }
            Assert.Contains("\n" + SkillCycler + skillCycler + "\n", config);
            Assert.Contains("FirstRunQuestionAnswered = true", config);
            // The follow-up box must appear for choices 0 and 2 (Priviza on) and must not appear
            // for choice 1.
            Assert.Equal(priviza == "true", output.Contains("dialog: Priviza Features\nThe features are enabled."));
            // A second run in the same folder reads the saved flag and shows no dialog.
            Assert.DoesNotContain("dialog:", HostRun.Run("wait 3\ndialog\n", dir));
        }

        // Job 2 rule: leaving the title before the delay shows nothing; coming back asks again.
        [Fact]
        public void LeavingTitleEarlyShowsNoDialogUntilBack()
        {
            string dir = HostRun.NewDir();
            string output = HostRun.Run("scene lobby\nwait 3\ndialog\nscene title\nwait 3\n", dir);
            string early = output.Substring(0, output.IndexOf("> scene title"));
            Assert.DoesNotContain("dialog:", early);
            Assert.Single(HostRun.Lines(output, "dialog: Priviza SkillCycler"));
            // The dialog was shown but never answered, so the flag stays false.
            Assert.Contains("FirstRunQuestionAnswered = false", HostRun.Config(dir));
        }

        // Job 3: one option per setting, module sections first, Setup left out; setting an option
        // saves it; nothing without Risk of Options.
        [Fact]
        public void RiskOfOptionsPageListsAndSetsSettings()
        {
            string dir = HostRun.NewDir();
            // Option 7 is a Priviza checkbox and option 24 is a number; the file asserts further
            // down confirm which settings these indices reach.
            string output = HostRun.Run("options\noption 7 true\noption 24 3\n", dir, "RiskOfOptions");
            Assert.Contains("Risk of Options: 25 options added.", output);
            // Option lines are indented by two spaces, which separates them from other output.
            string[] options = HostRun.Lines(output, "  [");
            Assert.Equal(25, options.Length);
            Assert.Equal("  [0] checkbox [SkillCycler - Modules] " + SkillCycler + "true", options[0]);
            Assert.Equal("  [13] keybind [SkillCycler - Keybinds] Primary Skill Menu Key = Alpha1", options[13]);
            Assert.StartsWith("  [21] text [SkillCycler - Rules] Semi-arid Stages (Safe) = bazaar,", options[21]);
            Assert.Equal("  [23] number [SkillCycler - Rules] Passive Cooldown in Cataclysmic Stages (seconds) = 120", options[23]);
            var sections = options.Select(l => Regex.Match(l, @"\] \w+ \[([^\]]+)\]").Groups[1].Value);
            // Collapses consecutive equal section names into runs, so UI appears twice because
            // Input falls between its options.
            var runs = sections.Where((s, i) => i == 0 || s != sections.ElementAt(i - 1));
            Assert.Equal(new[] { "SkillCycler - Modules", "Priviza - Modules", "SkillCycler - Keybinds", "SkillCycler - UI",
                "SkillCycler - Input", "SkillCycler - UI", "SkillCycler - Rules" }, runs);
            string config = HostRun.Config(dir);
            Assert.Contains("\nCore and Battery Items Give Buffs = true\n", config);
            Assert.Contains("\nSkin Change Cooldown (seconds) = 3\n", config);
            // Without the plug-in passed in, the page setup prints nothing.
            Assert.DoesNotContain("Risk of Options", HostRun.Run("frames 2\n"));
        }

        // Job 4: PassiveSkillHud's "Show passives" is off in memory only, with the warning.
        [Fact]
        public void PassiveSkillHudSwitchedOffInMemoryOnly()
        {
            string dir = HostRun.NewDir();
            string output = HostRun.Run("show config\n", dir, "PassiveSkillHud");
            Assert.Contains("[Warning:Priviza SkillCycler] PassiveSkillHud is installed: its passive display was switched off", output);
            Assert.Contains("\n  [General] Show passives = false\n", output);
            string file = File.ReadAllText(Path.Combine(dir, "config", "ntshtng.PassiveSkillHud.cfg"));
            // The file on disk still holds true, which shows the switch-off is made in memory
            // only.
            Assert.Contains("\nShow passives = true\n", file);
        }
    }
}
