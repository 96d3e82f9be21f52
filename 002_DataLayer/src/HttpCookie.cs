/*
 * Holds cookie data: name, value, Secure and HttpOnly flags, a path defaulting to "/", an expiry
 * defaulting to DateTime.MinValue, and a header dictionary of sub-values. HasKeys is true only
 * when that dictionary exists and has at least one entry.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;

namespace DataLayer
{
    public class HttpCookie
    {
        public HttpCookie(string name, string value)
        {
            Name = name;
            Value = value;
            Values = new HeaderDictionary(new Dictionary<string, StringValues>());
        }
        public string Name { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public string Path { get; set; } = "/";
        public DateTime Expires { get; set; } = DateTime.MinValue;
        public string Value { get; set; }
        public bool HasKeys => Values?.Count > 0;
        public IHeaderDictionary Values { get; set; }
    }
}
