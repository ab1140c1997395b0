using UnityEngine;
using UnityEngine.UI;

namespace ValsaVan.UI
{
    /// <summary>
    /// A vertical scroll view of full-width rows, each stacked below the previous one. Callers
    /// fill a row with UiKit widgets using anchors inside the row.
    /// </summary>
    public sealed class ScrollList
    {
        const float Gap = 2f;        // canvas points between two rows

        /// <summary>The scroll view itself; hide or show the list through it.</summary>
        public RectTransform Root { get; private set; }
        RectTransform _content;
        float _height;               // where the next row starts, measured down from the top

        public static ScrollList Create(Transform parent, float x0, float y0, float x1, float y1)
        {
            ScrollList l = new ScrollList();
            l.Root = UiKit.Rect(parent, "Scroll List", x0, y0, x1, y1);
            // The faint back catches the mouse wheel between and below the rows.
            UiKit.Bg(l.Root, new Color(0f, 0f, 0f, 0.25f), true);
            RectTransform viewport = UiKit.Fill(l.Root, "Viewport");
            viewport.gameObject.AddComponent<RectMask2D>();
            // The content hangs from the top edge and grows downwards as rows are added.
            l._content = UiKit.Rect(viewport, "Content", 0f, 1f, 1f, 1f);
            l._content.pivot = new Vector2(0.5f, 1f);
            l._content.sizeDelta = Vector2.zero;

            ScrollRect sr = l.Root.gameObject.AddComponent<ScrollRect>();
            sr.viewport = viewport;
            sr.content = l._content;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 30f;
            return l;
        }

        /// <summary>Adds a full-width row of the given height in canvas points below the last one.</summary>
        public RectTransform AddRow(float height)
        {
            RectTransform row = UiKit.Rect(_content, "Row", 0f, 1f, 1f, 1f);
            row.pivot = new Vector2(0.5f, 1f);
            row.anchoredPosition = new Vector2(0f, -_height);
            row.sizeDelta = new Vector2(0f, height);
            _height += height + Gap;
            _content.sizeDelta = new Vector2(0f, _height);
            return row;
        }

        /// <summary>
        /// Removes every row. The scroll position is kept, so a list rebuilt after a click stays
        /// where the player was looking.
        /// </summary>
        public void Clear()
        {
            // The page may have been destroyed with the menu while a handler still holds the list.
            if (_content == null) return;
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                GameObject row = _content.GetChild(i).gameObject;
                // Destroy takes effect at the end of the frame; hiding the row removes it from
                // view at once.
                row.SetActive(false);
                Object.Destroy(row);
            }
            _height = 0f;
            _content.sizeDelta = Vector2.zero;
        }
    }
}
