/*
 * Helpers for resource wrappers. MakeKey turns a null key into an empty string.
 * CurrentLanguagePackCulture picks a culture from the request's HttpContext.Items and falls back
 * to the current UI culture when there is no context or no usable entry.
 */
using System;
using System.Globalization;
using Microsoft.AspNetCore.Http;

namespace SaaS.Shared
{
    public abstract class BaseLocalizationResourceWrapper
    {
        private const string LanguagePackCultureItem = "SessionLanguagePackCulture";
        private const string LanguagePackItem = "SessionLanguagePack";

        protected static string MakeKey(string str)
        {
            return str ?? string.Empty;
        }

        protected static CultureInfo CurrentLanguagePackCulture(HttpRequest request)
        {
            var items = request?.HttpContext?.Items;
            if (items == null)
            {
                return CultureInfo.CurrentUICulture;
            }

            object value;
            // A CultureInfo stored under the culture item is used as is.
            if (items.TryGetValue(LanguagePackCultureItem, out value) && value is CultureInfo)
            {
                return (CultureInfo)value;
            }

            // If the culture item holds a string, that string is the culture name; otherwise the
            // language-pack item is tried. A name that is not a known culture is ignored below,
            // and the UI culture is used instead.
            var name = (value as string) ?? (items.TryGetValue(LanguagePackItem, out value) ? value as string : null);
            if (!string.IsNullOrEmpty(name))
            {
                try
                {
                    return CultureInfo.GetCultureInfo(name);
                }
                catch (CultureNotFoundException)
                {
                }
            }

            return CultureInfo.CurrentUICulture;
        }
    }
}
