// Stand-in for the engine's RectTransform: the layout values UI code sets are kept and read back.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        // Its place within its parent: setting it moves the transform there.
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector2 sizeDelta { get; set; }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        // The corners' offsets from their anchors, kept in step with sizeDelta and anchoredPosition.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
            }
        }

        // Its own rectangle: the size it is given, plus the stretch of its anchors over its parent's.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parent is RectTransform above)
                {
                    size += Vector2.Scale(anchorMax - anchorMin, above.rect.size);
                }
                return new Rect(-Vector2.Scale(size, pivot), size);
            }
        }

        // The place within the parent is the transform's own, which Instantiate copies.
        internal void CopyRect(RectTransform other)
        {
            sizeDelta = other.sizeDelta;
            anchorMin = other.anchorMin;
            anchorMax = other.anchorMax;
            pivot = other.pivot;
        }
    }
}
