/*
 * Maps a fixed set of currency coin prefab names to their worth in vanilla coins and converts
 * stacks of them. Unknown or empty names give false or zero.
 */
using System;
using System.Collections.Generic;

namespace ElriVan
{
    internal static class SyrinoCurrencyCompat
    {
        internal const string PluginGuid = "SyrinoCurrency.rwc";

        private static readonly Dictionary<string, int> CoinValues = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "RWc_Deer", 1 },
            { "RWc_Bear", 5 },
            { "RWc_Snake", 10 },
            { "RWc_Wolf", 25 },
            { "RWc_Lion", 100 },
            { "RWc_Raven", 1000 }
        };

        internal static bool TryConvertToVanillaCoins(
            string prefabName,
            int amount,
            out int coinAmount,
            out string error)
        {
            coinAmount = 0;
            error = null;

            int coinValue;
            if (string.IsNullOrEmpty(prefabName) || !CoinValues.TryGetValue(prefabName, out coinValue))
                return false;

            // The product is formed in long, so even 1000 times Int32.MaxValue cannot overflow.
            // For example, 3 RWc_Wolf gives 3 × 25 = 75.
            long total = (long)amount * coinValue;
            // A zero, negative or too-large total still returns true, but with coinAmount 0 and
            // error set, so callers must check error as well as the result. False means only that
            // the prefab is not a known coin.
            if (total <= 0 || total > int.MaxValue)
            {
                error =
                    "fallback value for '" + prefabName +
                    "' exceeds Int32.MaxValue";
                return true;
            }

            coinAmount = (int)total;
            return true;
        }

        internal static bool IsKnownCurrencyPrefab(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) &&
                CoinValues.ContainsKey(prefabName);
        }

        internal static int GetCoinValue(string prefabName)
        {
            int coinValue;
            return !string.IsNullOrEmpty(prefabName) && CoinValues.TryGetValue(prefabName, out coinValue)
                ? coinValue
                : 0;
        }
    }
}
