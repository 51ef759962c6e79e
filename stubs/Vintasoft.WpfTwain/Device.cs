// Stand-in for the VintaSoft WPF TWAIN SDK, which no registry here serves: a TWAIN device and what
// it hands out. No device can exist while the SDK is unregistered, so nothing is scanned: the
// members hold values, and Open, Close, Acquire and CancelTransfer change the state.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Vintasoft.WpfTwain.ImageEncoders;

namespace Vintasoft.WpfTwain
{
    /// <summary>
    /// A TWAIN device.
    /// </summary>
    public class Device : IDisposable
    {
        internal Device(DeviceInfo info, IList<DeviceCapability> capabilities)
        {
            Info = info;
            Capabilities = new DeviceCapabilityCollection(capabilities);
        }

        public DeviceInfo Info { get; }

        public DeviceCapabilityCollection Capabilities { get; }

        public DeviceState State { get; private set; } = DeviceState.Closed;

        public bool HasFeeder { get; internal set; }

        public bool HasFlatbed { get; internal set; }

        public DocumentFeeder DocumentFeeder { get; internal set; }

        public bool Online { get; internal set; }

        public bool IsAsyncEventsSupported { get; internal set; }

        public DeviceEventId[] AsyncEvents { get; set; }

        public bool ModalUI { get; set; }

        public bool ShowUI { get; set; }

        public bool ShowIndicators { get; set; }

        public bool DisableAfterAcquire { get; set; }

        public TransferMode TransferMode { get; set; }

        public PageAutoSize PageAutoSize { get; set; }

        public PageSize PageSize { get; set; }

        public PixelType PixelType { get; set; }

        public Resolution Resolution { get; set; }

        public float Brightness { get; set; }

        public float Contrast { get; set; }

        public float Threshold { get; set; }

        public BitDepthReductionMode BitDepthReductionMode { get; set; }

        public int XferCount { get; set; }

#pragma warning disable CS0067 // The stand-in acquires no images, so it raises no events.
        public event EventHandler<ImageAcquiringEventArgs> ImageAcquiring;
        public event EventHandler<ImageAcquiringProgressEventArgs> ImageAcquiringProgress;
        public event EventHandler<ImageAcquiredEventArgs> ImageAcquired;
        public event EventHandler ScanCompleted;
        public event EventHandler ScanCanceled;
        public event EventHandler<ScanFailedEventArgs> ScanFailed;
        public event EventHandler ScanFinished;
        public event EventHandler UserInterfaceClosed;
        public event EventHandler<DeviceAsyncEventArgs> AsyncEvent;
#pragma warning restore CS0067

        public PixelType[] GetSupportedPixelTypes()
        {
            return GetValues(DeviceCapabilityId.IPixelType).GetAsEnumArray().Cast<PixelType>().ToArray();
        }

        public TwainValueContainerBase GetSupportedBrightnessValues()
        {
            return GetValues(DeviceCapabilityId.IBrightness);
        }

        public TwainValueContainerBase GetSupportedContrastValues()
        {
            return GetValues(DeviceCapabilityId.IContrast);
        }

        public TwainValueContainerBase GetSupportedThresholdValues()
        {
            return GetValues(DeviceCapabilityId.IThreshold);
        }

        public PageSize[] GetSupportedPageSizes()
        {
            return GetValues(DeviceCapabilityId.ISupportedSizes).GetAsEnumArray().Cast<PageSize>().ToArray();
        }

        public TransferMode[] GetSupportedTransferModes()
        {
            return GetValues(DeviceCapabilityId.IXferMech).GetAsEnumArray().Cast<TransferMode>().ToArray();
        }

        public DeviceEventId[] GetSupportedAsyncEvents()
        {
            return GetValues(DeviceCapabilityId.DeviceEvent).GetAsEnumArray().Cast<DeviceEventId>().ToArray();
        }

        private TwainValueContainerBase GetValues(DeviceCapabilityId id)
        {
            DeviceCapability capability = Capabilities.Find(id);
            if (capability == null)
                throw new TwainDeviceCapabilityException(string.Format("Capability {0} is not supported.", id));
            return capability.GetValue();
        }

        public void Open()
        {
            if (State == DeviceState.Closed)
                State = DeviceState.Opened;
        }

        public void Close()
        {
            State = DeviceState.Closed;
        }

        /// <summary>
        /// Acquire here only sets TransferReady and nothing follows, so State stays there until
        /// CancelTransfer or Close, whereas the SDK goes on to transfer images from the device and
        /// finish the scan.
        /// </summary>
        public void Acquire()
        {
            if (State != DeviceState.Opened)
                throw new TwainDeviceException(string.Format("Device cannot acquire in state {0}.", State));
            State = DeviceState.TransferReady;
        }

