// Stand-in for the Unity engine: RectTransformUtility, screen points against UI rectangles, computed
// from the rectangle's world corners (overlay canvases, camera == null, have screen = world x/y).
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        private static Vector2 ToScreen(Camera cam, Vector3 world)
        {
            if (cam == null)
                return new Vector2(world.x, world.y);
            Vector3 s = cam.WorldToScreenPoint(world);
            return new Vector2(s.x, s.y);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            return RectangleContainsScreenPoint(rect, screenPoint, null);
        }

        /// <summary>True when the point lies in the (possibly rotated) rectangle seen on screen.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null)
                return false;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            var p = new Vector2[4];
            for (int i = 0; i < 4; i++)
                p[i] = ToScreen(cam, corners[i]);
            // The point is inside a convex quad when it is on the same side of all four edges.
            bool? side = null;
            for (int i = 0; i < 4; i++)
            {
                Vector2 a = p[i], b = p[(i + 1) % 4];
                float cross = (b.x - a.x) * (screenPoint.y - a.y) - (b.y - a.y) * (screenPoint.x - a.x);
                if (cross == 0f)
                    continue;
                bool s = cross > 0f;
                if (side == null)
                    side = s;
                else if (side.Value != s)
                    return false;
            }
            return true;
        }

        /// <summary>Where the screen point's ray meets the rectangle's plane, in world space.</summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null)
                return false;
            Ray ray = cam != null
                ? cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f))
                : new Ray(new Vector3(screenPoint.x, screenPoint.y, rect.position.z - 1000f), Vector3.forward);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            float enter;
            if (!plane.Raycast(ray, out enter))
                return false;
            worldPoint = ray.GetPoint(enter);
            return true;
        }
    }
}
