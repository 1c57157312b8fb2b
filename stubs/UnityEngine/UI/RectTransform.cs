// Stand-in for Unity's UnityEngine.RectTransform (see README): a Transform with anchors, pivot and size. The
// rect comes from the parent RectTransform's rect (a root canvas in screen space spans the Screen), and
// anchoredPosition is kept in localPosition (pivot relative to the anchor reference point), so moving the
// transform moves the anchored position too.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f);

        static Vector2 Scale(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x * b.x, a.y * b.y);
        }

        /// <summary>The parent's rect (in the parent's local space); a screen-space root canvas spans the Screen.</summary>
        Rect ParentRect
        {
            get
            {
                if (parent is RectTransform p)
                {
                    return p.rect;
                }
                return new Rect(0f, 0f, 0f, 0f);
            }
        }

        bool IsScreenRoot
        {
            get
            {
                if (parent is RectTransform) return false;
                Canvas c = GetComponent<Canvas>();
                return c != null && c.renderMode != RenderMode.WorldSpace;
            }
        }

        /// <summary>Where anchoredPosition is measured from, in the parent's local space.</summary>
        Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                var anchor = new Vector2(Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
                return new Vector2(pr.x + pr.width * anchor.x, pr.y + pr.height * anchor.y);
            }
        }

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set
            {
                Vector2 keep = anchoredPosition;
                m_AnchorMin = value;
                anchoredPosition = keep;
            }
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set
            {
                Vector2 keep = anchoredPosition;
                m_AnchorMax = value;
                anchoredPosition = keep;
            }
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set
            {
                Vector2 keep = anchoredPosition;
                m_Pivot = value;
                anchoredPosition = keep;
            }
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => m_SizeDelta = value;
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Vector3 lp = localPosition;
                Vector2 r = AnchorReference;
                return new Vector2(lp.x - r.x, lp.y - r.y);
            }
            set
            {
                Vector2 r = AnchorReference;
                localPosition = new Vector3(value.x + r.x, value.y + r.y, localPosition.z);
            }
        }

        public Vector3 anchoredPosition3D
        {
            get
            {
                Vector2 a = anchoredPosition;
                return new Vector3(a.x, a.y, localPosition.z);
            }
            set
            {
                anchoredPosition = new Vector2(value.x, value.y);
                Vector3 lp = localPosition;
                localPosition = new Vector3(lp.x, lp.y, value.z);
            }
        }

        /// <summary>Size and position relative to the pivot, in local space.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size;
                if (IsScreenRoot)
                {
                    Canvas c = GetComponent<Canvas>();
                    float scale = c != null && c.scaleFactor > 0f ? c.scaleFactor : 1f;
                    size = new Vector2(Screen.width / scale, Screen.height / scale);
                }
                else
                {
                    Rect pr = ParentRect;
                    size = new Vector2(pr.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                        pr.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
                }
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - (anchoredPosition - Scale(m_SizeDelta, m_Pivot));
                m_SizeDelta -= offset;
                anchoredPosition += Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - (anchoredPosition + Scale(m_SizeDelta, Vector2.one - m_Pivot));
                m_SizeDelta += offset;
                anchoredPosition += Scale(offset, m_Pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Rect pr = ParentRect;
            float parentSize = i == 0 ? pr.width : pr.height;
            float anchorSpan = i == 0 ? m_AnchorMax.x - m_AnchorMin.x : m_AnchorMax.y - m_AnchorMin.y;
            Vector2 sd = m_SizeDelta;
            if (i == 0) sd.x = size - parentSize * anchorSpan; else sd.y = size - parentSize * anchorSpan;
            m_SizeDelta = sd;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchorValue = end ? 1f : 0f;
            Vector2 aMin = m_AnchorMin, aMax = m_AnchorMax, sd = m_SizeDelta, ap = anchoredPosition;
            if (axis == 0) { aMin.x = anchorValue; aMax.x = anchorValue; sd.x = size; }
            else { aMin.y = anchorValue; aMax.y = anchorValue; sd.y = size; }
            m_AnchorMin = aMin;
            m_AnchorMax = aMax;
            m_SizeDelta = sd;
            float p = axis == 0 ? m_Pivot.x : m_Pivot.y;
            float pos = end ? -inset - size * (1f - p) : inset + size * p;
            if (axis == 0) ap.x = pos; else ap.y = pos;
            anchoredPosition = ap;
        }

        /// <summary>Corners in local space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void ForceUpdateRectTransforms() { }
    }
}
