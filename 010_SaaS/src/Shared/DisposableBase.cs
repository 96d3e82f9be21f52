/*
 * Implements the dispose pattern once for subclasses: Dispose and the finalizer both route to one
 * guarded method, which does nothing after a release has completed and sets IsDisposed.
 */
using System;

namespace SaaS.Shared
{
    public abstract class DisposableBase : IDisposable
    {
        protected bool IsDisposed { get; private set; }

        ~DisposableBase()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void ReleaseManagedResources()
        {
        }

        protected virtual void ReleaseUnmanagedResources()
        {
        }

        private void Dispose(bool disposing)
        {
            if (IsDisposed)
                return;

            // Managed resources are released only from Dispose, because during finalization the
            // objects they refer to may already have been finalized.
            if (disposing)
                ReleaseManagedResources();
            ReleaseUnmanagedResources();
            IsDisposed = true;
        }
    }
}
