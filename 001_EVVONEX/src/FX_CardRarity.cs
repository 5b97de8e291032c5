/*
 * Colours a card by rarity. SetCardFrameColor tints the first child MeshRenderer's _Color through
 * a property block, PlayFX tints every particle system under fx and switches fx on, and RemoveFX
 * switches it off. Rarity names match case-insensitively, and rarity must not be null because it
 * is lowered before matching. Start must run before SetCardFrameColor, since Start finds the
 * renderer and creates the block.
 */
using UnityEngine;

public class FX_CardRarity : MonoBehaviour
{
    [Header("Card Frame Color")]
    [Space(10)]
    public Color Wildcard;
    public Color Common;
    public Color Uncommon;
    public Color Rare;
    public Color Heroic;
    public Color Epic;
    public Color Legendary;

    [Header("Card Frame FX Color")]
    [Space(10, order = 1)]
    public GameObject fx = null;
    public Color WildcardFx;
    public Color CommonFx;
    public Color UncommonFx;
    public Color RareFx;
    public Color HeroicFx;
    public Color EpicFx;
    public Color LegendaryFx;

    Renderer render;
    /// <summary>
    /// Static, so all instances share it; each Start assigns the same ID again.
    /// </summary>
    static int colorId;
    MaterialPropertyBlock matBlock;

    void Start()
    {
        render = gameObject.GetComponentInChildren<MeshRenderer>();
        colorId = Shader.PropertyToID("_Color");
        matBlock = new MaterialPropertyBlock();
    }

    public void SetCardFrameColor(string rarity)
    {
        if (render == null)
            return;

        // An unmatched name keeps white; for example, "mythic" gives a white frame.
        var color = Color.white;
        switch (rarity.ToLower())
        {
            case "wildcard":
                color = Wildcard;
                break;

            case "common":
                color = Common;
                break;

            case "uncommon":
                color = Uncommon;
                break;

            case "rare":
                color = Rare;
                break;

            case "heroic":
                color = Heroic;
                break;

            case "epic":
                color = Epic;
                break;

            case "legendary":
                color = Legendary;
                break;
        }

        // The block overrides _Color for this renderer only and leaves the shared material
        // unchanged.
        matBlock.SetColor(colorId, color);
        render.SetPropertyBlock(matBlock);
    }

    public void PlayFX(string rarity)
    {
        if (fx == null)
            return;

        // An unmatched name gives black particles.
        var color = Color.black;
        switch (rarity.ToLower())
        {
            case "wildcard":
                color = WildcardFx;
                break;

            case "common":
                color = CommonFx;
                break;

            case "uncommon":
                color = UncommonFx;
                break;

            case "rare":
                color = RareFx;
                break;

            case "heroic":
                color = HeroicFx;
                break;

            case "epic":
                color = EpicFx;
                break;

            case "legendary":
                color = LegendaryFx;
                break;
        }

        // The start colour is set before fx is activated, so particles emitted afterwards use the
        // new tint.
        var list = fx.GetComponentsInChildren<ParticleSystem>();
        foreach (var particle in list)
        {
            var main = particle.main;
            main.startColor = color;
        }
        fx.SetActive(true);
    }

    public void RemoveFX()
    {
        if (fx == null)
            return;

        fx.SetActive(false);
    }
}
