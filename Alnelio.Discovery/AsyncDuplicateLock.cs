/*
 * Gives mutual exclusion per key: Lock blocks the calling thread until no other holder of an equal
 * key is inside, and disposing the returned object lets the next one in. A static dictionary
 * shared by every instance maps each key to a one-slot SemaphoreSlim and a count of callers that
 * hold it or wait on it. The entry is dropped when that count returns to zero, so idle keys keep
 * no semaphore.
 */
namespace Alnelio.Discovery
{
    using System.Collections.Generic;
    using System;
    using System.Threading;

    public sealed class AsyncDuplicateLock
    {
        private sealed class RefCounted<T>
        {
            public RefCounted(T value)
            {
                RefCount = 1;
                Value = value;
            }

            public int RefCount { get; set; }
            public T Value { get; private set; }
        }

        private static readonly Dictionary<object, RefCounted<SemaphoreSlim>> SemaphoreSlims = new Dictionary<object, RefCounted<SemaphoreSlim>>();

        private SemaphoreSlim GetOrCreate(object key)
        {
            RefCounted<SemaphoreSlim> item;

            lock (SemaphoreSlims)
            {
                if (SemaphoreSlims.TryGetValue(key, out item))
                {
                    // The count covers waiters as well as the holder, so the entry outlives every
                    // caller still queued on it.
                    ++item.RefCount;
                }
                else
                {
                    item = new RefCounted<SemaphoreSlim>(new SemaphoreSlim(1, 1));
                    SemaphoreSlims[key] = item;
                }
            }

            return item.Value;
        }

        public IDisposable Lock(object key)
        {
            GetOrCreate(key).Wait();

            return new Releaser { Key = key };
        }

        private sealed class Releaser : IDisposable
        {
            public object Key { get; set; }

            public void Dispose()
            {
                RefCounted<SemaphoreSlim> item;
                lock (SemaphoreSlims)
                {
                    item = SemaphoreSlims[Key];
                    --item.RefCount;
                    if (item.RefCount == 0) SemaphoreSlims.Remove(Key);
                }

                // Release happens outside the dictionary lock. Removal only happens at count zero,
                // so no queued waiter loses the semaphore it is blocked on.
                item.Value.Release();
            }
        }
    }
}
