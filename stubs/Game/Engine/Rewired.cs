// Stand-in for the Rewired input library (Rewired): only what RainCycler and the game stand-in call.
// A player's actions come from the host (Press, Hold) or from the keyboard key bound to them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public enum ControllerType
    {
        Keyboard,
        Mouse,
        Joystick,
        Custom,
    }

    public sealed class ActionElementMap
    {
        internal ActionElementMap(string keyName)
        {
            elementIdentifierName = keyName;
        }

        public string elementIdentifierName { get; }
    }

    public class Player
    {
        private static readonly List<Player> players = new List<Player>();
        private readonly Dictionary<string, string> keys = new Dictionary<string, string>();
        private readonly HashSet<string> pressed = new HashSet<string>();
        private readonly HashSet<string> holds = new HashSet<string>();
        private readonly HashSet<string> heldBefore = new HashSet<string>();
        private readonly HashSet<string> held = new HashSet<string>();
        private readonly HashSet<string> down = new HashSet<string>();

        public Player()
        {
            keys["Interact"] = "E";
            keys["Info"] = "Tab";
            controllers = new ControllerHelper(this);
            players.Add(this);
        }

        public ControllerHelper controllers { get; }

        public bool GetButtonDown(string actionName) => down.Contains(actionName);

        public bool GetButton(string actionName) => held.Contains(actionName);

        // Host side: down and held during the next frame only.
        public void Press(string action)
        {
            pressed.Add(action);
        }

        // Host side: held from the next frame until released, down on its first frame.
        public void Hold(string action, bool isHeld)
        {
            if (isHeld)
            {
                holds.Add(action);
            }
            else
            {
                holds.Remove(action);
            }
        }

        // Host side: the keyboard key (by name, e.g. "F" or "Alpha1") the action is bound to.
        public void Bind(string action, string keyName)
        {
            keys[action] = keyName;
        }

        internal string KeyFor(string action) => keys.TryGetValue(action, out string key) ? key : null;

        private static bool TryKey(string keyName, out KeyCode key)
        {
            string n = keyName.Replace(" ", "");
            if (n.Length == 1 && char.IsDigit(n[0]))
            {
                n = "Alpha" + n;
            }
            return Enum.TryParse(n, true, out key);
        }

        internal static void BeginFrameAll()
        {
            foreach (Player p in players)
            {
                p.BeginFrame();
            }
        }

        internal static void EndFrameAll()
        {
            foreach (Player p in players)
            {
                p.down.Clear();
                p.held.Clear();
                p.held.UnionWith(p.holds);
            }
        }

        private void BeginFrame()
        {
            held.Clear();
            down.Clear();
            held.UnionWith(holds);
            foreach (string action in holds)
            {
                if (!heldBefore.Contains(action))
                {
                    down.Add(action);
                }
            }
            heldBefore.Clear();
            heldBefore.UnionWith(holds);
            held.UnionWith(pressed);
            down.UnionWith(pressed);
            pressed.Clear();
            // A pressed key triggers the action bound to it, as Rewired reads the keyboard.
            foreach (KeyValuePair<string, string> binding in keys)
            {
                if (TryKey(binding.Value, out KeyCode key) && Input.GetKeyDown(key))
                {
                    held.Add(binding.Key);
                    down.Add(binding.Key);
                }
            }
        }

        public sealed class ControllerHelper
        {
            internal ControllerHelper(Player player)
            {
                maps = new MapHelper(player);
            }

            public MapHelper maps { get; }

            public sealed class MapHelper
            {
                private readonly Player player;

                internal MapHelper(Player player)
                {
                    this.player = player;
                }

                // Only keyboard maps exist here.
                public ActionElementMap GetFirstElementMapWithAction(ControllerType controllerType, string actionName, bool skipDisabledMaps)
                {
                    string key = controllerType == ControllerType.Keyboard ? player.KeyFor(actionName) : null;
                    return key == null ? null : new ActionElementMap(key);
                }
            }
        }
    }
}
