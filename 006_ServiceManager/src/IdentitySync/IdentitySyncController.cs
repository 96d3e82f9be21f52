/*
 * Disposable type whose Dispose only sets IsDisposed to true; repeated calls leave it true.
 */
using System;

namespace ServiceManager.IdentitySync
{
    public sealed class IdentitySyncController : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}
