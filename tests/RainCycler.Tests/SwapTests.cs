using System;
using System.Linq;
using Xunit;

namespace RainCycler.Tests
{
    public class SwapTests
    {
        private const string Open = "sound: Play_UI_menuClick";

        // A fresh folder whose settings file already holds these [SkillCycler - Rules] lines.
        private static string DirWith(string rules)
        {
            return HostRun.DirWithConfig("[SkillCycler - Rules]\n" + rules + "\n");
        }

        private static int Count(string output, string prefix)
        {
            return HostRun.Lines(output, prefix).Length;
        }

        // What follows the nth (1-based) occurrence of a command line, up to the next command of the same text.
        private static string After(string output, string command, int n = 1)
        {
            return output.Split("> " + command + "\n")[n];
        }

        // Job 6: mouse swap applies at once in the Bazaar; on Titanic Plains it waits with its ghost
        // for full stock, then lands with the fake death and the getting-up sound.
        [Fact]
        public void MouseSwapAtOnceInPeacefulPendingElsewhere()
        {
            string output = HostRun.Run(
                "run Commando\nscene bazaar\nwait 1\nhold info\nhover skill0\nframes 2\nhover option0\nframes 2\nclick\nrelease info\nshow body\n"
                + "scene golemplains\nwait 1\nuse 1\nframes 3\nhold info\nhover skill1\nframes 2\nhover option0\nframes 2\nclick\nrelease info\n"
                + "frames 30\nshow hud\nshow body\nwait 3\nshow body\nwait 3\nshow body\n");
            Assert.Equal(new[]
            {
                "chat: <color=#EDA340>Commando</color>: Primary → Steady Shot",
                "chat: <color=#EDA340>Commando</color>: Secondary → Phase Blast (lands when the skill is ready)",
            }, HostRun.Lines(output, "chat:"));
            Assert.Equal("skill: Primary = FireSteady stock=1/1", HostRun.Lines(output, "skill: Primary")[0]);
            Assert.Equal(new[]
            {
                "skill: Secondary = FireFMJ stock=1/1",
                "skill: Secondary = FireFMJ stock=0/1 pending=FireShotgunBlast",
                "skill: Secondary = FireShotgunBlast stock=1/1",
                "skill: Secondary = FireShotgunBlast stock=1/1",
            }, HostRun.Lines(output, "skill: Secondary"));
            Assert.Equal(new[] { "fallen: False", "fallen: False", "fallen: True", "fallen: False" }, HostRun.Lines(output, "fallen:"));
            Assert.EndsWith("alpha=0.5 sprite=texFireShotgunBlastIcon", Assert.Single(HostRun.Lines(output, "hud: RainCyclerPending active=True")));
            Assert.Contains("sound: Play_char_land", After(output, "wait 3", 2));
        }

        // Job 7: a key opens its list, the same key closes it, the wheel moves and Interact picks;
        // keys do nothing while typing, paused or dead.
        [Fact]
        public void KeyMenusOpenCloseAndPickButNotWhileBlocked()
        {
            string output = HostRun.Run(
                "run Commando\nscene bazaar\nwait 1\nkey 1\nshow hud\nkey 1\nkey 2\nwheel 1\ninteract\nshow body\n"
                + "type\nkey 3\nuntype\npause\nkey 3\nunpause\ndamage 1000\nkey 3\nshow hud\n");
            string[] options = HostRun.Lines(After(output, "show hud"), "hud: RainCyclerOption");
            Assert.Equal(2, options.Length);
            Assert.Contains("title=\"Double Tap\"", options[0]);
            Assert.Contains("title=\"Steady Shot\"", options[1]);
            Assert.Equal(1, Count(After(output, "key 1", 2), "sound: Play_UI_menuBack"));
            Assert.Contains("chat: <color=#EDA340>Commando</color>: Secondary → Phase Blast", output);
            Assert.Contains("skill: Secondary = FireShotgunBlast stock=1/1", output);
            Assert.Equal(2, Count(output, Open));
            Assert.Empty(HostRun.Lines(After(output, "show hud", 2), "hud: RainCyclerOption"));
        }

