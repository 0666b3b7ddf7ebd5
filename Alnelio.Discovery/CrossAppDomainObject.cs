/*
 * Base for objects reached across AppDomains by reference. A null lifetime service means the
 * remoting lease never expires. Dispose(), or the finalizer, disconnects the object and every
 * nested object a subclass lists, then marks itself disposed.
 */
namespace Alnelio.Discovery
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Lifetime;

    public abstract class CrossAppDomainObject : MarshalByRefObject, IDisposable
    {
        protected virtual IEnumerable<MarshalByRefObject> NestedMarshalByRefObjects
        {
            get { yield break; }
        }

        ~CrossAppDomainObject()
        {
            Dispose(false);
        }

        private bool _disposed;

        private void Disconnect()
        {
            RemotingServices.Disconnect(this);
            foreach (var m in NestedMarshalByRefObjects)
            {
                RemotingServices.Disconnect(m);
            }
        }

        /// <summary>
        /// Returning null gives an unlimited lease, so the object stays reachable until
        /// disconnected. Sealing keeps subclasses from bringing a lease back.
        /// </summary>
        public sealed override object InitializeLifetimeService() { return null; }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            Disconnect();

            _disposed = true;
        }
    }
}
