/*
 * One language row: Setup stores the language, its active flag and a click callback and colours
 * the button and check. OnClicked passes the language back only for an inactive row that has a
 * callback.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System;

public class LanguageItem : MonoBehaviour
{
    public TextMeshProUGUI Name;
    public Image Button;
    public Image Check;

    private Action<string> _clickCallback;
    private bool _active;

    private string _language;

    public void Setup(string language, bool active, Action<string> clickCallback)
    {
        _clickCallback = clickCallback;
        _active = active;
        _language = language;

        Name.SetText(language);

        // set up active states
        Button.color = _active ? UIManager.Instance.GreenButton : UIManager.Instance.DisabledButton;
        Check.color = _active ? Color.white : Color.gray;
    }

    public void OnClicked()
    {
        // Clicking the already active language does nothing.
        if (_active)
        {
            return;
        }

        if (_clickCallback != null)
        {
            _clickCallback(_language);
        }
    }
}
