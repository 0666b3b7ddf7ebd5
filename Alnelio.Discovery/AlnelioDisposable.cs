/*
 * Base for disposable types: subclasses supply managed and unmanaged cleanup, and Dispose() or the
 * finalizer runs both steps and swallows any exception either throws. Once a run finishes, later
 * calls return without doing anything.
 */
namespace Alnelio.Discovery
{
    using System;

    internal abstract class AlnelioDisposable : IDisposable
    {
        private bool _disposed;
        protected abstract void DisposeManaged();
        protected abstract void DisposeUnManaged();

        public void Dispose()
        {
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            catch { }
        }
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            // Managed cleanup runs only from Dispose(), because the finalizer passes false and
            // other managed objects may already be finalized by then.
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                catch { }
            }

            try
            {
                DisposeUnManaged();
            }
            catch { }

            _disposed = true;
        }
        ~AlnelioDisposable()
        {
            try
            {
                Dispose(false);
            }
            catch { }
        }
    }
}
