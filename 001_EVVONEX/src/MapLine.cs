using UnityEngine;
using UnityEngine.UI;

public class MapLine : MonoBehaviour {
    public Image PipLine;
    public Transform PipLocation;
    public Transform OtherPipLocation;
    public int NumDots;
    public GameObject Dot;
    public ParticleSystem FX;

    /// <summary>
    /// Centres the line between two pips, rotates it to face OtherPip and adds roughly one dot per
    /// 20 units of distance.
    /// </summary>
    public void Setup(Transform Pip, Transform OtherPip, string color) {
        PipLocation = Pip;
        OtherPipLocation = OtherPip;

        GetComponent<RectTransform>().pivot = new Vector2(0.5f, 0.5f);
        
        //create an arrow pointing from child to parent
        Vector3 pos = OtherPip.position - Pip.position;
        //get the angle
        float ang = Mathf.Atan2(pos.y, pos.x) * Mathf.Rad2Deg;
        
        //set angle and place in between
        transform.rotation = Quaternion.Euler(0, 0, ang);
        transform.position = Pip.position + pos / 2;

        //assign color and scale
        Color c = UIHelpers.HexToColor(color);
        PipLine.color = c;
        var col = FX.main;
        col.startColor = new ParticleSystem.MinMaxGradient(c);
        // E.g. a distance of 100 gives 5, and one fewer dot is added, so 4 dots are instantiated.
        NumDots = (int)(pos.magnitude / 20f);

        for (int i = 0; i < NumDots - 1; i++) {
            GameObject dot = Instantiate(Dot);
            dot.transform.SetParent(transform);
            dot.gameObject.SetActive(true);
        }
    }

    void LateUpdate() {
        //create an arrow pointing from child to parent
        Vector3 pos = OtherPipLocation.position - PipLocation.position;
        //get the angle
        float ang = Mathf.Atan2(pos.y, pos.x) * Mathf.Rad2Deg;

        //set angle and place in between
        transform.rotation = Quaternion.Euler(0, 0, ang);
        // Spreads NumDots 25-unit dots across the length; a NumDots of 0 divides by zero.
        GetComponent<HorizontalLayoutGroup>().spacing = (pos.magnitude - 25 * NumDots) / NumDots;

        // Drops the line by a quarter of the pip's scaled height, so it meets the pip below its
        // centre.
        transform.position = PipLocation.position - new Vector3(0, PipLocation.GetComponent<RectTransform>().rect.height * PipLocation.lossyScale.y / 4) + pos / 2;
    }
}
