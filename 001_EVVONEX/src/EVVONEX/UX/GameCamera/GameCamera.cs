/*
 * Declares an empty internal class with no fields or methods.
 */
using UnityEngine;

namespace EVVONEX.UX.GameCamera
{
    class GameCamera
    {
    }
}
