/*
 * Contract of a string cache keyed by string, whose entries are stored with an expiry time.
 */
using System;

namespace Uno.Authentication.Token
{
    public interface ITokenCache
    {
        bool TryGetValue(string key, out string value);

        void SetValue(string key, string value, DateTime validTo);

        void Remove(string key);
    }
}
