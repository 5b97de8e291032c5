using System;

namespace EVVONEX.Unity
{
	/// <summary>
	/// An asset load of type T: the loaded asset (null until it succeeded) and the callback run when
	/// the request finishes.
	/// </summary>
	public interface IAssetRequest<T> : IAssetRequest where T : class
	{
		T asset { get; }

		Action<IAssetRequest<T>> callback { get; set; }
	}
}
