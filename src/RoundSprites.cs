using System.Collections.Generic;
using UnityEngine;

namespace RainCycler
{
    /// <summary>
    /// The round art of the extra HUD pieces: disc backs, rings, the cursor outline, the glow
    /// spiral and the padlocks. The art is missing from the project, so each one is a blank
    /// placeholder sprite made once in code and named after its member; real art can replace
    /// Make without touching the callers.
    /// </summary>
    internal static class RoundSprites
    {
        private const int Size = 64;
        private static readonly Dictionary<string, Sprite> made = new Dictionary<string, Sprite>();

        public static Sprite Disc { get { return Make("Disc"); } }
        public static Sprite Ring { get { return Make("Ring"); } }
        public static Sprite Outline { get { return Make("Outline"); } }
        public static Sprite Glow { get { return Make("Glow"); } }
        public static Sprite SkinSpiral { get { return Make("SkinSpiral"); } }
        public static Sprite LockClosed { get { return Make("LockClosed"); } }
        public static Sprite LockOpen { get { return Make("LockOpen"); } }

        private static Sprite Make(string name)
        {
            // Made once and shared; a sprite destroyed with a scene is made again.
            Sprite sprite;
            if (made.TryGetValue(name, out sprite) && sprite) return sprite;
            Texture2D texture = new Texture2D(Size, Size);
            sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            made[name] = sprite;
            return sprite;
        }
    }
}
