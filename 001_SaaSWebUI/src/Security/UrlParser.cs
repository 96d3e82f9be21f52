using System;
using System.Text.RegularExpressions;
using SaaS.Exceptions;

namespace SaaS.WebUI.Security
{
    #region Declaration section
    /// <summary>
    /// Contains some information about the requested url resource.
    /// </summary>
    internal class ResourceInfo
    {
        /// <summary>
        /// Requested resource name with relative path. E.g. "Service/File".
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// Requested operation/method if any, empty if not any
        /// </summary>
        public string Method { get; set; }
    }
    #endregion

    /// <summary>
    /// Parses url and retrieves some useful information from it.
    /// </summary>
    internal class UrlParser
    {
        private readonly string _url;
        // Initialize it with empty value, which means that it has not been set yet
        private bool? _serviceCall;
        // Initialize it with empty value, which means that it has not been set yet
        private bool? _handlerCall;
        // Initialize it with empty value, which means that it has not been set yet
        private bool? _pageCall;
        // Initialize it with empty value, which means that it has not been set yet
        private bool? _wcfCall;

        public UrlParser(string url)
        {
            _url = url;
        }

        #region Interface

        /// <summary>
        /// Returns true if it is called via a web service call.
        /// </summary>
        public bool ServiceCall
        {
            get
            {
                if (!_serviceCall.HasValue)
                {
                    _serviceCall = _url.IndexOf(@".asmx/", StringComparison.OrdinalIgnoreCase) > -1
                        && _url.IndexOf(@".asmx/js", StringComparison.OrdinalIgnoreCase) == -1;
                }

                return _serviceCall.Value;
            }
        }

        /// <summary>
        /// Returns true if it is called via a handler.
        /// </summary>
        public bool HandlerCall
        {
            get
            {
                if (!_handlerCall.HasValue)
                {
                    _handlerCall = (_url.IndexOf(@".ashx", StringComparison.OrdinalIgnoreCase) > -1);
                }

                return _handlerCall.Value;
            }
        }

        /// <summary>
        /// Returns true if it is called via a page call.
        /// </summary>
        public bool PageCall
        {
            get
            {
                if (!_pageCall.HasValue)
                {
                    _pageCall = (_url.IndexOf(@".aspx", StringComparison.OrdinalIgnoreCase) > -1);
                }

                return _pageCall.Value;
            }
        }

        /// <summary>
        /// Returns true if it is called via a WCF service call.
        /// </summary>
        public bool WcfCall
        {
            get
            {
                if (!_wcfCall.HasValue)
                {
                    _wcfCall = (_url.IndexOf(@".svc", StringComparison.OrdinalIgnoreCase) > -1);
                }

                return _wcfCall.Value;
            }
        }

        /// <summary>
        /// Returns a base url and method name of the requested url.
        /// </summary>
        /// <param name="sMethodName">A method name is returned in this param (null if it is not a web service call).</param>
        /// <returns>An required web resource relative path (without params and method name).</returns>
        public string GetResourceInfo(out string sMethodName)
        {
            // get extension
            string sExtension;
            if (ServiceCall)
            {
                sExtension = @"asmx";
            }
            else if (HandlerCall)
            {
                sExtension = @"ashx";
            }
            else if (PageCall)
            {
                sExtension = @"aspx";
            }
            else if (WcfCall)
            {
                sExtension = @"svc";
            }
            else
            {
                throw new ApplicationException(S._S("UrlParser::GetResourceInfo - unsupported request type"));
            }

            var regexp = @"^/(.*/?[^/]+)\." + sExtension + @"/?(.*)$";

            var match = Regex.Match(_url, regexp, RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ApplicationException(S._S("UrlParser::GetResourceInfo - unknown error"));
            }

            // extracts a method name from url if any
            sMethodName = ServiceCall ? match.Groups[2].Value : null;
            return match.Groups[1].Value.ToLower();
        }

        public bool SessionLogoutCall
        {
            get
            {
                return _url.EndsWith("Session.asmx/Logout", StringComparison.OrdinalIgnoreCase);
            }
        }
        #endregion
    }
}
