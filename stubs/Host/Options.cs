// The Risk of Options page as the player sees it, when that plug-in is loaded.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using RiskOfOptions;
using RiskOfOptions.Options;

namespace Host
{
    internal static class Options
    {
        private static bool Loaded
        {
            get { return AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "RiskOfOptions"); }
        }

        public static void List()
        {
            if (!Loaded)
            {
                Console.WriteLine("options: Risk of Options is not loaded");
                return;
            }
            ListLoaded();
        }

        public static void Set(int index, string value)
        {
            if (!Loaded) throw new InvalidOperationException("Risk of Options is not loaded");
            SetLoaded(index, value);
        }

        // Kept apart so the plug-in's assembly is only touched once it is loaded.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ListLoaded()
        {
            Console.WriteLine("options: " + ModSettingsManager.ModDescription);
            for (int i = 0; i < ModSettingsManager.Options.Count; i++)
            {
                BaseOption o = ModSettingsManager.Options[i];
                Console.WriteLine("  [" + i + "] " + o.Kind + " [" + o.Entry.Definition.Section + "] " + o.Entry.Definition.Key + " = " + o.Value);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetLoaded(int index, string value)
        {
            BaseOption o = ModSettingsManager.Options[index];
            o.SetValue(value);
            Console.WriteLine("option: [" + o.Entry.Definition.Section + "] " + o.Entry.Definition.Key + " = " + o.Value);
        }
    }
}
