// Stand-in for the LeanTween plugin's LTSpline: a Catmull-Rom curve through points, sampled by a
// ratio from 0 to 1. As callers build it, the first and last points only steer the ends: the curve
// runs from the second point to the second to last.
using UnityEngine;

/// <summary>
/// A smooth curve through a list of points. The first and last points are control points: the
/// curve starts at pts[1] and ends at pts[pts.Length - 2].
/// </summary>
public class LTSpline
{
    /// <summary>The points, control points included.</summary>
    public Vector3[] pts;

    public LTSpline(params Vector3[] pts)
    {
        this.pts = pts ?? new Vector3[0];
    }

    /// <summary>
    /// The point at ratio t (clamped to 0..1) along the curve; each span between two inner points
    /// takes an equal share of t.
    /// </summary>
    public Vector3 interp(float t)
    {
        int count = pts.Length;
        if (count == 0)
            return Vector3.zero;
        if (count < 4)
        {
            // Too few points for control points at both ends: run straight from the first point
            // to the last.
            return Vector3.Lerp(pts[0], pts[count - 1], t);
        }

        t = Mathf.Clamp01(t);
        int spans = count - 3;
        float scaled = t * spans;
        int span = Mathf.Min(Mathf.FloorToInt(scaled), spans - 1);
        float u = scaled - span;

        Vector3 p0 = pts[span];
        Vector3 p1 = pts[span + 1];
        Vector3 p2 = pts[span + 2];
        Vector3 p3 = pts[span + 3];

        float u2 = u * u;
        float u3 = u2 * u;
        // Uniform Catmull-Rom: passes through p1 at u = 0 and p2 at u = 1.
        return 0.5f * ((2f * p1)
            + (p2 - p0) * u
            + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u2
            + (3f * p1 - p0 - 3f * p2 + p3) * u3);
    }
}
