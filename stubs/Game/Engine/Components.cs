// Stand-in for the Unity engine (UnityEngine): only what RainCycler and the game stand-in call.
// Assets (sprites, textures, materials) and the plain built-in components.
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; protected set; }

        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            // Sizes below 1 are raised to 1, so no exception results; Unity rejects such sizes.
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (texture == null)
            {
                throw new ArgumentNullException(nameof(texture));
            }
            // The pivot argument is ignored and no pivot is kept. Unity's Sprite stores it and
            // reports it through its pivot property.
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public class Material : Object
    {
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public Camera worldCamera { get; set; }

        // The top-most canvas in the parent chain, this one when there is no other.
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                    {
                        top = c;
                    }
                }
                return top;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    // A pinhole camera looking down its forward axis; the screen is 1920 x 1080 pixels.
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = Screen.height / 2f;
            float halfW = Screen.width / 2f;
            float depth = Math.Abs(v.z) < 1e-6f ? 1e-6f : v.z;
            float perUnit = halfH / (depth * (float)Math.Tan(fieldOfView * Math.PI / 360.0));
            return new Vector3(halfW + v.x * perUnit, halfH + v.y * perUnit, v.z);
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }

        public bool detectCollisions { get; set; } = true;

        /// <summary>
        /// The velocity is only stored and nothing moves the body by it. Unity's physics step moves
        /// a non-kinematic body by its velocity.
        /// </summary>
        public Vector3 velocity { get; set; }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Animator : Behaviour
    {
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Transform rootBone { get; set; }
    }
}
