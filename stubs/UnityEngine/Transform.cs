// Stand-in for the Unity engine, not the engine: transforms and UI rects. A RectTransform is laid out
// in screen pixels from its parent's rect; a root canvas covers the screen. Scale plays no part.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public virtual Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        /// <summary>Becomes the parent's last child; worldPositionStays keeps the world place.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?.Children.Remove(this);
            _parent = parent;
            _parent?.Children.Add(this);
            if (worldPositionStays)
            {
                SetPositionAndRotation(worldPosition, worldRotation);
            }
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent != null)
            {
                _parent.Children.Remove(this);
                _parent.Children.Insert(index, this);
            }
        }

        public void SetAsLastSibling() => SetSiblingIndex(_parent == null ? 0 : _parent.childCount - 1);

        /// <summary>Finds a descendant by a path of child names such as "a/b".</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current?.Children.FirstOrDefault(child => child.name == part);
            }
            return current;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>The lower-left corner's offset from the lower-left anchor; setting it moves that edge.</summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot);
            }
        }

        /// <summary>The upper-right corner's offset from the upper-right anchor; setting it moves that edge.</summary>
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += Vector2.Scale(shift, pivot);
            }
        }

        /// <summary>The rect around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Rect area = ScreenArea();
                return new Rect(-pivot.x * area.width, -pivot.y * area.height, area.width, area.height);
            }
        }

        /// <summary>The pivot's place on the screen, in pixels.</summary>
        public override Vector3 position
        {
            get
            {
                Rect area = ScreenArea();
                return new Vector3(area.x + pivot.x * area.width, area.y + pivot.y * area.height, 0f);
            }
        }

        /// <summary>Lower left, upper left, upper right, lower right, in screen pixels.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect area = ScreenArea();
            corners[0] = new Vector3(area.x, area.y, 0f);
            corners[1] = new Vector3(area.x, area.y + area.height, 0f);
            corners[2] = new Vector3(area.x + area.width, area.y + area.height, 0f);
            corners[3] = new Vector3(area.x + area.width, area.y, 0f);
        }

        private Rect ScreenArea()
        {
            RectTransform parentRect = parent as RectTransform;
            Rect outer = parentRect != null ? parentRect.ScreenArea() : new Rect(0f, 0f, Screen.width, Screen.height);
            if (parentRect == null && GetComponent<Canvas>() != null)
            {
                return outer;
            }

            Vector2 min = new Vector2(outer.x + anchorMin.x * outer.width, outer.y + anchorMin.y * outer.height);
            Vector2 max = new Vector2(outer.x + anchorMax.x * outer.width, outer.y + anchorMax.y * outer.height);
            Vector2 size = max - min + sizeDelta;
            Vector2 corner = min + Vector2.Scale(max - min, pivot) + anchoredPosition - Vector2.Scale(size, pivot);
            return new Rect(corner.x, corner.y, size.x, size.y);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>UI places are kept in screen pixels, so the point is already on the screen.</summary>
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint) => worldPoint;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }
}
