// Stand-in for the VintaSoft WPF TWAIN SDK, which no registry here serves: the device manager. It
// can't reach a TWAIN data source manager, and as the SDK stays unregistered it refuses to open.
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace Vintasoft.WpfTwain
{
    /// <summary>
    /// Manager of the TWAIN devices of one data source manager.
    /// </summary>
    public class DeviceManager : IDisposable
    {
        public DeviceManager(IntPtr windowHandle, CountryCode country, LanguageType language)
        {
            Are32BitDevicesUsed = !Environment.Is64BitProcess;
        }

        public DeviceManager(System.Windows.Window window, CountryCode country, LanguageType language)
            : this(IntPtr.Zero, country, language)
        {
        }

        /// <summary>
        /// Path of the TWAIN data source manager library.
        /// </summary>
        public string TwainDllPath { get; set; }

        /// <summary>
        /// Folder of the adapter service for 32-bit devices.
        /// </summary>
        public string VintasoftTwainServiceExePath { get; set; }

        /// <summary>
        /// Data folder of the adapter service for 32-bit devices.
        /// </summary>
        public string VintasoftTwainServiceDataPath { get; set; }

        /// <summary>
        /// Whether 32-bit devices are used.
        /// </summary>
        public bool Are32BitDevicesUsed { get; private set; }

        public void Use32BitDevices()
        {
            Are32BitDevicesUsed = true;
        }

        public void Use64BitDevices()
        {
            Are32BitDevicesUsed = false;
        }

        /// <summary>
        /// Whether the TWAIN 2 protocol is used.
        /// </summary>
        public bool IsTwain2Compatible { get; set; }

        /// <summary>
        /// Whether the data source manager library exists.
        /// </summary>
        public bool IsTwainAvailable => File.Exists(TwainDllPath);

        public DeviceManagerState State { get; private set; } = DeviceManagerState.Initial;

        /// <summary>
        /// The devices of the opened manager.
        /// </summary>
        public ReadOnlyCollection<Device> Devices { get; } = new ReadOnlyCollection<Device>(Array.Empty<Device>());

        /// <summary>
        /// Opens the data source manager; refused while the SDK is unregistered.
        /// </summary>
        public void Open()
        {
            string message = string.Format(
                "The TWAIN SDK is not registered (registration for '{0}' not accepted).",
                TwainGlobalSettings.RegisteredUser);
            TwainEnvironment.WriteDebugLine(message);
            throw new TwainDeviceManagerException(message);
        }

        public void Close()
        {
            State = DeviceManagerState.Initial;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
