namespace EVVONEX.Unity
{
	/// <summary>
	/// A reference to an object that may be destroyed behind the holder's back (a pooled or
	/// short-lived engine object, such as a playing AudioObject). Get gives null once the object
	/// has been destroyed, using the engine's rule that a destroyed Object equals null.
	/// </summary>
	public class PoolableReference<T> where T : class
	{
		private T mReference;

		/// <summary>
		/// The object, or null when none is set or it has been destroyed (then the reference is
		/// dropped as well).
		/// </summary>
		public T Get()
		{
			if (mReference == null)
			{
				return null;
			}

			var engineObject = mReference as UnityEngine.Object;
			if (!ReferenceEquals(engineObject, null) && engineObject == null)
			{
				mReference = null;
			}
			return mReference;
		}

		public void Set(T reference)
		{
			mReference = reference;
		}
	}
}
