/*
 * Shows or hides the screen effects grouped under a child named after currentGod, found through
 * UIHelperExtensions.Find.
 */
using EVVONEX.Anvil;
using EVVONEX.UX.RTS;
using UnityEngine;

public class FX_MaxZoom : MonoBehaviour
{
    void Start()
    {
        RTSBuildModeUX ux = Anvil.ActiveUX as RTSBuildModeUX;
        if (ux == null)
        {
            return;
        }
    }

    public void ShowFx(string currentGod)
    {
        var find = UIHelperExtensions.Find(transform, currentGod);
        if (find != null)
        {
            // Activated before the search, because GetComponentsInChildren skips inactive objects
            // by default and would otherwise miss the effects.
            find.SetActive(true);
            var fx = find.GetComponentsInChildren<FX_ScreenFx>();
            if (fx.Length > 0)
            {
                for (int i = 0; i < fx.Length; i++)
                {
                    fx[i].ShowFx(1.5f);
                }
            }
        }
    }

    public void HideAndDeactivate(string currentGod)
    {
        var find = UIHelperExtensions.Find(transform, currentGod);
        if (find != null)
        {
            // Only hides the effects with HideFx(1); the found object itself is left active here.
            var fx = find.GetComponentsInChildren<FX_ScreenFx>();
            if (fx.Length > 0)
            {
                for (int i = 0; i < fx.Length; i++)
                {
                    fx[i].HideFx(1);
                }
            }
        }
    }
}
