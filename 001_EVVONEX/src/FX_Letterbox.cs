/*
 * On Start, shows the build-mode overlay's letterbox using fadeIn, duration and fadeOut. Nothing
 * happens unless the active UX is an RTSBuildModeUX with a letterbox.
 */
using EVVONEX.Anvil;
using EVVONEX.UX.RTS;
using UnityEngine;

public class FX_Letterbox : MonoBehaviour
{
    public float fadeIn = 0;
    public float fadeOut = 0;
    public float duration = 0;

    void Start()
    {
        RTSBuildModeUX ux = Anvil.ActiveUX as RTSBuildModeUX;
        if (ux == null)
        {
            return;
        }

        GameObject letterBox = ux.BuilderOverlay.LetterBox;
        if (letterBox == null)
        {
            return;
        }
        ux.BuilderOverlay.ShowLetterbox(fadeIn, duration, fadeOut);
    }
}
