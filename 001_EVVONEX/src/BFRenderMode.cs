/*
 * Instantiates the main and world map camera rigs once, choosing prefabs from the
 * "_dev_RenderingMode" PlayerPrefs value. Setup returns early when both rigs exist and otherwise
 * creates only the missing ones. For any mode other than Full, a temporary DefaultCam instance
 * lends its post-processing and SSAO settings to the chosen rig and is then destroyed. The world
 * map rig's CameraControl is handed its child Light, and the rig is left inactive.
 */
using UnityEngine;

public class BFRenderMode
{
    /// <summary>
    /// Set from the stored pref on each Setup that gets past the early return. Any int is cast as
    /// is, so a stored 5 becomes RenderingMode 5 while AlternateCam is loaded.
    /// </summary>
    public static RenderingMode mMode;

    public enum RenderingMode
    {
        Full,
        NoResIndependence,
        LowEnd
    };

    public static GameObject mCameraPrefabObj = null;
    public static GameObject mWorldMapCameraPrefabObj = null;

    public static void Setup()
    {
        if (mCameraPrefabObj != null && mWorldMapCameraPrefabObj != null)
            return;

        string cameraResource;
        int renderMode = UnityEngine.PlayerPrefs.GetInt("_dev_RenderingMode", 0);
        // 0 loads DefaultCam and 1 loads NormalResCam; any other value, including LowEnd (2) or a
        // negative number, loads AlternateCam.
        switch (renderMode)
        {
            case (int)RenderingMode.Full:
                cameraResource = "DefaultCam";
                break;
            case (int)RenderingMode.NoResIndependence:
                cameraResource = "NormalResCam";
                break;
            default:
                cameraResource = "AlternateCam";
                break;
        }
        mMode = (RenderingMode)renderMode;

        if (mCameraPrefabObj == null)
        {
            // Create the Camera
            Object cameraPrefab = Resources.Load(cameraResource);
            // Object.Instantiate throws if Resources.Load found nothing, and the as cast yields
            // null if the prefab is not a GameObject.
            mCameraPrefabObj = Object.Instantiate(cameraPrefab) as GameObject;

            // Copy the default camera's settings if we're not using full rendering
            if (renderMode != (int)RenderingMode.Full)
            {
                Object defaultCameraPrefab = Resources.Load("DefaultCam");
                if (defaultCameraPrefab != null)
                {
                    GameObject defaultCameraGO = Object.Instantiate(defaultCameraPrefab) as GameObject;
                    if (defaultCameraGO != null)
                    {
                        PostProcessing defaultPost = defaultCameraGO.GetComponentInChildren<PostProcessing>();
                        PostProcessing cameraPost = mCameraPrefabObj.GetComponentInChildren<PostProcessing>();
                        if (defaultPost != null && cameraPost != null)
                            cameraPost.CopySettings(defaultPost);

                        SSAOBoss defaultSsaoBoss = defaultCameraGO.GetComponentInChildren<SSAOBoss>();
                        SSAOBoss cameraSsaoBoss = mCameraPrefabObj.GetComponentInChildren<SSAOBoss>();
                        if ( defaultSsaoBoss != null && cameraSsaoBoss != null)
                        {
                            // The SSAO fields are copied one by one. A field added to SSAOBoss
                            // must be added here and in the world map block to be carried over.
                            cameraSsaoBoss.Samples = defaultSsaoBoss.Samples;
                            cameraSsaoBoss.Downsampling = defaultSsaoBoss.Downsampling;
                            cameraSsaoBoss.Radius = defaultSsaoBoss.Radius;
                            cameraSsaoBoss.Intensity = defaultSsaoBoss.Intensity;
                            cameraSsaoBoss.Distance = defaultSsaoBoss.Distance;
                            cameraSsaoBoss.Bias = defaultSsaoBoss.Bias;
                            cameraSsaoBoss.LumContribution = defaultSsaoBoss.LumContribution;
                            cameraSsaoBoss.OcclusionColor = defaultSsaoBoss.OcclusionColor;
                            cameraSsaoBoss.CutoffDistance = defaultSsaoBoss.CutoffDistance;
                            cameraSsaoBoss.CutoffFalloff = defaultSsaoBoss.CutoffFalloff;
                            cameraSsaoBoss.Blur = defaultSsaoBoss.Blur;
                            cameraSsaoBoss.BlurDownsampling = defaultSsaoBoss.BlurDownsampling;
                        }

                        // Object.Destroy is deferred to the end of the frame, so the temporary
                        // camera stays alive until then.
                        Object.Destroy( defaultCameraGO );
                    }
                }
            }
        }

        if (mWorldMapCameraPrefabObj == null)
        {
            // Create the Camera
            cameraResource = string.Format("WorldMap{0}", cameraResource);
            Object cameraPrefab = Resources.Load(cameraResource);
            mWorldMapCameraPrefabObj = Object.Instantiate(cameraPrefab) as GameObject;

            // Copy the default camera's settings if we're not using full rendering
            if (renderMode != (int)RenderingMode.Full)
            {
                Object defaultCameraPrefab = Resources.Load("DefaultCam");
                if (defaultCameraPrefab != null)
                {
                    GameObject defaultCameraGO = Object.Instantiate(defaultCameraPrefab) as GameObject;
                    if (defaultCameraGO != null)
                    {
                        PostProcessing defaultPost = defaultCameraGO.GetComponentInChildren<PostProcessing>();
                        PostProcessing cameraPost = mWorldMapCameraPrefabObj.GetComponentInChildren<PostProcessing>();
                        if (defaultPost != null && cameraPost != null)
                            cameraPost.CopySettings(defaultPost);

                        SSAOBoss defaultSsaoBoss = defaultCameraGO.GetComponentInChildren<SSAOBoss>();
                        SSAOBoss cameraSsaoBoss = mWorldMapCameraPrefabObj.GetComponentInChildren<SSAOBoss>();
                        if (defaultSsaoBoss != null && cameraSsaoBoss != null)
                        {
                            cameraSsaoBoss.Samples = defaultSsaoBoss.Samples;
                            cameraSsaoBoss.Downsampling = defaultSsaoBoss.Downsampling;
                            cameraSsaoBoss.Radius = defaultSsaoBoss.Radius;
                            cameraSsaoBoss.Intensity = defaultSsaoBoss.Intensity;
                            cameraSsaoBoss.Distance = defaultSsaoBoss.Distance;
                            cameraSsaoBoss.Bias = defaultSsaoBoss.Bias;
                            cameraSsaoBoss.LumContribution = defaultSsaoBoss.LumContribution;
                            cameraSsaoBoss.OcclusionColor = defaultSsaoBoss.OcclusionColor;
                            cameraSsaoBoss.CutoffDistance = defaultSsaoBoss.CutoffDistance;
                            cameraSsaoBoss.CutoffFalloff = defaultSsaoBoss.CutoffFalloff;
                            cameraSsaoBoss.Blur = defaultSsaoBoss.Blur;
                            cameraSsaoBoss.BlurDownsampling = defaultSsaoBoss.BlurDownsampling;
                        }

                        Object.Destroy(defaultCameraGO);
                    }
                }
            }


            // Requires a CameraControl and a Light under the world map rig; if
            // GetComponentInChildren finds no CameraControl, this line throws.
            mWorldMapCameraPrefabObj.GetComponentInChildren<CameraControl>().PointLight = mWorldMapCameraPrefabObj.GetComponentInChildren<Light>();
            // The world map rig starts inactive until something else enables it.
            mWorldMapCameraPrefabObj.SetActive(false);
        }
    }

}
