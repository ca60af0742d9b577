// Stand-in for Unity's Transform and RectTransform: the hierarchy, local and world placement
// through every parent, and the UI rectangle that anchors, pivot and size give.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        // The scene's root objects in the order they were made; the frame loop walks them.
        [NonSerialized] internal static readonly List<Transform> Roots = new List<Transform>();
        [NonSerialized] private Transform parentT;
        [NonSerialized] private readonly List<Transform> children = new List<Transform>();
        private Vector3 position3;
        private Quaternion rotationQ = Quaternion.identity;
        private Vector3 scale3 = Vector3.one;

        public virtual Vector3 localPosition { get => position3; set => position3 = value; }
        public Quaternion localRotation { get => rotationQ; set => rotationQ = value; }
        public Vector3 localScale { get => scale3; set => scale3 = value; }
        public Transform parent { get => parentT; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Loops here walk a copy of the children taken when they start, so a child added or
        /// removed during the loop changes nothing; Unity's enumerator reads the live children by
        /// index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public Transform root => parentT == null ? this : parentT.root;

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 p)
        {
            var inParent = localRotation * Vector3.Scale(p, localScale) + localPosition;
            return parentT == null ? inParent : parentT.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = parentT == null ? p : parentT.InverseTransformPoint(p);
            var q = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            if (parentT != null)
            {
                parentT.children.Remove(this);
            }
            else
            {
                Roots.Remove(this);
            }

            parentT = newParent;
            if (newParent != null)
            {
                newParent.children.Add(this);
            }
            else
            {
                Roots.Add(this);
            }

            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = newParent != null ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }

            Activated();
        }

        public void SetAsLastSibling()
        {
            var list = parentT != null ? parentT.children : Roots;
            list.Remove(this);
            list.Add(this);
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t?.children.Find(c => c.name == part);
            }

            return t;
        }

        // Awake runs for behaviours whose objects have just become active.
        internal void Activated()
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            foreach (var b in gameObject.GetComponentsInChildren<MonoBehaviour>())
            {
                b.Awaken();
            }
        }
    }

    public class RectTransform : Transform
    {
        private float z;
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect();

        // The anchors' reference point in the parent's rect: between the anchors, by the pivot.
        private Vector2 AnchorPoint
        {
            get
            {
                var pr = ParentRect;
                var a = anchorMin + (anchorMax - anchorMin) * pivot;
                return new Vector2(pr.x + pr.width * a.x, pr.y + pr.height * a.y);
            }
        }

        public override Vector3 localPosition
        {
            get => new Vector3(AnchorPoint.x + anchoredPosition.x, AnchorPoint.y + anchoredPosition.y, z);
            set
            {
                anchoredPosition = (Vector2)value - AnchorPoint;
                z = value.z;
            }
        }

        public Rect rect
        {
            get
            {
                var size = sizeDelta + ParentRect.size * (anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
