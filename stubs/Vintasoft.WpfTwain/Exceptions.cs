// Stand-in for the VintaSoft WPF TWAIN SDK, which no registry here serves: its exceptions.
using System;

namespace Vintasoft.WpfTwain
{
    /// <summary>
    /// A TWAIN error.
    /// </summary>
    public class TwainException : Exception
    {
        public TwainException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A TWAIN device error.
    /// </summary>
    public class TwainDeviceException : TwainException
    {
        public TwainDeviceException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A TWAIN device manager error.
    /// </summary>
    public class TwainDeviceManagerException : TwainException
    {
        public TwainDeviceManagerException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// An error reading or writing a device capability.
    /// </summary>
    public class TwainDeviceCapabilityException : TwainDeviceException
    {
        public TwainDeviceCapabilityException(string message) : base(message)
        {
        }
    }
}
