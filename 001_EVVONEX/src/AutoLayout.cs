/*
 * Lays out the RectTransform children of its object one after another from the container's
 * top-left corner, using border and between-item padding, and can size the container to fit them.
 * All the work is in LayoutChildren, which no method in this class calls. It walks the children in
 * sibling order and places each one with SetInsetAndSizeFromParentEdge. After each placement it
 * moves a cursor past that child's edges and tracks the furthest right and bottom edges for the
 * optional resize.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

[AddComponentMenu("UI/Effects/AutoLayout")]
public class AutoLayout : UIBehaviour
{
    /// <summary>
    /// Without Wrap, Horizontal moves each child right of the last and Vertical moves it below.
    /// With Wrap, Horizontal stacks children down in columns and Vertical runs them across in rows.
    /// </summary>
    [SerializeField]
    public Direction FlowDirection = Direction.Horizontal;

    [SerializeField]
    public bool ResizeContainer = false;

    /// <summary>
    /// Inset of the first child from the left and top edges, also added to the right and bottom of
    /// the fitted size.
    /// </summary>
    [SerializeField]
    public Vector2 BorderPadding = Vector2.zero;

    [SerializeField]
    public Vector2 BetweenItemPadding = Vector2.zero;

    [SerializeField]
    public bool Wrap = false;

    // The last children transform list we knew
    protected List<Transform> mLastKnownChildren;

    private int mUpdateCount = 0;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void Start()
    {
        base.Start();

        mLastKnownChildren = new List<Transform>(transform.childCount);
    }
    private void Update()
    {

    }
    private void OnGUI()
    {

    }

    bool scaled = false;
    public void LayoutChildren()
    {
        RectTransform rt = (RectTransform)transform;

        Vector2 availableSize = rt.rect.size;

        // Calling "rect.Size" appears to clone "rect" every call, so keep the height locally.
        Vector2 maxSizeRequired = Vector2.zero;


        // Rebuilt on every layout, so it lists the children in sibling order as of the latest
        // call.
        mLastKnownChildren = new List<Transform>(transform.childCount);
        if (transform.childCount > 0)
        {

            // x grows to the right and y is zero or negative going down from the top edge, so the
            // top inset passed below is -y.
            Vector2 currentPosition = new Vector2(BorderPadding.x, -BorderPadding.y);

            // Store a second position (Used for wrapping default
            float wrappedPosition = 0f;

            // Size and position children
            for (int i = 0; i < transform.childCount; i++)
            {
                // Rebuild the list
                Transform child = transform.GetChild(i);
                mLastKnownChildren.Add(child);

                RectTransform childRT = (RectTransform)child;

                // Moving onto next row
                if (Wrap)
                {
                    // Horizontal wrap starts a new column when the child would pass the
                    // container's bottom. It moves x to the widest right edge seen so far; bottom
                    // border padding is not part of this test.
                    if (FlowDirection == Direction.Horizontal)
                    {
                        if (-currentPosition.y + childRT.rect.height > availableSize.y)
                        {
                            currentPosition.y = -BorderPadding.y; 
                            currentPosition.x = wrappedPosition;
                        }
                    }
                    else if (FlowDirection == Direction.Vertical)
                    {
                        // Vertical wrap starts a new row when the child would pass the container's
                        // right side, moving y down to the lowest bottom edge seen so far.
                        if (currentPosition.x + childRT.rect.width > availableSize.x)
                        {
                            currentPosition.x = BorderPadding.x;
                            currentPosition.y = wrappedPosition;
                        }
                    }
                }

                // Setting from Left then Top anchors the child to the parent's top-left at its
                // current size, so afterwards offsetMax.x is its right edge and -offsetMin.y its
                // bottom depth.
                childRT.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, currentPosition.x, childRT.rect.width);
                childRT.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, -currentPosition.y, childRT.rect.height);

                // Add to max size in case we need to RESIZE
                // Use offsetMax as we only right part of the rect
                maxSizeRequired = new Vector2(
                    Mathf.Max(childRT.offsetMax.x, maxSizeRequired.x),
                    Mathf.Max(-childRT.offsetMin.y, maxSizeRequired.y));

                // Add width / height to position
                if (FlowDirection == Direction.Horizontal)
                {
                    // Next row should be below this rows left
                    if (Wrap)
                    {
                        currentPosition.y = childRT.offsetMin.y - BetweenItemPadding.y;
                        wrappedPosition = Mathf.Max(wrappedPosition, childRT.offsetMax.x + BetweenItemPadding.x);
                    }
                    // Simply move the X across
                    else
                    {
                        currentPosition.x = childRT.offsetMax.x + BetweenItemPadding.x;
                    }
                }
                else if (FlowDirection == Direction.Vertical)
                {
                    if (Wrap)
                    {
                        currentPosition.x = childRT.offsetMax.x + BetweenItemPadding.x;
                        wrappedPosition = Mathf.Min(wrappedPosition, childRT.offsetMin.y - BetweenItemPadding.y);
                    }
                    else
                    {
                        currentPosition.y = childRT.offsetMin.y - BetweenItemPadding.y;
                    }
                }
            }

            // Example with BorderPadding (10,10), gap (5,5), Horizontal without Wrap, and children
            // of 100x30 and 50x40. The first spans x 10 to 110 with bottom 40, and the cursor
            // moves to 115. The second spans 115 to 165 with bottom 50. The max of (165,50) plus
            // padding gives (175,60).
            maxSizeRequired += BorderPadding;
        }

        if (ResizeContainer)
        {
            // Pins the container to its parent's top-left before sizing it. With no children the
            // fitted size stays zero.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);

            rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0f, maxSizeRequired.x);
            rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0f, maxSizeRequired.y);
        }
    }


    public enum Direction
    {
        Horizontal,
        Vertical,
    }
}
