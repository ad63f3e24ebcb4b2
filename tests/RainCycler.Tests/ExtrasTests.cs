using System.Globalization;
using System.Linq;
using Xunit;

namespace RainCycler.Tests
{
    public class ExtrasTests
    {
        private const string Stage = "scene golemplains\nrun Commando\n";

        // A settings folder with every Priviza module on and the first-start question answered.
        private static string Enabled()
        {
            return HostRun.DirWithConfig("[Priviza - Modules]\nCore and Battery Items Give Buffs = true\nArtifact Key Gives Buffs = true\n"
                + "Her Approval = true\nFloppy Bones = true\n[Setup]\nFirstRunQuestionAnswered = true\n");
        }

        private static string Run(string script)
        {
            return HostRun.Run(Stage + script, Enabled());
        }

        private static float[] Weights(string output)
        {
            return HostRun.Lines(output, "bone").Select(l => l.Contains("weight=")
                ? float.Parse(l.Substring(l.IndexOf("weight=") + 7), CultureInfo.InvariantCulture) : -1f).ToArray();
        }

        // Job 13: Charged Battery / Core buffs while held; KineticArmor stays while either is held; module off by default.
        [Fact]
        public void BatteryAndCoreGiveTheirBuffsWhileHeld()
        {
            string output = Run("give MasterBattery\nwait 0.6\nshow body\ngive MasterCore\nwait 0.6\nshow body\n"
                + "take MasterBattery\nwait 0.6\nshow body\ntake MasterCore\nwait 0.6\nshow body\n");
            Assert.Equal(new[] { "buffs: KineticArmor", "buffs: KineticArmor, CollectiveShareBuff",
                "buffs: KineticArmor, CollectiveShareBuff", "buffs: " }, HostRun.Lines(output, "buffs:"));
            string off = HostRun.Run(Stage + "give MasterCore\nwait 0.6\nshow body\n");
            Assert.Equal(new[] { "buffs: " }, HostRun.Lines(off, "buffs:"));
        }

        // Job 14: Artifact Key gives Weak, after 1.5 s Ethereal and Warbanner instead, all gone with the key.
        [Fact]
        public void ArtifactKeyWeakensThenEmpowers()
        {
            string output = Run("give ArtifactKey\nwait 1\nshow body\nwait 1.6\nshow body\ntake ArtifactKey\nwait 0.6\nshow body\n");
            string[] buffs = HostRun.Lines(output, "buffs:");
            Assert.Equal("buffs: Weak", buffs[0]);
            Assert.Contains("Ethereal", buffs[1]);
            Assert.Contains("Warbanner", buffs[1]);
            Assert.DoesNotContain("Weak", buffs[1]);
            Assert.Equal("buffs: ", buffs[2]);
        }

        // Job 15: Her Approval lines at 7 hex items (not 6); Stygian buff at 13, once a run, again in a new run.
        [Fact]
        public void HexItemsBringMessagesAndStygianOnceARun()
        {
            string output = Run("give HexCurse 5\ngive Blindness\nwait 1\nshow body\ngive SlipperyGround\nwait 2.2\n"
                + "give HexMountain 6\nwait 0.6\nshow body\nunbuff PromoteStygianWhenHurt\nwait 2\nshow body\n"
                + "run Commando\ngive HexMountain 13\nwait 0.6\nshow body\n");
            int at7 = output.IndexOf("> give SlipperyGround");
            Assert.DoesNotContain("chat:", output.Substring(0, at7));
            string[] chat = HostRun.Lines(output.Substring(at7, output.IndexOf("> give HexMountain") - at7), "chat:");
            Assert.Equal(new[] { "chat: <color=#7aff9a>You feel Her awareness...</color>",
                "chat: <color=#3fb868>Maintain your avarice.</color>" }, chat);
            Assert.Equal(new[] { false, true, false, true },
                HostRun.Lines(output, "buffs:").Select(l => l.Contains("PromoteStygianWhenHurt")).ToArray());
        }

