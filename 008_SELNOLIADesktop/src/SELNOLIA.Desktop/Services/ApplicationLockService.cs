/*
 * Detects a second running instance through a named system mutex: Iniciar returns false when the
 * name already exists, and Dispose releases and closes the mutex.
 */
using System;
using System.Threading;

namespace SELNOLIA.Desktop.Services
{
    public sealed class ApplicationLockService : IDisposable
    {
        private Mutex? _mutex;

        public bool Iniciar()
        {
            // When the mutex already exists, creado is false and this thread does not own it, so
            // ReleaseMutex in Dispose throws ApplicationException, which is caught.
            _mutex = new Mutex(
                true,
                "SELNOLIA_ENTERPRISE_INSTANCE",
                out var creado);

            return creado;
        }

        public void Dispose()
        {
            if (_mutex == null)
            {
                return;
            }

            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // El mutex ya fue liberado o pertenece a otro handle.
            }

            _mutex.Dispose();
            // Clearing the field makes a second Dispose call return at once.
            _mutex = null;
        }
    }
}
