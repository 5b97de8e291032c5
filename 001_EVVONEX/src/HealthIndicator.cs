/*
 * Shows a health bar that follows one object on screen. SetObject binds the object and terrain and
 * looks for a Health_Offset child on its visual to anchor the bar. LateUpdate reads hit points
 * each frame, decides visibility and then repositions the bar. Visibility goes through the Visible
 * property, which fades the canvas group and toggles the slider and image. The static
 * AlwaysShowHealth setting, stored in PlayerPrefs, overrides that decision for every bar.
 */
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.UX.RTS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HealthIndicator : MonoBehaviour
{
    /// <summary>
    /// Cached PlayerPrefs value; it stays null until the first read, so the prefs are read only
    /// once.
    /// </summary>
    private static bool? gAlwaysShowHealth;

    public Slider HealthBarSlider;
    public Image HeathBarImage;

    private RectTransform mRectTransform;

    private RTSBaseObjectUX mObject;

    private BuilderTerrain mTerrain;

    public Transform HealthOffset;

    private bool mUsingHealthOffset;
    private CanvasGroup mCanvasGroup;

    private bool mVisible;

    public static bool AlwaysShowHealth
    {
        get
        {
            bool? cached = HealthIndicator.gAlwaysShowHealth;
            if (!cached.HasValue)
            {
                HealthIndicator.gAlwaysShowHealth = (PlayerPrefs.GetInt("ShowHealth", 0) != 0);
            }
            return HealthIndicator.gAlwaysShowHealth.Value;
        }
        set
        {
            bool? cached = HealthIndicator.gAlwaysShowHealth;
            // Skips the write when the cached value already matches; a first set with nothing
            // cached always writes.
            if (cached.GetValueOrDefault() == value && cached.HasValue)
            {
                return;
            }
            PlayerPrefs.SetInt("ShowHealth", (!value) ? 0 : 1);
            HealthIndicator.gAlwaysShowHealth = new bool?(value);
        }
    }

    private bool Visible
    {
        get
        {
            return mVisible;
        }
        set
        {
            // Changes are applied only on a real change, which is why Start seeds mVisible before
            // hiding.
            if (value == this.mVisible)
            {
                return;
            }
            if (mCanvasGroup != null)
            {
                mCanvasGroup.alpha = value ? 1 : 0;
            }
            if (HealthBarSlider != null)
            {
                HealthBarSlider.enabled = value;
            }
            if (HeathBarImage != null)
            {
                HeathBarImage.enabled = value;
            }
            this.mVisible = value;
        }
    }

    public void UpdatePosition()
    {
        // Hidden bars are not repositioned, so the position is only worked out while the bar is
        // shown.
        if (!Visible || mTerrain == null || mTerrain.ActiveCamera == null || mObject == null ||
            mObject.Visual == null || mObject.Visual.transform == null || base.transform.parent == null)
        {
            return;
        }
        if (this.mUsingHealthOffset && HealthOffset == null)
        {
            return;
        }
        Vector3 position = Vector3.zero;
        if (this.mUsingHealthOffset)
        {
            // Viewport coordinates (0 to 1) are scaled by the parent's size and shifted by its
            // pivot. For example, viewport (0.5, 0.5) in a 1000 x 500 parent with a centred pivot
            // gives (500, 250) minus (500, 250), which is the parent centre (0, 0).
            Vector2 localPos = mTerrain.ActiveCamera.WorldToViewportPoint(HealthOffset.position);
            localPos.x *= base.transform.parent.GetComponent<RectTransform>().sizeDelta.x;
            localPos.y *= base.transform.parent.GetComponent<RectTransform>().sizeDelta.y;
            localPos.x -= base.transform.parent.GetComponent<RectTransform>().sizeDelta.x * base.transform.parent.GetComponent<RectTransform>().pivot.x;
            localPos.y -= base.transform.parent.GetComponent<RectTransform>().sizeDelta.y * base.transform.parent.GetComponent<RectTransform>().pivot.y;
            position = localPos;
            // With an offset anchor, the bar also copies that transform's local scale; without one
            // it stays at scale 1.
            mRectTransform.localScale = HealthOffset.localScale;
        }
        else
        {
            Vector2 localPos = mTerrain.ActiveCamera.WorldToViewportPoint(mObject.GetVisualPosition());
            localPos.x *= base.transform.parent.GetComponent<RectTransform>().sizeDelta.x;
            localPos.y *= base.transform.parent.GetComponent<RectTransform>().sizeDelta.y;
            localPos.x -= base.transform.parent.GetComponent<RectTransform>().sizeDelta.x * base.transform.parent.GetComponent<RectTransform>().pivot.x;
            localPos.y -= base.transform.parent.GetComponent<RectTransform>().sizeDelta.y * base.transform.parent.GetComponent<RectTransform>().pivot.y;
            position = localPos;
            mRectTransform.localScale = Vector3.one;
        }
        this.mRectTransform.anchoredPosition = position;
        // After the anchored move, z is flattened to 0.
        mRectTransform.localPosition = new Vector3(mRectTransform.localPosition.x, mRectTransform.localPosition.y, 0f);
    }

    public void SetObject(RTSBaseObjectUX obj, BuilderTerrain terrain)
    {
        mRectTransform = base.GetComponent<RectTransform>();
        Transform healthOffsetTransform = GetHealthOffsetTransform(obj);
        this.mObject = obj;
        if (healthOffsetTransform != null)
        {
            HealthOffset = healthOffsetTransform;
            this.mUsingHealthOffset = true;
        }
        this.mTerrain = terrain;
        base.name = string.Format("{0} (Health)", obj.Visual.name);
        // Before Start the bar counts as hidden, so this call returns early. If the visual has no
        // Health_Offset child, HealthOffset keeps any earlier value.
        this.UpdatePosition();
    }

    public static Transform GetHealthOffsetTransform(RTSBaseObjectUX ux)
    {
        if (ux == null || ux.Visual == null)
        {
            return null;
        }
        return ux.Visual.gameObject.transform.Find("Health_Offset");
    }

    private void Start()
    {
        this.UpdatePosition();
        mCanvasGroup = gameObject.GetComponent<CanvasGroup>();
        // mVisible is forced to true first so the setter sees a change and actually applies the
        // hidden state.
        this.mVisible = true;
        this.Visible = false;
    }

    private void LateUpdate()
    {
        if (this.mObject == null)
        {
            return;
        }
        // Objects that are not battle objects leave the bar untouched.
        RTSBattleObject battleObject = this.mObject.SimObject as RTSBattleObject;
        if (battleObject != null)
        {
            float maxHp = battleObject.MaxHP.ToFloat();
            float hp = battleObject.Hitpoints.ToFloat();
            this.HealthBarSlider.value = hp / maxHp;
            // The bar shows while damaged or in sandbox mode, and never for dead objects or walls,
            // unless AlwaysShowHealth forces it on. At full health outside sandbox mode it hides.
            bool showHealth = (this.HealthBarSlider.value < 1f || battleObject.mSimulation.SandboxMode) && !battleObject.IsDead && !battleObject.IsWall;
            if (HealthIndicator.AlwaysShowHealth)
            {
                showHealth = true;
            }
            this.Visible = showHealth;
            if (showHealth)
            {
                this.UpdatePosition();
            }
        }
    }

    private void OnDestroy()
    {
        this.mRectTransform = null;
        this.mObject = null;
        this.mTerrain = null;
        this.HealthOffset = null;
        this.mCanvasGroup = null;
    }
}
