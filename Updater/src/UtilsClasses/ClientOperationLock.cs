/*
 * Gives one process at a time exclusive use of a game folder through a named mutex derived from
 * the folder path. Acquire never waits: it either returns an owning lock or throws, and Dispose
 * must run on the thread that acquired it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// Exclusive local operation for one resolved game root.
    /// </summary>
    public sealed class ClientOperationLock : IDisposable
    {
        private readonly Mutex _mutex;

        private ClientOperationLock(Mutex mutex)
        {
            _mutex = mutex;
        }

        public static ClientOperationLock Acquire(string root)
        {
            // Full path, trimmed trailing separators and upper case make spellings such as
            // "C:\Game\" and "c:\game" map to one name.
            string normalized = Path.GetFullPath(root)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToUpperInvariant();
            string hash;
            using (var sha256 = SHA256.Create())
            {
                // Hashing gives a fixed-length hex name without path separators, which keeps the
                // mutex name valid whatever the folder path is.
                hash = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(normalized)))
                    .Replace("-", "");
            }

            // The Local prefix scopes the mutex to the current session.
            var mutex = new Mutex(false, "Local\\RaldaRaPatch_" + hash);
            bool acquired = false;
            try
            {
                try
                {
                    acquired = mutex.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is owned by the caller once the exception is thrown, so
                    // it counts as acquired.
                    acquired = true;
                }

                if (!acquired)
                {
                    throw new IOException("Another launcher is updating this game folder. Close it and try again.");
                }

                return new ClientOperationLock(mutex);
            }
            catch
            {
                // On any failure the handle is closed before rethrowing, so no unowned mutex
                // handle is left open.
                mutex.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // ReleaseMutex throws unless called from the thread that acquired the mutex.
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}