        // Job 8: Acrid's passive row changes by mouse in the Bazaar, not at all on Titanic Plains, and
        // on the Moon with the cooldown lock, its padlock and the unlock sound.
        [Fact]
        public void PassiveSwapPeacefulProudNotElsewhere()
        {
            string dir = DirWith("Passive Cooldown in Cataclysmic Stages (seconds) = 2");
            string output = HostRun.Run(
                "run Acrid\nscene bazaar\nwait 1\nhold info\nhover passive1\nframes 2\nhover option0\nclick\nrelease info\n"
                + "scene golemplains\nwait 1\nkey 5\nhold info\nhover passive1\nframes 2\nrelease info\n"
                + "scene moon2\nwait 1\nkey 5\nwheel -1\ninteract\nkey 5\nwheel 1\ninteract\nshow hud\n"
                + "wait 2.5\nkey 5\nwheel 1\ninteract\nshow body\n", dir);
            Assert.Equal(new[]
            {
                "chat: <color=#8CD94D>Acrid</color>: Passive → Blight",
                "chat: <color=#8CD94D>Acrid</color>: Passive → Poison",
                "chat: <color=#8CD94D>Acrid</color>: Passive → Blight",
            }, HostRun.Lines(output, "chat:"));
            Assert.Equal(0, Count(After(output, "scene golemplains").Split("> scene moon2")[0], Open));
            string[] locks = HostRun.Lines(After(output, "show hud"), "hud: RainCyclerLock");
            Assert.Contains("hud: RainCyclerLock active=True rect=(1702,172 56x56)", locks);
            Assert.DoesNotContain("Play_engi_M2_arm", output.Split("> wait 2.5")[0]);
            Assert.Contains("sound: Play_engi_M2_arm", After(output, "wait 2.5"));
            Assert.Contains("skill: row passive = CrocoPassiveBlight stock=1/1", output);
        }

        // Job 9: Interact with nothing targeted opens the skin list (Marine, locked, left out); the
        // list stays shut during the skin cooldown and opens again after it.
        [Fact]
        public void SkinSwapUnlockedOnlyWithCooldown()
        {
            string output = HostRun.Run(
                "run Commando\nscene bazaar\nwait 1\ntarget\ninteract\nuntarget\ninteract\nshow hud\nwheel 1\ninteract\nshow body\n"
                + "interact\nwait 1.6\ninteract\n");
            string[] options = HostRun.Lines(After(output, "show hud"), "hud: RainCyclerOption");
            Assert.Equal(2, options.Length);
            Assert.Contains("title=\"Default\"", options[0]);
            Assert.Contains("title=\"Hornet\"", options[1]);
            Assert.DoesNotContain("Marine", output);
            Assert.Equal(new[] { "chat: <color=#EDA340>Commando</color>: Skin → Hornet" }, HostRun.Lines(output, "chat:"));
            Assert.Contains("skin: 1 Hornet", output);
            Assert.Equal(0, Count(output.Split("> untarget")[0], Open));
            Assert.Equal(0, Count(After(output, "show body").Split("> wait 1.6")[0], Open));
            Assert.Equal(1, Count(After(output, "wait 1.6"), Open));
        }

        // Job 10: choices come back on the next stage's body in the run; a new run starts clean.
        [Fact]
        public void SavedChoicesReappliedThenNewRunClean()
        {
            string output = HostRun.Run(
                "run Acrid\nscene bazaar\nwait 1\nkey 2\nwheel 1\ninteract\nkey 5\nwheel 1\ninteract\n"
                + "scene golemplains\nwait 1\nshow body\nrun Acrid\nscene golemplains\nwait 1\nshow body\n");
            Assert.Equal(new[] { "skill: Secondary = CrocoBite stock=1/1", "skill: Secondary = CrocoSpit stock=1/1" },
                HostRun.Lines(output, "skill: Secondary"));
            Assert.Equal(new[] { "skill: row passive = CrocoPassiveBlight stock=1/1", "skill: row passive = CrocoPassivePoison stock=1/1" },
                HostRun.Lines(output, "skill: row passive"));
        }

        // Stage words: trimmed, empty ones ignored, matched inside the scene name, so " plains , ,"
        // makes Titanic Plains peaceful and the Bazaar not.
        [Fact]
        public void PeacefulWordsTrimmedEmptyIgnored()
        {
            string dir = DirWith("Semi-arid Stages (Safe) =  plains , ,");
            string output = HostRun.Run(
                "run Commando\nscene golemplains\nwait 1\nkey 1\nwheel 1\ninteract\nscene bazaar\nwait 1\nkey 2\nwheel 1\ninteract\n", dir);
            Assert.Equal(new[]
            {
                "chat: <color=#EDA340>Commando</color>: Primary → Steady Shot",
                "chat: <color=#EDA340>Commando</color>: Secondary → Phase Blast (lands when the skill is ready)",
            }, HostRun.Lines(output, "chat:"));
        }

        // A locked variant is never offered: Commando's special (Frag Grenade locked) opens no list by
        // key or mouse, while the utility (Tactical Slide unlocked) does.
        [Fact]
        public void LockedVariantNeverOffered()
        {
            string output = HostRun.Run(
                "run Commando\nscene bazaar\nwait 1\nkey 4\nhold info\nhover skill3\nframes 2\nhover skill2\nframes 2\nshow hud\n");
            Assert.Equal(1, Count(output, Open));
            Assert.Contains("title=\"Tactical Slide\"", output);
            Assert.DoesNotContain("Frag Grenade", output);
        }
    }
}
