/*
 * On show, moves its camera to the scene root, renders its canvas through that camera behind other
 * canvases, and fades in a dark background.
 */
using EVVONEX.Anvil;
using System;
using UnityEngine;

public class DarkenCameraDialog : DialogBase
{
    public Camera Camera;
    public BFFader DarkBG;

    public override void Setup(object setupData, Action callback)
    {
        // Call the callback passed in, if anything.
        if (callback != null)
        {
            callback();
        }
    }

    public override void Show()
    {
        base.Show();
        
        Camera.transform.SetParent(null);
        Camera.transform.SetAsLastSibling();

        Canvas canvas = GetComponent<Canvas>();
        canvas.worldCamera = Camera;
        // An order of -2 draws this canvas below canvases at the default order of 0.
        canvas.sortingOrder = -2;
        
        DarkBG.Show();
    }
}
