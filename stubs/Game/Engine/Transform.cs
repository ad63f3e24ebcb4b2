// Stand-in for the Unity engine (UnityEngine): only what RainCycler and the game stand-in call.
// The transform hierarchy with real TRS maths, and RectTransform with Unity's anchor relations.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPos = Vector3.zero;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        public Transform parent
        {
            get { return parentT; }
            set { SetParent(value, true); }
        }

        public virtual Vector3 localPosition
        {
            get { return localPos; }
            set { localPos = value; }
        }

        public Quaternion localRotation
        {
            get { return localRot; }
            set { localRot = value; }
        }

        public Vector3 localScale
        {
            get { return localScl; }
            set { localScl = value; }
        }

        public Vector3 localEulerAngles
        {
            get { return localRot.eulerAngles; }
            set { localRot = Quaternion.Euler(value); }
        }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set { localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentT == null ? localRot : parentT.rotation * localRot; }
            set { localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        // Scale along the chain, ignoring the skew rotations would add (as Unity's lossyScale).
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);

        public int childCount => children.Count;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRot * Vector3.Scale(localScl, point);
            return parentT == null ? inParent : parentT.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 v = parentT == null ? point : parentT.InverseTransformPoint(point);
            v = Quaternion.Inverse(localRot) * (v - localPosition);
            return new Vector3(Divide(v.x, localScl.x), Divide(v.y, localScl.y), Divide(v.z, localScl.z));
        }

        private static float Divide(float v, float s) => s == 0f ? 0f : v / s;

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            if (parent == this || (parent != null && parent.IsChildOf(this)))
            {
                StandIn.Print("[Error  : Unity] Cannot parent " + name + " under itself or its child.");
                return;
            }
            if (ReferenceEquals(parent, parentT))
            {
                return;
            }
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            Siblings.Remove(this);
            parentT = parent;
            Siblings.Add(this);
            if (worldPositionStays)
            {
                rotation = worldRot;
                Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
                localScl = new Vector3(Divide(worldScale.x, ps.x), Divide(worldScale.y, ps.y), Divide(worldScale.z, ps.z));
                position = worldPos;
            }
            Engine.HierarchyActiveChanged(gameObject, wasActive);
        }

        // The list this transform's siblings live in: the parent's children or the scene roots.
        private List<Transform> Siblings => parentT != null ? parentT.children : Engine.roots;

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentT)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        // Direct children by name; "a/b" walks down the path.
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public int GetSiblingIndex() => Siblings.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            List<Transform> list = Siblings;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(Siblings.Count);
        }

        internal virtual void CopyGeometry(Transform from)
        {
            localPos = from.localPos;
            localRot = from.localRot;
            localScl = from.localScl;
        }

        // AddComponent<RectTransform> on a plain object: the new transform takes this one's place.
        internal void TakeOver(Transform old)
        {
            parentT = old.parentT;
            localPosition = old.localPos;
            localRot = old.localRot;
            localScl = old.localScl;
            List<Transform> list = old.Siblings;
            list[list.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform child in children)
            {
                child.parentT = this;
            }
            old.children.Clear();
            old.destroyed = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        // The anchored position is the stored state; localPosition follows from the parent's rect.
        private Vector2 aMin = new Vector2(0.5f, 0.5f);
        private Vector2 aMax = new Vector2(0.5f, 0.5f);
        private Vector2 piv = new Vector2(0.5f, 0.5f);
        private Vector2 delta = new Vector2(100f, 100f);
        private Vector2 anchored = Vector2.zero;

        public Vector2 anchorMin
        {
            get { return aMin; }
            set { aMin = value; }
        }

        public Vector2 anchorMax
        {
            get { return aMax; }
            set { aMax = value; }
        }

        public Vector2 pivot
        {
            get { return piv; }
            set { piv = value; }
        }

        public Vector2 sizeDelta
        {
            get { return delta; }
            set { delta = value; }
        }

        public Vector2 anchoredPosition
        {
            get { return anchored; }
            set { anchored = value; }
        }

        public Vector2 offsetMin
        {
            get { return anchored - Vector2.Scale(delta, piv); }
            set
            {
                Vector2 change = value - offsetMin;
                delta -= change;
                anchored += Vector2.Scale(change, Vector2.one - piv);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchored + Vector2.Scale(delta, Vector2.one - piv); }
            set
            {
                Vector2 change = value - offsetMax;
                delta += change;
                anchored += Vector2.Scale(change, piv);
            }
        }

        // The parent's rect in the parent's space; a zero rect when the parent has no rect.
        private Rect ParentRect => parentT is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        // Where anchoredPosition is measured from, in the parent's space.
        private Vector2 Reference
        {
            get
            {
                Rect p = ParentRect;
                return p.min + Vector2.Scale(p.size, aMin + Vector2.Scale(aMax - aMin, piv));
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(aMax - aMin, ParentRect.size) + delta;
                return new Rect(-piv.x * size.x, -piv.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 p = Reference + anchored;
                return new Vector3(p.x, p.y, localPos.z);
            }
            set
            {
                anchored = (Vector2)value - Reference;
                localPos = new Vector3(0f, 0f, value.z);
            }
        }

        // Bottom left, top left, top right, bottom right, as Unity orders them.
        public void GetLocalCorners(Vector3[] corners)
        {
            // An array shorter than four throws here; Unity logs an error and returns instead.
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++)
            {
                corners[i] = TransformPoint(corners[i]);
            }
        }

        internal override void CopyGeometry(Transform from)
        {
            base.CopyGeometry(from);
            if (from is RectTransform r)
            {
                aMin = r.aMin;
                aMax = r.aMax;
                piv = r.piv;
                delta = r.delta;
                anchored = r.anchored;
            }
        }
    }
}
