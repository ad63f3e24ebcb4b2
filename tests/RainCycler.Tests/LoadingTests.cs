using Xunit;

namespace RainCycler.Tests
{
    public class LoadingTests
    {
        // Job 1: the host loads the plug-in; its settings file holds every section of Awake and
        // the item-count patch and the Heresy hook are installed.
        [Fact]
        public void LoadsWithEverySectionAndBothPatches()
        {
            string dir = HostRun.NewDir();
            string output = HostRun.Run("frames 2\n", dir);
            Assert.Contains("Item count patch installed on 2 methods", output);
            Assert.Contains("Heresy hook installed", output);
            string config = HostRun.Config(dir);
            foreach (string section in new[] { "SkillCycler - UI", "SkillCycler - Input", "SkillCycler - Rules", "SkillCycler - Modules", "Priviza - Modules", "SkillCycler - Keybinds", "Setup" })
            {
                Assert.Contains("[" + section + "]", config);
            }
        }
    }
}
