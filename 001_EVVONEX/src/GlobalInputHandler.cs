/*
 * Each frame, finds the first touch that began or ended and its screen position, checking in index
 * order. On devices without touch support it reads the left mouse button down and up state and the
 * mouse position instead. The scan stops at the first match, so later touches are ignored that
 * frame.
 */
using UnityEngine;

public class GlobalInputHandler : MonoBehaviour
{
    float mTouchStartTime;

    void Update()
    {
        bool touchBegan = false;
        bool touchEnded = false;
        Vector2 touchPosition = Vector2.zero;

        if (Input.touchSupported)
        {
            for (int i = 0; i < Input.touchCount; i++)
            {
                Touch touch = Input.GetTouch(i);
                if (touch.phase == TouchPhase.Began)
                {
                    touchBegan = true;
                    touchPosition = touch.position;
                    break;
                }
                else if (touch.phase == TouchPhase.Ended)
                {
                    touchEnded = true;
                    touchPosition = touch.position;
                    break;
                }
            }
        }
        else
        {
            touchBegan = Input.GetMouseButtonDown(0);
            touchEnded = Input.GetMouseButtonUp(0);
            touchPosition = Input.mousePosition;
        }

        if (touchBegan)
        {
        }
        else if(touchEnded)
        {
        }
    }
}
