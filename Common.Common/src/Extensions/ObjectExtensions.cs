/*
 * Small reflection and null-check helpers used as extension methods on any object.
 */
using System.Reflection;

namespace Common.Common.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Sets only public instance properties that have a setter; an unknown or read-only name is
        /// skipped without error, and the same object is returned for chaining. A null `obj` throws
        /// at `GetType`.
        /// </summary>
        public static object TrySetProperty(this object obj, string property, object value)
        {
            PropertyInfo prop = obj.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance);
            if (prop.IsNotNull() && prop.CanWrite)
            {
                prop.SetValue(obj, value, null);
            }
            return obj;
        }
        public static bool IsNull(this object obj)
        {
            return obj == null;
        }
        public static bool IsNotNull(this object obj)
        {
            return !obj.IsNull();
        }
        /// <summary>
        /// For string arguments this overload wins over the object one, so its result follows
        /// `IsNullOrEmpty` rather than a plain null test.
        /// </summary>
        public static bool IsNotNull(this string obj)
        {
            return !obj.IsNullOrEmpty();
        }
    }
}
