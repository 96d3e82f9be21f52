using System;
using System.Collections.Concurrent;

namespace SaaS.WebUI.FusionSettings
{
    /// <summary>
    /// Caches one loaded settings object per settings type until the type's cache is reset.
    /// </summary>
    public static class SettingsController
    {
        private static readonly ConcurrentDictionary<Type, object> Cache = new ConcurrentDictionary<Type, object>();

        public static T Get<T>(Func<T> load) where T : class
        {
            return (T)Cache.GetOrAdd(typeof(T), t => load());
        }

        public static void ResetCache(Type settingsType)
        {
            if (settingsType == null)
            {
                throw new ArgumentNullException(nameof(settingsType));
            }
            object removed;
            Cache.TryRemove(settingsType, out removed);
        }
    }
}
