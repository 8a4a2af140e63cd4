/*
 * Reads typed values from an ApplicationDataContainer, returning default(T) or a given fallback
 * when the key is absent. A value that is present is cast directly, so a stored value of another
 * type throws InvalidCastException.
 */
using Windows.Storage;

namespace Valrerex.AdSdk
{
    internal static class ExtensionMethods
    {
        internal static T GetValue<T>(this ApplicationDataContainer container, string key)
        {
            if (!container.Values.ContainsKey(key))
            {
                return default(T);
            }
            return (T)container.Values[key];
        }

        internal static T GetValue<T>(this ApplicationDataContainer container, string key, T defaultValue)
        {
            if (!container.Values.ContainsKey(key))
            {
                return defaultValue;
            }
            return (T)container.Values[key];
        }
    }
}
