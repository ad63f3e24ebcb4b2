// Stand-in for the Risk of Options plug-in (com.rune580.riskofoptions): the settings page that
// other plug-ins fill. Only what RainCycler looks up by name, and what the host lists and sets.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "1.0.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin
    {
    }

    public static class ModSettingsManager
    {
        // The page, in the order the options were added.
        public static readonly List<BaseOption> Options = new List<BaseOption>();
        public static string ModDescription = "";

        public static void AddOption(BaseOption option)
        {
            Options.Add(option);
        }

        public static void SetModDescription(string description)
        {
            ModDescription = description;
        }
    }
}

namespace RiskOfOptions.Options
{
    // One control on the page, bound to a setting: what it shows and what it writes go through
    // the setting itself.
    public abstract class BaseOption
    {
        public readonly ConfigEntryBase Entry;

        protected BaseOption(ConfigEntryBase entry)
        {
            Entry = entry;
        }

        public abstract string Kind { get; }

        public string Value
        {
            get { return Entry.GetSerializedValue(); }
        }

        public void SetValue(string text)
        {
            Entry.SetSerializedValue(text);
        }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry, bool restartRequired = false) : base(configEntry) { }
        public override string Kind { get { return "checkbox"; } }
    }

    public class StringInputFieldOption : BaseOption
    {
        public StringInputFieldOption(ConfigEntry<string> configEntry, bool restartRequired = false) : base(configEntry) { }
        public override string Kind { get { return "text"; } }
    }

    public class FloatFieldOption : BaseOption
    {
        public FloatFieldOption(ConfigEntry<float> configEntry, bool restartRequired = false) : base(configEntry) { }
        public override string Kind { get { return "number"; } }
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry, bool restartRequired = false) : base(configEntry) { }
        public override string Kind { get { return "keybind"; } }
    }
}
