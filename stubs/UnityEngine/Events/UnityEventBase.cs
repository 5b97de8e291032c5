// Stand-in for the Unity engine: UnityEngine.Events.UnityEventBase.
// Holds the runtime listeners (added with AddListener). Persistent (inspector-made) listeners do not
// exist here: no scene files are read, so their count is always 0.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    [Serializable]
    public abstract class UnityEventBase
    {
        // Runtime listeners are not copied when the owner is cloned (Object.Instantiate), as in Unity.
        [NonSerialized]
        private readonly List<Delegate> mListeners = new List<Delegate>();

        protected void AddDelegate(Delegate d)
        {
            if (d != null)
                mListeners.Add(d);
        }

        /// <summary>Snapshot of the listeners, so a listener may add/remove listeners while invoked.</summary>
        protected Delegate[] GetDelegates()
        {
            return mListeners.ToArray();
        }

        public void RemoveAllListeners()
        {
            mListeners.Clear();
        }

        public int GetPersistentEventCount()
        {
            return 0;
        }

        public Object GetPersistentTarget(int index)
        {
            throw new ArgumentOutOfRangeException(nameof(index), "no persistent listeners in this event");
        }

        public string GetPersistentMethodName(int index)
        {
            throw new ArgumentOutOfRangeException(nameof(index), "no persistent listeners in this event");
        }
    }
}
