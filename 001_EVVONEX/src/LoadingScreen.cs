/*
 * Holds scene references to a loading screen's text, image and canvas.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoadingScreen : MonoBehaviour 
{
    public UnityEngine.UI.Text LoadingText;
    public UnityEngine.UI.Image ScreenImage;
    public Canvas ScreenCanvas;
}
