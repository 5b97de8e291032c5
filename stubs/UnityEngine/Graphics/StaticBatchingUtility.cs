// Stand-in for the Unity engine: StaticBatchingUtility. No meshes are merged; the objects under the
// root are marked static, as the batch they would join must not move.
namespace UnityEngine
{
    public static class StaticBatchingUtility
    {
        public static void Combine(GameObject staticBatchRoot)
        {
            if (staticBatchRoot == null)
            {
                return;
            }

            MarkStatic(staticBatchRoot.transform);
        }

        private static void MarkStatic(Transform t)
        {
            t.gameObject.isStatic = true;
            for (int i = 0; i < t.childCount; i++)
            {
                MarkStatic(t.GetChild(i));
            }
        }
    }
}
