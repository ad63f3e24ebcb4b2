// The program's start: a plain stand-in for the game executable and the BepInEx loader. It loads
// the plug-ins as the loader does, then plays the game's part from a command script and prints
// what the game shows (log, chat, sounds, dialogs, and the views asked for with `show`).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    internal static class Program
    {
        private static readonly List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();

        private static int Main(string[] args)
        {
            List<string> with = new List<string>();
            string dir = Path.Combine(Directory.GetCurrentDirectory(), "run");
            string script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--with" && i + 1 < args.Length) with.Add(args[++i]);
                else if (args[i] == "--dir" && i + 1 < args.Length) dir = args[++i];
                else script = args[i];
            }
            StandIn.Output += Console.WriteLine;
            Paths.ConfigPath = Path.Combine(dir, "config");
            Directory.CreateDirectory(Paths.ConfigPath);

            // Soft dependencies load first, as the loader orders plug-ins by their dependencies;
            // the game then boots into the title screen.
            List<Assembly> assemblies = with.Select(name => Assembly.Load(name)).ToList();
            assemblies.Add(typeof(RainCycler.RainCyclerPlugin).Assembly);
            // Plug-ins load only in the order given: each --with assembly as listed, then
            // RainCycler. BepInDependency attributes are never read, whereas BepInEx's chainloader
            // sorts plug-ins by them and skips a plug-in whose hard dependency is missing.
            foreach (Assembly assembly in assemblies) Load(assembly);
            StandIn.Frame();
            StandInGame.Boot();
            StandIn.Frame();

            TextReader input = script == null ? Console.In : new StreamReader(script);
            string line;
            int number = 0;
            while ((line = input.ReadLine()) != null)
            {
                number++;
                int hash = line.IndexOf('#');
                string text = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
                if (text.Length == 0) continue;
                Console.WriteLine("> " + text);
                try
                {
                    if (!Run(text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)))
                    {
                        Console.WriteLine("unknown command at line " + number + ": " + text);
                        return 2;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("error at line " + number + ": " + e.Message);
                    return 1;
                }
            }
            return 0;
        }

        private static void Load(Assembly assembly)
        {
            foreach (System.Type type in assembly.GetTypes())
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                // BepInProcess and BepInIncompatibility attributes are not checked here, unlike
                // BepInEx's chainloader, which skips plug-ins that are meant for another process
                // or that clash with one already present.
                if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                PluginInfo info = new PluginInfo();
                // A second plug-in with the same GUID replaces the first one's entry here, while
                // BepInEx's chainloader loads only one of them. The info holds nothing but the
                // instance.
                Chainloader.PluginInfos[meta.GUID] = info;
                // Each plug-in gets its own GameObject named after its GUID, whereas BepInEx adds
                // every plug-in as a component of one shared manager object.
                GameObject holder = new GameObject(meta.GUID);
                info.Instance = (BaseUnityPlugin)holder.AddComponent(type);
                plugins.Add(info.Instance);
                Console.WriteLine("[Info   :   BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
            }
        }

        private static float Number(string[] words, int index, float fallback)
        {
            return words.Length > index ? float.Parse(words[index], CultureInfo.InvariantCulture) : fallback;
        }

        // One command; false when it is not known.
        private static bool Run(string[] w)
        {
            string arg = w.Length > 1 ? w[1] : "";
            switch (w[0])
            {
                case "scene": StandInGame.LoadScene(arg); break;
                case "run": StandInGame.StartRun(arg); break;
                case "wait": StandIn.Wait(Number(w, 1, 1f)); return true;
                case "frames": StandIn.Frames((int)Number(w, 1, 1f)); return true;
                case "key": StandIn.PressKey(KeyOf(arg)); break;
                case "interact": StandInGame.User.inputPlayer.Press("Interact"); break;
                case "hold": StandInGame.User.inputPlayer.Hold(Action(arg), true); break;
                case "release": StandInGame.User.inputPlayer.Hold(Action(arg), false); break;
                case "bind": StandInGame.User.inputPlayer.Bind(Action(arg), w[2]); break;
                case "mouse": StandIn.MousePosition = new Vector3(Number(w, 1, 0f), Number(w, 2, 0f), 0f); break;
                case "hover": Hover(arg); break;
                case "wheel": StandIn.Scroll(Number(w, 1, 1f)); break;
                case "click": StandIn.Click(); break;
                case "give": StandInGame.Give(arg, (int)Number(w, 2, 1f)); break;
                case "take": StandInGame.Take(arg, (int)Number(w, 2, 1f)); break;
                case "buff": StandInGame.Buff(arg, Number(w, 2, 0f)); break;
                case "unbuff": StandInGame.Unbuff(arg); break;
                case "damage": StandInGame.Damage(Number(w, 1, 10f)); break;
                case "equip": StandInGame.Equip(arg); break;
                case "use": StandInGame.Use((int)Number(w, 1, 0f)); break;
                case "jump": StandInGame.Jump(); break;
                case "target": StandInGame.Target(true); break;
                case "untarget": StandInGame.Target(false); break;
                case "type": StandInGame.Type(true); break;
                case "untype": StandInGame.Type(false); break;
                case "pause": Time.timeScale = 0f; break;
                case "unpause": Time.timeScale = 1f; break;
                case "cleanse": StandInGame.Cleanse(); break;
                case "lobby": StandInGame.Lobby(arg); break;
                case "dialog": ShowDialogs(); return true;
                case "choose": Choose((int)Number(w, 1, 0f)); break;
                case "options": Options.List(); return true;
                case "option": Options.Set((int)Number(w, 1, 0f), string.Join(" ", w.Skip(2))); break;
                case "show": return Show(arg);
                default: return false;
            }
            // The game goes on for a frame, so what the command did is seen by the plug-in.
            StandIn.Frame();
            return true;
        }

        private static string Action(string name)
        {
            return name == "info" ? "Info" : name == "interact" ? "Interact" : name;
        }

        // A key by its Unity name; a lone digit is the number row's key.
        private static KeyCode KeyOf(string name)
        {
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        }

        private static Rect ScreenRect(RectTransform rt)
        {
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c);
            return Rect.MinMaxRect(c.Min(p => p.x), c.Min(p => p.y), c.Max(p => p.x), c.Max(p => p.y));
        }

        // The HUD objects RainCycler added, in hierarchy order.
        private static List<Transform> Added()
        {
            List<Transform> found = new List<Transform>();
            if (!StandInGame.Hud) return found;
            foreach (Transform t in StandInGame.Hud.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith("RainCycler") || t.name == "PassiveSkillIcon") found.Add(t);
            }
            return found;
        }

        // Moves the mouse onto a HUD element: skill0-3, passive0.., skin, option0..
        private static void Hover(string element)
        {
            RectTransform target = null;
            string kind = element.TrimEnd("0123456789".ToCharArray());
            int index = kind.Length < element.Length ? int.Parse(element.Substring(kind.Length)) : 0;
            if (kind == "skill")
            {
                target = (RectTransform)StandInGame.Hud.skillIcons[index].transform;
            }
            else
            {
                string name = kind == "passive" ? "PassiveSkillIcon" : kind == "skin" ? "RainCyclerSkin" : "RainCyclerOption";
                List<Transform> shown = Added().Where(t => t.name == name && t.gameObject.activeInHierarchy).ToList();
                if (index >= shown.Count) throw new ArgumentException("no " + element + " on the HUD");
                target = (RectTransform)shown[index];
            }
            Rect r = ScreenRect(target);
            StandIn.MousePosition = new Vector3(r.center.x, r.center.y, 0f);
        }

        private static void ShowDialogs()
        {
            foreach (SimpleDialogBox box in StandInGame.Dialogs)
            {
                Console.WriteLine("dialog: " + box.headerToken.token);
                Console.WriteLine(box.descriptionToken.token);
                for (int i = 0; i < box.buttons.Count; i++) Console.WriteLine("  [" + i + "] " + box.buttons[i].token);
            }
        }

        private static void Choose(int index)
        {
            SimpleDialogBox box = StandInGame.Dialogs.LastOrDefault();
            if (!box) throw new InvalidOperationException("no dialog is open");
            Console.WriteLine("choose: " + box.buttons[index].token);
            box.Press(index);
        }

        private static bool Show(string what)
        {
            switch (what)
            {
                case "hud": ShowHud(); return true;
                case "body": ShowBody(); return true;
                case "bones": ShowBones(); return true;
                case "config": ShowConfig(); return true;
                default: return false;
            }
        }

        private static string F(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static void ShowHud()
        {
            foreach (Transform t in Added())
            {
                string line = "hud: " + t.name + " active=" + t.gameObject.activeInHierarchy;
                if (t is RectTransform rt)
                {
                    Rect r = ScreenRect(rt);
                    line += " rect=(" + F(r.xMin) + "," + F(r.yMin) + " " + F(r.width) + "x" + F(r.height) + ")";
                }
                TMP_Text text = t.GetComponentInChildren<TMP_Text>(true);
                if (text && !string.IsNullOrEmpty(text.text)) line += " text=\"" + text.text.Replace("\n", " / ") + "\" alpha=" + F(text.color.a);
                // Its other shown texts (a stage card's subtitle), by name.
                foreach (TMP_Text more in t.GetComponentsInChildren<TMP_Text>()) if (more != text && more.transform.parent == t && !string.IsNullOrEmpty(more.text)) line += " " + more.name + "=\"" + more.text + "\" alpha=" + F(more.color.a);
                Image image = t.GetComponent<Image>();
                TooltipProvider tip = t.GetComponentInChildren<TooltipProvider>(true);
                if (tip)
                {
                    // An icon copy: its art is the copied skill icon's IconImage.
                    Image art = t.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.name == "IconImage") ?? image;
                    if (art && art.sprite) line += " sprite=" + art.sprite.name;
                    line += " title=\"" + tip.titleText + "\" body=\"" + tip.bodyText.Replace("\n", " / ") + "\"";
                }
                else if (image)
                {
                    line += " alpha=" + F(image.color.a) + (image.sprite ? " sprite=" + image.sprite.name : "");
                }
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group) line += " group=" + F(group.alpha);
                if (text && !string.IsNullOrEmpty(text.text)) line += " color=" + text.color;
                Console.WriteLine(line);
            }
        }

        private static void ShowBody()
        {
            CharacterBody body = StandInGame.Body;
            if (!body)
            {
                Console.WriteLine("body: none");
                return;
            }
            HealthComponent hc = body.healthComponent;
            Console.WriteLine("body: " + body.name + " health=" + F(hc.health) + " alive=" + hc.alive);
            // Pending changes as the plug-in holds them (Swapper is the plug-in's own).
            MethodInfo pendingFor = typeof(RainCycler.RainCyclerPlugin).Assembly.GetType("RainCycler.Swapper")
                ?.GetMethod("PendingFor", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (GenericSkill skill in body.GetComponents<GenericSkill>())
            {
                SkillSlot slot = body.skillLocator.FindSkillSlot(skill);
                string line = "skill: " + (slot == SkillSlot.None ? "row " + skill.skillName : slot.ToString())
                    + " = " + (skill.skillDef ? skill.skillDef.skillName : "none") + " stock=" + skill.stock + "/" + skill.maxStock;
                object pending = pendingFor?.Invoke(null, new object[] { skill });
                if (pending is RoR2.Skills.SkillDef def && def) line += " pending=" + def.skillName;
                Console.WriteLine(line);
            }
            ModelSkinController skins = body.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            if (skins) Console.WriteLine("skin: " + skins.currentSkinIndex + " " + Language.GetString(skins.skins[skins.currentSkinIndex].nameToken));
            Console.WriteLine("buffs: " + string.Join(", ", body.GetActiveBuffs().Select(b => BuffCatalog.GetBuffDef(b).name + (body.GetBuffCount(b) > 1 ? " x" + body.GetBuffCount(b) : ""))));
            Console.WriteLine("items: " + InventoryUi.Items(body.inventory));
            EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(body.inventory.GetEquipmentIndex());
            Console.WriteLine("equipment: " + (equipment ? equipment.name : "none"));
            Animator animator = body.modelLocator.modelTransform.GetComponentInChildren<Animator>();
            Console.WriteLine("fallen: " + (animator && !animator.enabled));
            // Other bodies (summons such as the Healing Core).
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList.Where(b => b && b != body))
            {
                EquipmentDef eq = other.inventory ? EquipmentCatalog.GetEquipmentDef(other.inventory.GetEquipmentIndex()) : null;
                Console.WriteLine("other: " + other.name + " health=" + F(other.healthComponent.health) + " equipment=" + (eq ? eq.name : "none")
                    + " buffs=" + string.Join(",", other.GetActiveBuffs().Select(b => BuffCatalog.GetBuffDef(b).name)));
            }
        }

        // The game's inventory display: asked from a type named like it, so RainCycler's item-count
        // fix gives it the true count, as it does for the game's own inventory UI.
        private static class InventoryUi
        {
            public static string Items(Inventory inventory)
            {
                List<string> items = new List<string>();
                for (int i = 0; i < ItemCatalog.itemCount; i++)
                {
                    int n = inventory.GetItemCount((ItemIndex)i);
                    if (n > 0) items.Add(ItemCatalog.GetItemDef((ItemIndex)i).name + " x" + n);
                }
                return string.Join(", ", items);
            }
        }

        private static void ShowBones()
        {
            UnityEngine.Object[] bones = UnityEngine.Object.FindObjectsOfType(typeof(DynamicBone));
            if (bones.Length == 0) Console.WriteLine("bones: none");
            foreach (DynamicBone bone in bones)
            {
                Transform owner = bone.transform;
                while (owner.parent) owner = owner.parent;
                Console.WriteLine("bone: " + owner.name + "/" + bone.name + " weight=" + F(bone.GetWeight()));
            }
        }

        private static void ShowConfig()
        {
            foreach (BaseUnityPlugin plugin in plugins)
            {
                Console.WriteLine("config: " + Path.GetFileName(plugin.Config.ConfigFilePath));
                foreach (ConfigDefinition key in plugin.Config.Keys)
                {
                    Console.WriteLine("  [" + key.Section + "] " + key.Key + " = " + plugin.Config[key].GetSerializedValue());
                }
            }
        }
    }
}
