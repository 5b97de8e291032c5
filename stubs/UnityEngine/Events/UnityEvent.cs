// Stand-in for the Unity engine: UnityEngine.Events.UnityEvent and its generic forms.
using System;

namespace UnityEngine.Events
{
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { AddDelegate(call); }

        public void Invoke()
        {
            foreach (var d in GetDelegates())
            {
                try { ((UnityAction)d)(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    [Serializable]
    public abstract class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { AddDelegate(call); }

        public void Invoke(T0 arg0)
        {
            foreach (var d in GetDelegates())
            {
                try { ((UnityAction<T0>)d)(arg0); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
