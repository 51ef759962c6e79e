// Stand-in for the VintaSoft WPF TWAIN SDK, which no registry here serves: the enumerations the
// scanner plug-in uses.
using System;

namespace Vintasoft.WpfTwain
{
    /// <summary>
    /// State of a TWAIN device.
    /// </summary>
    public enum DeviceState
    {
        Closed,
        Opened,
        TransferReady,
        Transferring,
    }

    /// <summary>
    /// State of a TWAIN device manager.
    /// </summary>
    public enum DeviceManagerState
    {
        Initial,
        Opened,
    }

    /// <summary>
    /// Pixel type of acquired images, in the order of the TWAIN constants.
    /// </summary>
    public enum PixelType
    {
        BlackWhite,
        Gray,
        RGB,
    }

    /// <summary>
    /// Duplex mode of a document feeder.
    /// </summary>
    public enum DuplexMode
    {
        NotSupported,
        OnePass,
        TwoPass,
    }

    /// <summary>
    /// Identifiers of device capabilities.
    /// </summary>
    public enum DeviceCapabilityId
    {
        Duplex,
        DuplexEnabled,
        FeederEnabled,
        FeederLoaded,
        IPixelType,
        IXResolution,
        IYResolution,
        IBrightness,
        IContrast,
        IThreshold,
        IUndefinedImageSize,
        IAutomaticBorderDetection,
        IAutoSize,
        IAutoDiscardBlankPages,
        ISupportedSizes,
        IXferMech,
        DeviceEvent,
    }

    /// <summary>
    /// What can be done with a device capability.
    /// </summary>
    [Flags]
    public enum DeviceCapabilityUsageMode
    {
        Get = 1,
        Set = 2,
    }

    /// <summary>
    /// How the bit depth of an image is reduced.
    /// </summary>
    public enum BitDepthReductionMode
    {
        Threshold,
    }

    /// <summary>
    /// Automatic page size detection of a device.
    /// </summary>
    public enum PageAutoSize
    {
        None,
        Auto,
        Current,
    }

    /// <summary>
    /// Page sizes.
    /// </summary>
    public enum PageSize
    {
        None,
        A4,
        UsLetter,
    }

    /// <summary>
    /// Image transfer modes.
    /// </summary>
    public enum TransferMode
    {
        Native,
        Memory,
    }

    /// <summary>
    /// Asynchronous device events.
    /// </summary>
    public enum DeviceEventId
    {
        PaperJam,
    }

    /// <summary>
    /// Units of measure.
    /// </summary>
    public enum UnitOfMeasure
    {
        Inch,
        Centimeter,
    }

    /// <summary>
    /// Languages of the device user interface.
    /// </summary>
    public enum LanguageType
    {
        English,
        French,
        German,
        Italian,
        Spanish,
    }

    /// <summary>
    /// Countries of the device user interface.
    /// </summary>
    public enum CountryCode
    {
        France,
        Germany,
        Italy,
        Spain,
        USA,
    }

    /// <summary>
    /// File formats of image transfers.
    /// </summary>
    public enum TwainImageFileFormat
    {
        Bmp,
        Tiff,
        Jpeg,
    }

    /// <summary>
    /// Levels of TWAIN debugging.
    /// </summary>
    public enum DebugLevel
    {
        Verbose,
    }

    /// <summary>
    /// Kinds of TWAIN value containers.
    /// </summary>
    public enum TwainValueContainerType
    {
        OneValue,
        Enumeration,
        Range,
        Array,
    }
}
