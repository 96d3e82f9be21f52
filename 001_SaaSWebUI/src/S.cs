/*
 * Static helpers that look up UI strings in the Strings resource by MakeKey of the source text,
 * for the current request's language pack culture, and fall back to the source text when no entry
 * exists. _S and _M return plain strings, optionally formatted with arguments. _E returns an
 * ExceptionMessage that keeps the source text beside the localized one and records whether a
 * translation was found. The IStringLocalizator members forward to these static methods.
 */
using System;
using System.Text;

using SaaS.Shared;
using System.IO;
using DataLayer;
using SaaS.WebUI.Context;

namespace SaaS.WebUI
{
    /// <summary>
    /// Хелпер локализации строк
    /// </summary>
    public class S : BaseLocalizationResourceWrapper, IStringLocalizator
    {
        /// <summary>
        /// Has no try block, so lookup errors propagate, unlike in _S.
        /// </summary>
        public static string _M(string str)
        {
            Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
            return Resources.Strings.ResourceManager.GetString(MakeKey(str), CurrentLanguagePackCulture(httpContext.Request)) ?? str;
        }

        /// <summary>
        /// The string[] is passed as the format arguments; for example, '{0} of {1}' with ['2','5']
        /// gives '2 of 5'.
        /// </summary>
        public static string _M(string str, string[] args)
        {
            Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
            string format = Resources.Strings.ResourceManager.GetString(MakeKey(str), CurrentLanguagePackCulture(httpContext.Request)) ?? str;
            object[] formatArgs = args;
            string result = string.Format(format, formatArgs);
            return result;
        }

        /// <summary>
        /// A FileNotFoundException or NullReferenceException from the lookup is swallowed, and the
        /// untranslated input is returned.
        /// </summary>
        public static string _S(string str)
        {
            try
            {
                Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
                return Resources.Strings.ResourceManager.GetString(MakeKey(str), CurrentLanguagePackCulture(httpContext.Request)) ?? str;
            }
            catch (FileNotFoundException)
            {
            }
            catch (NullReferenceException)
            {
            }
            return str;
        }

        /// <summary>
        /// Uses the given context, or the current one when it is null. After a swallowed lookup
        /// error it formats the untranslated string with the same args, and a FormatException from
        /// string.Format is not caught.
        /// </summary>
        public static string _S(string format, Microsoft.AspNetCore.Http.HttpContext context, params object[] args)
        {
            try
            {
                var currentContext = context ?? ContextConverter.Convert(System.Web.HttpContext.Current);
                string fmt = Resources.Strings.ResourceManager.GetString(MakeKey(format), CurrentLanguagePackCulture(currentContext.Request)) ?? format;
                return string.Format(fmt, args);
            }
            catch (FileNotFoundException)
            {
            }
            catch (NullReferenceException)
            {
            }
            return string.Format(format, args);
        }

        public static string _S(string format, params object[] args)
        {
            try
            {
                Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
                string fmt = Resources.Strings.ResourceManager.GetString(MakeKey(format), CurrentLanguagePackCulture(httpContext.Request)) ?? format;
                return string.Format(fmt, args);
            }
            catch (FileNotFoundException)
            {
            }
            catch (NullReferenceException)
            {
            }
            return string.Format(format, args);
        }

        /// <summary>
        /// InternalMessage always keeps the untranslated text, and IsLocalized is true only when
        /// the resource had an entry. Example: a key with no entry gives LocalizedMessage equal to
        /// str and IsLocalized false.
        /// </summary>
        public static ExceptionMessage _E(string str, Microsoft.AspNetCore.Http.HttpRequest request)
        {
            string localizedMessage = null;
            try
            {
                Microsoft.AspNetCore.Http.HttpRequest httpRequest = request ?? ContextConverter.Convert(System.Web.HttpContext.Current).Request;
                localizedMessage = Resources.Strings.ResourceManager.GetString(MakeKey(str), CurrentLanguagePackCulture(httpRequest));
            }
            catch (FileNotFoundException)
            {
            }
            catch (NullReferenceException)
            {
            }
            return new ExceptionMessage
            {
                InternalMessage = str,
                LocalizedMessage = localizedMessage ?? str,
                IsLocalized = (localizedMessage != null)
            };
        }

        /// <summary>
        /// Only FileNotFoundException is caught here, and with no current context a null request is
        /// passed to CurrentLanguagePackCulture.
        /// </summary>
        public static ExceptionMessage _E(string str)
        {
            string localizedMessage = null;
            try
            {
                Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
                localizedMessage = Resources.Strings.ResourceManager.GetString(MakeKey(str), CurrentLanguagePackCulture(httpContext?.Request));
            }
            catch (FileNotFoundException)
            {
            }
            return new ExceptionMessage
            {
                InternalMessage = str,
                LocalizedMessage = localizedMessage ?? str,
                IsLocalized = (localizedMessage != null)
            };
        }

        /// <summary>
        /// Both messages are formatted with the same args: InternalMessage from the source format,
        /// and LocalizedMessage from the translation, or from the source when there is none.
        /// </summary>
        public static ExceptionMessage _E(string format, Microsoft.AspNetCore.Http.HttpRequest request, params object[] args)
        {
            string localizedFormat = null;
            try
            {
                Microsoft.AspNetCore.Http.HttpRequest httpRequest = request ?? ContextConverter.Convert(System.Web.HttpContext.Current)?.Request;
                localizedFormat = Resources.Strings.ResourceManager.GetString(MakeKey(format), CurrentLanguagePackCulture(httpRequest));
            }
            catch (FileNotFoundException)
            {
            }
            return new ExceptionMessage
            {
                InternalMessage = string.Format(format, args),
                LocalizedMessage = string.Format(localizedFormat ?? format, args),
                IsLocalized = (localizedFormat != null)
            };
        }

        public static ExceptionMessage _E(string format, params object[] args)
        {
            string localizedFormat = null;
            try
            {
                Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
                localizedFormat = Resources.Strings.ResourceManager.GetString(MakeKey(format), CurrentLanguagePackCulture(httpContext?.Request));
            }
            catch (FileNotFoundException)
            {
            }
            return new ExceptionMessage
            {
                InternalMessage = string.Format(format, args),
                LocalizedMessage = string.Format(localizedFormat ?? format, args),
                IsLocalized = (localizedFormat != null)
            };
        }

        #region IStringLocalizator

        string IStringLocalizator._S(string str)
        {
            return _S(str);
        }

        /// <summary>
        /// The request argument is not passed on; _S reads the current HTTP context instead.
        /// </summary>
        string IStringLocalizator._S(string str, Microsoft.AspNetCore.Http.HttpRequest request)
        {
            return _S(str);
        }

        string IStringLocalizator._S(string format, Microsoft.AspNetCore.Http.HttpRequest request, string[] args)
        {
            return _S(format, args);
        }

        string IStringLocalizator._S(string format, string[] args)
        {
            return _S(format, args);
        }

        ExceptionMessage IStringLocalizator._E(string str)
        {
            return _E(str);
        }

        ExceptionMessage IStringLocalizator._E(string str, Microsoft.AspNetCore.Http.HttpRequest request)
        {
            return _E(str, request);
        }

        ExceptionMessage IStringLocalizator._E(string format, Microsoft.AspNetCore.Http.HttpRequest request, string[] args)
        {
            return _E(format, request, args);
        }

        ExceptionMessage IStringLocalizator._E(string format, string[] args)
        {
            return _E(format, args);
        }

        #endregion
    }
}
