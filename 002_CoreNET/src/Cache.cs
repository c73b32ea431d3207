/*
 * Caches a loader's result and reloads it when it is missing or older than a timeout in seconds.
 * One lock serializes every read and invalidation.
 */
using System;

namespace Core.NET
{
    public class Cache<T> where T : class
    {
        private T             Data;
        private DateTime      When;
        private readonly Func<T> Loader;
        private readonly UInt32  Timeout;
        private readonly object Lock = new object();

        /// <summary>
        /// <paramref name="timeout"/> is the number of seconds after which the cached valus times-out
        /// </summary>
        public Cache(Func<T> loader, UInt32 timeout)
        {
            if (loader == null)
            {
                throw new ArgumentNullException("loader");
            }
            Loader = loader;
            Timeout = timeout;
        }

        public T GetData()
        {
            // The loader runs while the lock is held, so concurrent callers wait for one load
            // instead of loading twice.
            lock (Lock)
            {
                // With Timeout 60, a value 60 s old is still returned, because 60 is not greater
                // than 60, and one 60.5 s old is reloaded. A null result from the loader causes a
                // reload on every call.
                if ((Data == null) || ((DateTime.UtcNow - When).TotalSeconds > Timeout))
                {
                    Data = Loader.Invoke();
                    When = DateTime.UtcNow;
                }
                return Data;
            }
        }

        public void Invalidate()
        {
            lock (Lock)
            {
                // Clearing Data is enough, because GetData reloads whenever Data is null.
                Data = null;
            }
        }
    }
}
