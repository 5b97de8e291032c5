using System;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// A shared interface for components to mark themselves as singleton objects
/// </summary>
internal interface ISingletonMonoBehaviour
{
    /// <summary>
    /// True when this component is the singleton instance.
    /// </summary>
    bool isSingletonObject { get; }
}
