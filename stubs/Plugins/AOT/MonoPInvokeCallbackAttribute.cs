// Stand-in for Unity's AOT.MonoPInvokeCallbackAttribute: marks a static method that native code
// calls back through a delegate. It takes the delegate type and keeps nothing: nothing reads it here.
using System;

namespace AOT
{
    /// <summary>
    /// Marks a method as a callback from native code, naming the delegate type it is passed as.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }
}
