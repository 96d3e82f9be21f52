using System;
using Microsoft.AspNetCore.Http;


namespace DataLayer {
    using SaaS.Shared;

    public partial class S : SaaS.Shared.BaseLocalizationResourceWrapper, SaaS.Shared.IStringLocalizator
    {
        public static String _S(String str, HttpRequest request)
        {
            return Strings.ResourceManager.GetString(MakeKey(str),
                       CurrentLanguagePackCulture(request)) ?? str;
        }
        public static String _S(String str)
        {
            return Strings.ResourceManager.GetString(MakeKey(str)) ?? str;
        }
        public static String _S(HttpRequest request, string format, params object[] args)
        {
            return string.Format(Strings.ResourceManager.GetString(MakeKey(format), CurrentLanguagePackCulture(request)) ?? format, args);
        }
        public static String _S(string format, params object[] args)
        {
            return string.Format(Strings.ResourceManager.GetString(MakeKey(format)) ?? format, args);
        }

        public static ExceptionMessage _E(String str, HttpRequest request)
        {
            var translated = Strings.ResourceManager.GetString(MakeKey(str), CurrentLanguagePackCulture(request));
            return new ExceptionMessage()
            {
                InternalMessage = str,
                LocalizedMessage = translated ?? str,
                IsLocalized = (translated != null)
            };
        }
        public static ExceptionMessage _E(String str)
        {
            var translated = Strings.ResourceManager.GetString(MakeKey(str));
            return new ExceptionMessage()
            {
                InternalMessage = str,
                LocalizedMessage = translated ?? str,
                IsLocalized = (translated != null)
            };
        }
        public static ExceptionMessage _E(HttpRequest request, string format, params object[] args)
        {
            var translated = Strings.ResourceManager.GetString(MakeKey(format), CurrentLanguagePackCulture(request));
            return new ExceptionMessage()
            {
                InternalMessage = Html.HtmlHelper.EncodeHtmlIfAny(string.Format(format, args)),
                LocalizedMessage = Html.HtmlHelper.EncodeHtmlIfAny(string.Format(translated ?? format, args)),
                IsLocalized = (translated != null)
            };
        }
        public static ExceptionMessage _E(string format, params object[] args)
        {
            var translated = Strings.ResourceManager.GetString(MakeKey(format));
            return new ExceptionMessage()
            {
                InternalMessage = Html.HtmlHelper.EncodeHtmlIfAny(string.Format(format, args)),
                LocalizedMessage = Html.HtmlHelper.EncodeHtmlIfAny(string.Format(translated ?? format, args)),
                IsLocalized = (translated != null)
            };
        }

        string IStringLocalizator._S(string str, HttpRequest request)
        {
            return _S(str, request);
        }

        string IStringLocalizator._S(string str)
        {
            return _S(str);
        }

        string IStringLocalizator._S(string str, HttpRequest request, params string[] args)
        {
            return _S(request, str, args);
        }
        string IStringLocalizator._S(string str, params string[] args)
        {
            return _S(str, args);
        }
        ExceptionMessage IStringLocalizator._E(string str, HttpRequest request)
        {
            return _E(str, request);
        }

        ExceptionMessage IStringLocalizator._E(string str)
        {
            return _E(str);
        }

        ExceptionMessage IStringLocalizator._E(string str, HttpRequest request, params string[] args)
        {
            return _E(request, str, args);
        }

        ExceptionMessage IStringLocalizator._E(string str, params string[] args)
        {
            return _E(str, args);
        }
    }
}
