using System;

namespace Common.Common.Generics
{
    /// <summary>
    /// One lazily created, thread-safe instance of T for the whole process.
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());

        public static T Instance => instance.Value;
    }
}
