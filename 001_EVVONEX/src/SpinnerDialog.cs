/*
 * Shows an optional title and spins an icon around its z axis every frame, at SpinRate degrees per
 * second.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


public class SpinnerDialog : DialogBase
{
    public TextMeshProUGUI Title;
    public Image Background;
    public Image SpinnerIcon;
    public float SpinRate;
    
    private Vector3 rotateValue = new Vector3();
   

    protected override void Start()
    {
        base.Start();
    }

    public override void Setup(object state, Action callback)
    {
        // Only a string state sets the title, and any other state leaves the existing Title text
        // as it is.
        base.Setup(null, callback);
        var title = state as string;
        if (title != null)
        {
            Title.text = title;
        }
    }

    protected override void Update()
    {
        base.Update();
        
        // Scaling by the frame time keeps the speed the same at any frame rate. For example, a
        // SpinRate of 360 turns the icon once per second, and this one vector is refilled every
        // frame.
        rotateValue.Set(0f, 0f, Time.deltaTime * SpinRate );
    
        
        SpinnerIcon.rectTransform.Rotate(rotateValue);
        
    }


    public override void Show()
    {
        base.Show();
    }
}
