/*
 * Keeps basic touch state for an RTS mode: touching down sets PointerDown and lifting clears it,
 * both reset TimePointerDown to zero, and moving does nothing; all three handlers are virtual.
 */
using UnityEngine;

namespace EVVONEX.UX.RTS
{
    public class RTSBaseInput
    {
        #region Members

        public RTSBaseModeUX ModeUX;

        public bool PointerDown;
        /// <summary>
        /// Nothing in this class advances this value; both handlers only reset it to zero.
        /// </summary>
        public float TimePointerDown;

        #endregion

        #region IRTSInput

        #region events

        public virtual void OnTouchDown(Vector3 position)
        {
            PointerDown = true;
            TimePointerDown = 0;
        }

        public virtual void OnTouchUp(Vector3 position)
        {
            PointerDown = false;
            TimePointerDown = 0;
        }

        public virtual void OnTouchMove(Vector3 position)
        {
        }

        #endregion

        #endregion

    }
}
