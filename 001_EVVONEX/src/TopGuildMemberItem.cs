/*
 * Holds the name and currency text fields for one guild-member row.
 */
using TMPro;
using UnityEngine;

public class TopGuildMemberItem : MonoBehaviour
{
    public TextMeshProUGUI Name;
    public TextMeshProUGUI Currency;
}
