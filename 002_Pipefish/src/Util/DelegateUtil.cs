/*
 * Combines two delegates of an unconstrained type T through object casts.
 */
using System;

namespace Pipefish.Util
{
    internal static class DelegateUtil
    {
        public static T Combine<T>(T first, T second)
        {
            return (T) (object) Delegate.Combine((Delegate) (object) first, (Delegate) (object) second);
        }
    }
}
