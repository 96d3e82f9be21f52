/*
 * Validates named query-string values of the current HTTP request by throwing rather than
 * returning a result. AssertText applies a null check, then AssertLength's bounds check, then a
 * character whitelist, so the first rule that fails decides which exception is thrown.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.SqlServer.Management.Common;

namespace SaaS.WebUI
{
    public class QueryString
    {
        //Regex to validate querystring parameters – acceptable characters are - a-z,A-Z,0-9,_,-,#,.,(,),space
        private static readonly Regex Textparam = new Regex("[^a-zA-Z0-9-_#.() ]");

        public static void AssertText(string name, int minlength, int maxlength)
        {
            var QueryStringvalue = HttpContext.Current.Request.QueryString[name];
            if (QueryStringvalue == null) 
            {
                throw new ArgumentNullException(name);
            }
            AssertLength(name, minlength, maxlength);
            // The pattern matches any single character outside the allowed set, so one match is
            // enough to reject the value: "ab;c" fails on the semicolon.
            if (QueryString.Textparam.IsMatch(QueryStringvalue))
            {
                throw new InvalidArgumentException("Invalid characters in " + name);
            }
        }

        public static void AssertLength(string name, int minlength, int maxlength)
        {
            var QueryStringvalue = HttpContext.Current.Request.QueryString[name];
            if (QueryStringvalue == null)
            {
                throw new ArgumentNullException(name);
            }
            int length = QueryStringvalue.Length;
            // Both bounds are inclusive: with 1 and 10, lengths 1 through 10 pass and an empty
            // value fails.
            if (length < minlength || length > maxlength)
            {
                throw new InvalidArgumentException("Invalid length:" + QueryStringvalue);
            }
        }
    }
}
