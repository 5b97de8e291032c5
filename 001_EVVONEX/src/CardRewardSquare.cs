using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Reward tile that only holds the card icon image; it has no behaviour of its own.
/// </summary>
public class CardRewardSquare : MonoBehaviour
{

    public Image CardIcon;
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

}
