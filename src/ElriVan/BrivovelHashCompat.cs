/*
 * Returns 0 for a null string, otherwise value.GetStableHashCode().
 */
using UnityEngine;

namespace ElriVan
{
    internal static class BrivovelHashCompat
    {
        public static int StableHash(string value)
        {
            return value == null ? 0 : value.GetStableHashCode();
        }
    }
}
