// Stand-in for Unity's AOT.MonoPInvokeCallbackAttribute: marks a static method that native code
// calls back through a delegate. It only carries the delegate type; nothing reads it here.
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
            Type = type;
        }

        /// <summary>The delegate type the method is handed to native code as.</summary>
        public Type Type { get; private set; }
    }
}
