/*
 * Tells whether an exception has a mapping and which web status code it gets.
 */
using System;

namespace Saas.Shared
{
    public interface IExceptionToStatusCodeMapper
    {
        bool ContainMap(Exception exception);

        int GetWebStatusCode(Exception exception);
    }
}
