/*
 * Shows a selectable language list in a scroll panel, with English as its only entry. Setup
 * installs the row callback, Show fills the panel, and LanguageSelected records the choice and
 * refreshes the rows so the check mark moves.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using TMPro;

public class LanguageDialog : DialogBase
{
    public BFScrollPanel ScrollPanel;
    public TextMeshProUGUI CurrentLanguageLabel;

    private List<string> _languages = new List<string>()
    {
        "English"
    };

    private string _currentLanguage = "English";

    public override void Setup(object state, Action callback)
    {
        CurrentLanguageLabel.SetText(string.Format("Current Language: {0}", "English"));

        ScrollPanel.SetupObjectFunction = delegate (int i, Transform t)
        {
            var item = t.GetComponent<LanguageItem>();
            if (item == null)
                return;

            // Each row is marked active by comparing it with _currentLanguage, which
            // LanguageSelected changes before the refresh.
            item.Setup(_languages[i], _currentLanguage == _languages[i], LanguageSelected);
        };
        base.Setup(state, callback);
    }

    void LanguageSelected(string language)
    {
        _currentLanguage = language;
        ScrollPanel.Refresh(false);
    }

    public override void Show()
    {
        base.Show();
        ScrollPanel.SetupObjects(_languages);
    }
}
