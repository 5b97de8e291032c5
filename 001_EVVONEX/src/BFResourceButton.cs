/*
 * A BFButton that shows a label and a resource cost and turns its background gray when the cost is
 * not met. Awake caches the "Text" child, the background Image with its original color, and the
 * CostText. Init depends on those cached references, so it must run after Awake.
 */
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BFResourceButton : BFButton
{
    private CostText _costText;
    private TextMeshProUGUI _text;
    private Image _buttonBG;
    private Color _buttonBGColor;

    protected override void Awake()
    {
        _text = this.gameObject.GetNamedChild<TextMeshProUGUI>("Text");
        _buttonBG = GetComponent<Image>();
        _buttonBGColor = _buttonBG.color;

        _costText = GetComponent<CostText>();

        base.Start();
    }

    public void Init(string text, RTSResource resource, FixedPointNumber cost)
    {
        _text.text = text;
        _costText.Setup(resource, cost);
        // Refresh recomputes whether the cost is met and recolors the background from that.
        Refresh();
    }

    public void SetValid(bool valid)
    {
        // Ignores the cost state; the next Refresh, which only Init calls, overrides this color.
        _buttonBG.color = valid ? _buttonBGColor : Color.gray;
    }

    private void Refresh()
    {
        _costText.Refresh();
        _buttonBG.color = _costText.CostsMet ? _buttonBGColor : Color.gray;
    }
}
