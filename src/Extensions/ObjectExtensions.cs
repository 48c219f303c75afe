/*
 * Returns a reference unchanged when it is not null, and otherwise throws
 * InvalidOperationException with the given message.
 */
using System;

namespace zaldeRia.Setup.Extensions
{
    public static class ObjectExtensions
    {
        public static T NotNull<T>(this T value, string message) where T : class
        {
            return value ?? throw new InvalidOperationException(message);
        }
    }
}
