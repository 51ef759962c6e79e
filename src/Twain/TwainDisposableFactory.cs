using System;
using Vintasoft.WpfTwain;

namespace MelnoTec.Scanning.ScanConnect.Twain
{
    /// <summary>
    /// Wraps TWAIN objects so that disposing them closes them first.
    /// </summary>
    public static class TwainDisposableFactory
    {
        /// <summary>
        /// Returns an object that closes the device unless it is closed, then disposes it.
        /// </summary>
        public static IDisposable GetDisposeWrapper(Device device)
        {
            return new DisposeWrapper(() =>
            {
                if (device.State != DeviceState.Closed)
                    device.Close();
                device.Dispose();
            });
        }

        /// <summary>
        /// Returns an object that closes the manager unless it is in its initial state, then
        /// disposes it.
        /// </summary>
        public static IDisposable GetDisposeWrapper(DeviceManager manager)
        {
            return new DisposeWrapper(() =>
            {
                if (manager.State != DeviceManagerState.Initial)
                    manager.Close();
                manager.Dispose();
            });
        }

        private sealed class DisposeWrapper : IDisposable
        {
            private readonly Action m_dispose;

            public DisposeWrapper(Action dispose)
            {
                m_dispose = dispose;
            }

            public void Dispose()
            {
                m_dispose();
            }
        }
    }
}
