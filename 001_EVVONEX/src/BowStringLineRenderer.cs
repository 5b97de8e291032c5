/*
 * Draws a bow string. On enable it walks up to the nearest ancestor named "origin", finds its
 * "right_weapon" child and makes that the draw point. Each frame it then moves line point 1 onto
 * the draw point, converted into this object's local space.
 */
using UnityEngine;

public class BowStringLineRenderer : MonoBehaviour
{
    public Transform drawPoint;
    LineRenderer line;

    void Awake()
    {
        line = GetComponent<LineRenderer>();
    }

    void OnEnable()
    {
        if (line != null)
        {
            var p = transform;
            // With no ancestor named "origin", the walk stops at the root, so the search for
            // "right_weapon" starts from there.
            while (p.gameObject.name != "origin")
            {
                if (p.parent == null)
                    break;
                p = p.parent;
            }
            if (p != null)
            {
                var draw = Utility.GetNamedChild(p.gameObject, "right_weapon");
                if (draw != null)
                {
                    drawPoint = draw.transform;
                    line.SetPosition(1, drawPoint.localPosition);
                }
            }
        }
    }

    void Update()
    {
        if (drawPoint == null)
            return;

        if (line != null)
        {
            line.SetPosition(1, transform.InverseTransformPoint(drawPoint.position));
        }
        else
        {
            line = GetComponent<LineRenderer>();
        }
    }
}
