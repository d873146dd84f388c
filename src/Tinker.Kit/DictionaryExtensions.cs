using System.Collections.Generic;

namespace Tinker.Kit {
    public static class DictionaryExtensions {
        // adds the value, or replaces the one the key holds
        public static void Set<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value) {
            dictionary[key] = value;
        }
    }
}