        public void CancelTransfer()
        {
            if (State == DeviceState.TransferReady || State == DeviceState.Transferring)
                State = DeviceState.Opened;
        }

        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// A capability of a device.
    /// </summary>
    public class DeviceCapability
    {
        private readonly TwainValueContainerBase m_values;
        private readonly TwainValueContainerBase m_defaultValue;
        private TwainValueContainerBase m_currentValue;

        internal DeviceCapability(DeviceCapabilityId id, DeviceCapabilityUsageMode usageMode,
            TwainValueContainerBase values, TwainValueContainerBase defaultValue)
        {
            Id = id;
            UsageMode = usageMode;
            m_values = values;
            m_defaultValue = defaultValue;
            m_currentValue = defaultValue;
        }

        public DeviceCapabilityId Id { get; }

        public string Name => Id.ToString();

        public DeviceCapabilityUsageMode UsageMode { get; }

        public TwainValueContainerBase GetValue()
        {
            return m_values;
        }

        public TwainValueContainerBase GetDefaultValue()
        {
            return m_defaultValue;
        }

        public TwainValueContainerBase GetCurrentValue()
        {
            return m_currentValue;
        }

        public void SetValue(object value)
        {
            if (!UsageMode.HasFlag(DeviceCapabilityUsageMode.Set))
                throw new TwainDeviceCapabilityException(string.Format("Capability {0} cannot be set.", Name));
            Array values = Array.CreateInstance(value.GetType(), 1);
            values.SetValue(value, 0);
            m_currentValue = new TwainValueContainerBase(TwainValueContainerType.OneValue, values);
        }
    }

    /// <summary>
    /// The capabilities of a device.
    /// </summary>
    public class DeviceCapabilityCollection : ReadOnlyCollection<DeviceCapability>
    {
        internal DeviceCapabilityCollection(IList<DeviceCapability> capabilities) : base(capabilities)
        {
        }

        public DeviceCapability Find(DeviceCapabilityId id)
        {
            return this.FirstOrDefault(c => c.Id == id);
        }
    }

    /// <summary>
    /// The document feeder of a device.
    /// </summary>
    public class DocumentFeeder
    {
        public DuplexMode DuplexMode { get; internal set; }

        public bool Loaded { get; internal set; }

        public bool PaperDetectable { get; internal set; }

        public bool Enabled { get; set; }

        public bool AutoFeed { get; set; }

        public bool DuplexEnabled { get; set; }
    }

    /// <summary>
    /// Identity of a device.
    /// </summary>
    public class DeviceInfo
    {
        public string ProductName { get; internal set; }

        public string Manufacturer { get; internal set; }

        public string DriverVersion { get; internal set; }

        public bool IsWIA { get; internal set; }
    }

    /// <summary>
    /// Size and resolution of an acquired image.
    /// </summary>
    public class ImageInfo
    {
        public int Width { get; internal set; }

        public int Height { get; internal set; }

        public Resolution Resolution { get; internal set; }
    }

    /// <summary>
    /// An image acquired from a device. The stand-in holds no pixels, so it can neither test nor
    /// encode them.
    /// </summary>
    public class AcquiredImage : IDisposable
    {
        internal AcquiredImage(ImageInfo imageInfo)
        {
            ImageInfo = imageInfo;
        }

        public ImageInfo ImageInfo { get; }

        public bool IsDisposed { get; private set; }

        public bool IsBlank(float maxNoiseLevel)
        {
            throw new NotSupportedException("The TWAIN SDK stand-in holds no image data.");
        }

        public void SaveToStream(Stream stream, TwainImageEncoderSettings encoderSettings)
        {
            throw new NotSupportedException("The TWAIN SDK stand-in holds no image data.");
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public class ImageAcquiringEventArgs : EventArgs
    {
        public TwainImageFileFormat FileFormat { get; internal set; }

        public bool Cancel { get; set; }
    }

    public class ImageAcquiringProgressEventArgs : EventArgs
    {
        public int Progress { get; internal set; }
    }

    public class ImageAcquiredEventArgs : EventArgs
    {
        public AcquiredImage Image { get; internal set; }
    }

    public class ScanFailedEventArgs : EventArgs
    {
        public string ErrorString { get; internal set; }
    }

    public class DeviceAsyncEventArgs : EventArgs
    {
        public DeviceEventId DeviceEvent { get; internal set; }
    }
}
