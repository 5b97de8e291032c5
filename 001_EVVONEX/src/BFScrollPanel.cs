using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A scrolling list of rows made from one row prefab, one row per data entry. SetupObjects hands
/// it the data; the owner's SetupObjectFunction fills row i from entry i. Rows are kept and reused
/// when the data changes, so SetupObjectFunction must set every part of a row it touches. Optional
/// categories put a header row (BFScrollPanelCategory) in front of the entry at their Index.
/// The prefab sets the scroll rect, the content the rows go under and the row prefabs; the
/// content's layout group lays the rows out in sibling order.
/// </summary>
public class BFScrollPanel : MonoBehaviour
{
    /// <summary>
    /// A header shown in front of the entry at Index. Current and Max show as "Current/Max" (or just
    /// Current when Max is -1) and are hidden when both are -1; Callback runs when the header is
    /// clicked.
    /// </summary>
    public class Category
    {
        public int Index;
        public string Name = string.Empty;
        public int Current = -1;
        public int Max = -1;
        public Action Callback;
    }

    public ScrollRect ScrollRect;
    /// <summary>
    /// Parent of the rows; the scroll rect's content when not set.
    /// </summary>
    public RectTransform Content;
    public GameObject ItemPrefab;
    /// <summary>
    /// Header row for categories; without it categories are not shown.
    /// </summary>
    public GameObject CategoryPrefab;

    /// <summary>
    /// Fills a row: gets the entry's index and the row's transform.
    /// </summary>
    public Action<int, Transform> SetupObjectFunction;

    /// <summary>
    /// Runs whenever the list is scrolled, by the player or by the panel.
    /// </summary>
    public Action ActionToPerformOnUpdateScroll;

    /// <summary>
    /// The entries the rows show, as handed to SetupObjects.
    /// </summary>
    protected IList _data;
    protected List<Category> _categories;

    private readonly List<GameObject> mRows = new List<GameObject>();
    private readonly List<GameObject> mHeaders = new List<GameObject>();
    private bool mListening;

    protected virtual void Start()
    {
        FindParts();
        if (ScrollRect != null && !mListening)
        {
            mListening = true;
            ScrollRect.onValueChanged.AddListener(OnScrollChanged);
        }

        // Data handed over before Start is shown with the function set by now.
        if (_data != null)
        {
            Refresh(false);
        }
    }

    private void FindParts()
    {
        if (ScrollRect == null)
        {
            ScrollRect = GetComponent<ScrollRect>();
        }
        if (Content == null && ScrollRect != null)
        {
            Content = ScrollRect.content;
        }
    }

    private void OnScrollChanged(Vector2 position)
    {
        if (ActionToPerformOnUpdateScroll != null)
        {
            ActionToPerformOnUpdateScroll();
        }
    }

    /// <summary>
    /// Shows the given entries, with a header for each category (null for none), and scrolls to
    /// the top.
    /// </summary>
    public void SetupObjects<T>(List<T> objects, List<Category> categories = null)
    {
        _data = objects;
        _categories = categories;
        Refresh(true);
    }

    /// <summary>
    /// Brings the rows up to date with the data (which may have grown or shrunk) and fills every
    /// row again. The scroll position is kept unless scrollToTop is set.
    /// </summary>
    public void Refresh(bool scrollToTop = false)
    {
        FindParts();

        int count = _data != null ? _data.Count : 0;
        BuildRows(count);
        BuildHeaders(count);
        OrderRows(count);

        if (SetupObjectFunction != null)
        {
            for (int i = 0; i < count; i++)
            {
                SetupObjectFunction(i, mRows[i].transform);
            }
        }

        if (scrollToTop)
        {
            ScrollToIndex(0, count);
        }
    }

    /// <summary>
    /// The rows that show an entry, in entry order.
    /// </summary>
    public List<GameObject> GetChildren()
    {
        int count = _data != null ? Math.Min(_data.Count, mRows.Count) : 0;
        List<GameObject> children = new List<GameObject>(count);
        for (int i = 0; i < count; i++)
        {
            if (mRows[i] != null)
            {
                children.Add(mRows[i]);
            }
        }
        return children;
    }

