/*
 * Drives one map node on the world map. SetupForScenario must run first: it stores the map and
 * both callbacks, shows the name, and picks the star and node sprites from the player's progress
 * and lock state. Clicked toggles the pip's slider with a scale tween and reports the new open
 * state to the click callback. EnterClicked forwards the pip to the selection callback.
 */
using System;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MapPip : MonoBehaviour {
    public BFSlider Slider;
    public Image PipImage;
    public Image[] Stars;
    public TextMeshProUGUI NameOfMap;
    public Image Dot;
    private Action<MapPip> _selectedCallback;
    public ProtoMap Map {
        get; private set;
    }
    private Action<MapPip, bool> _clickedCallback;
    private bool _locked;
    private int _bumpTweenId;
    private float yPercent;
    public float YPercent {
        get {
            return yPercent;
        }
    }

    public void SetupForScenario(ProtoMap map, ProtoCampaignUX campaignUx, bool currentMap, Action<MapPip> selectedCallback, Action<MapPip, bool> clickedCallback) {
        _selectedCallback = selectedCallback;
        _clickedCallback = clickedCallback;
        Map = map;
        NameOfMap.SetText(Map.FriendlyName);
        _locked = EVVONEX.Anvil.Anvil.BuilderSim.IsMapLocked(Map);
        // Absolute vertical world map position, exposed through YPercent.
        yPercent = Math.Abs(map.WorldMapPosition.ToVector3().y);

        int result;
        // A map with no progress entry leaves result at 0, so every star is off.
        EVVONEX.Anvil.Anvil.BuilderSim.MapProgress.TryGetValue(map.Id, out result);
        SetupStars(result);
        Dot.color = UIHelpers.HexToColor(campaignUx.PipColor);

        // The current map always shows the contested sprite; otherwise locked wins over
        // completion. Example: 0 stars still uses "node_complete_1" because of Math.Max.
        int starImageToUse = Math.Max(result, 1);
        PipImage.sprite = currentMap ? UIManager.GetHackSpriteByName("node_contested") : UIManager.GetHackSpriteByName((_locked ? "node_locked" : ("node_complete_" + starImageToUse)));
    }

    private void SetupStars(int num) {
        for (int i = 0; i < Stars.Length; i++) {
            Stars[i].sprite = UIManager.GetHackSpriteByName(i < num ? "Star_On" : "Star_Off");
        }
    }

    public void Clicked() {
        if (_locked && PlayerPrefs.GetInt("AllMapsUnlockedMode", 0) == 0)
            return;
        // Quest gating is looked up by this GameObject's name.
        if (EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.IsButtonDisabled("WorldMapDialog", name))
            return;
        bool up;
        if (Slider.Showing) {
            Slider.Hide(null, -1);
            Bump(false);
            up = false;
        }
        else {
            // Moving the pip last among its siblings draws it and its open slider above
            // neighbouring pips.
            transform.SetAsLastSibling();
            Slider.Show(null, -1);
            Bump(true);
            up = true;
        }
        if (_clickedCallback != null)
            _clickedCallback.Invoke(this, up);
    }

    /// <summary>
    /// Opening grows the scale from 0.65 to 1.1 with easeOutBack, and closing shrinks it from 1.1
    /// to 0.65 with easeOutQuart, over 0.25 seconds. The previous tween is cancelled first so two
    /// scale tweens never run together.
    /// </summary>
    private void Bump(bool up) {
        Vector3 step = new Vector3(0.45f, 0.45f, 0.45f);
        Vector3 start = new Vector3(0.65f, 0.65f, 0.65f);
        Vector3 end = up ? start : start + step;
        Vector3 fin = up ? end + step : end - step;
        LeanTween.cancel(gameObject, _bumpTweenId);
        _bumpTweenId = LeanTween.value(gameObject, (Vector3 a) => { transform.localScale = a; }, end, fin, 0.25f).setEase(up ? LeanTweenType.easeOutBack : LeanTweenType.easeOutQuart).id;
    }

    public void EnterClicked() {
        if (_selectedCallback != null)
            _selectedCallback.Invoke(this);
    }
}