        // Job 15: the death affix clears equipment, laughs once, spawns a dressed Healing Core; Weak stays until hurt.
        [Fact]
        public void DeathAffixReaction()
        {
            string output = Run("equip BFG\nbuff EliteDeathAffixOnExpire\nwait 1.5\nshow body\ndamage 5\nshow body\n");
            Assert.Single(HostRun.Lines(output, "sound: Play_moonBrother_laugh"));
            Assert.Equal(new[] { "summon: AffixEarthHealerMaster" }, HostRun.Lines(output, "summon:"));
            Assert.Equal(new[] { "equipment: none", "equipment: none" }, HostRun.Lines(output, "equipment:"));
            string[] buffs = HostRun.Lines(output, "buffs:");
            Assert.Equal("buffs: EliteDeathAffixOnExpire, Weak", buffs[0]);
            Assert.Equal("buffs: EliteDeathAffixOnExpire", buffs[1]);
            string core = HostRun.Lines(output, "other: AffixEarthHealerBody").First();
            Assert.StartsWith("other: AffixEarthHealerBody(Clone) health=1 equipment=EliteHauntedEquipment buffs=", core);
            foreach (string buff in new[] { "ReaperSiphonTarget", "HealingDisabled", "Fruiting" })
            {
                Assert.Contains(buff, core);
            }
        }

        // Job 16: Blight (and Slippery Ground) bring a DynamicBone that fades in and out; off by default; lobby on Easy only.
        [Fact]
        public void FloppyBonesOnEffectsAndEasyLobby()
        {
            string output = Run("show bones\nbuff Blight 1\nwait 0.3\nshow bones\nwait 0.7\nshow bones\nwait 0.5\nshow bones\n"
                + "wait 1\nshow bones\ngive SlipperyGround\nwait 1\nshow bones\n"
                + "lobby Normal\nwait 1\nshow bones\nlobby Easy\nwait 1\nshow bones\n");
            string[] bones = HostRun.Lines(output, "bone");
            Assert.Equal("bones: none", bones[0]);
            Assert.StartsWith("bone: CommandoBody(Clone)/", bones[1]);
            float[] w = Weights(output);
            Assert.InRange(w[1], 0.1f, 0.9f);
            Assert.Equal(1f, w[2]);
            Assert.InRange(w[3], 0.1f, 0.9f);
            Assert.Equal("bones: none", bones[4]);
            Assert.Equal(1f, w[5]);
            Assert.Equal("bones: none", bones[6]);
            Assert.StartsWith("bone: SurvivorMannequinSlot0/", bones[7]);
            Assert.StartsWith("bone: SurvivorMannequinSlot1/", bones[8]);
            Assert.Equal(9, bones.Length);
            string off = HostRun.Run(Stage + "buff Blight 1\nwait 0.6\nshow bones\n");
            Assert.Equal(new[] { "bones: none" }, HostRun.Lines(off, "bone"));
        }

        // Job 17: a borrowed Heresy skill gives a weak bone that fades; the Heretic's own use gives none.
        [Fact]
        public void HeresySkillSlightlyFloppyButNotForHeretic()
        {
            string output = HostRun.Run(Stage + "give LunarSpecialReplacement\nuse 3\nwait 1\nshow bones\nwait 2\nshow bones\n"
                + "run Heretic\nuse 3\nwait 1\nshow bones\nshow body\n");
            string[] bones = HostRun.Lines(output, "bone");
            Assert.StartsWith("bone: CommandoBody(Clone)/", bones[0]);
            Assert.InRange(Weights(output)[0], 0.05f, 0.5f);
            Assert.Equal(new[] { "bones: none", "bones: none" }, bones.Skip(1).ToArray());
            Assert.Contains("skill: Special = LunarSpecialReplacement stock=0/1", output);
        }

        // Job 18: a chosen Heresy skill stays without its item; the inventory UI and a cleansing pool see the true count.
        [Fact]
        public void ChosenHeresySkillStaysWithoutItsItem()
        {
            string output = HostRun.Run("scene bazaar\nrun Commando\ngive LunarSpecialReplacement\nwait 0.5\n"
                + "take LunarSpecialReplacement\ngive LunarDagger 2\nwait 0.5\nkey 4\nwheel 1\ninteract\nwait 0.5\n"
                + "give Pearl\nwait 0.5\nshow body\ncleanse\nwait 0.5\nshow body\n");
            Assert.Equal("skill: Special = LunarSpecialReplacement stock=1/1", HostRun.Lines(output, "skill: Special")[0]);
            Assert.Equal(new[] { "items: Pearl x1, LunarDagger x2", "items: Pearl x3" }, HostRun.Lines(output, "items:"));
        }
    }
}
