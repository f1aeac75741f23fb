/*
 * Lists the cache lifetimes a CachedItem can be created with.
 */
namespace Common.Common.Enumerations
{
    public enum CacheDurationEnum
    {
        /// <summary>Until midnight.</summary>
        Today
    }
}