    /// <summary>
    /// Scrolls so the row of the given entry is in view; does nothing for an entry not in the data.
    /// </summary>
    public void ScrollToItem(object item)
    {
        if (_data == null)
        {
            return;
        }

        int index = _data.IndexOf(item);
        if (index < 0)
        {
            return;
        }

        ScrollToIndex(index, _data.Count);
    }

    private void ScrollToIndex(int index, int count)
    {
        if (ScrollRect == null)
        {
            return;
        }

        // 0 is the first row: the top of a vertical list, the left end of a horizontal one.
        float t = count > 1 ? Mathf.Clamp01(index / (float)(count - 1)) : 0f;
        ScrollRect.verticalNormalizedPosition = 1f - t;
        ScrollRect.horizontalNormalizedPosition = t;
    }

    private Transform RowParent
    {
        get { return Content != null ? Content : transform; }
    }

    private void BuildRows(int count)
    {
        // Rows destroyed from outside are made again.
        for (int i = 0; i < mRows.Count; i++)
        {
            if (mRows[i] == null)
            {
                mRows[i] = MakeRow(ItemPrefab);
            }
        }

        while (mRows.Count < count)
        {
            GameObject row = MakeRow(ItemPrefab);
            if (row == null)
            {
                Debug.LogErrorFormat(this, "BFScrollPanel {0}: no ItemPrefab, cannot show {1} entries", name, count);
                break;
            }
            mRows.Add(row);
        }

        for (int i = 0; i < mRows.Count; i++)
        {
            if (mRows[i] != null)
            {
                mRows[i].SetActive(i < count);
            }
        }
    }

    private void BuildHeaders(int count)
    {
        int wanted = (_categories != null && CategoryPrefab != null) ? _categories.Count : 0;

        while (mHeaders.Count < wanted)
        {
            mHeaders.Add(null);
        }

        for (int i = 0; i < mHeaders.Count; i++)
        {
            if (i >= wanted)
            {
                if (mHeaders[i] != null)
                {
                    mHeaders[i].SetActive(false);
                }
                continue;
            }

            if (mHeaders[i] == null)
            {
                mHeaders[i] = MakeRow(CategoryPrefab);
            }

            Category category = _categories[i];
            // A category whose run of entries is empty (the next one starts at the same index, or
            // it starts at the end of the data) gets no header.
            bool show = category.Index >= 0 && category.Index < count && !HasLaterCategoryAt(i, category.Index);
            mHeaders[i].SetActive(show);

            if (show)
            {
                BFScrollPanelCategory header = mHeaders[i].GetComponent<BFScrollPanelCategory>();
                if (header != null)
                {
                    header.Setup(category);
                }
            }
        }
    }

    /// <summary>
    /// Of several categories at one index only the last is shown: the earlier ones have no entries.
    /// </summary>
    private bool HasLaterCategoryAt(int position, int index)
    {
        for (int j = position + 1; j < _categories.Count; j++)
        {
            if (_categories[j].Index == index)
            {
                return true;
            }
        }
        return false;
    }

    private void OrderRows(int count)
    {
        int sibling = 0;
        int headerCount = (_categories != null && CategoryPrefab != null) ? Math.Min(_categories.Count, mHeaders.Count) : 0;

        for (int i = 0; i <= count; i++)
        {
            for (int c = 0; c < headerCount; c++)
            {
                if (_categories[c].Index == i && mHeaders[c] != null)
                {
                    mHeaders[c].transform.SetSiblingIndex(sibling++);
                }
            }

            if (i < count && i < mRows.Count && mRows[i] != null)
            {
                mRows[i].transform.SetSiblingIndex(sibling++);
            }
        }
    }

    private GameObject MakeRow(GameObject prefab)
    {
        if (prefab == null)
        {
            return null;
        }

        GameObject row = Instantiate(prefab);
        row.transform.SetParent(RowParent, false);
        return row;
    }
}
