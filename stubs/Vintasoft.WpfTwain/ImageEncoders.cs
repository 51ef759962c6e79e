// Stand-in for the VintaSoft WPF TWAIN SDK, which no registry here serves: image encoder settings.
namespace Vintasoft.WpfTwain.ImageEncoders
{
    /// <summary>
    /// Settings of an image encoder.
    /// </summary>
    public abstract class TwainImageEncoderSettings
    {
    }

    /// <summary>
    /// TIFF compressions.
    /// </summary>
    public enum TwainTiffCompression
    {
        CcittFax4Compression,
    }

    /// <summary>
    /// Settings of the TIFF encoder.
    /// </summary>
    public class TwainTiffEncoderSettings : TwainImageEncoderSettings
    {
        public bool TiffMultiPage { get; set; }

        public TwainTiffCompression TiffCompression { get; set; }
    }

    /// <summary>
    /// Settings of the JPEG encoder.
    /// </summary>
    public class TwainJpegEncoderSettings : TwainImageEncoderSettings
    {
        public int JpegQuality { get; set; }
    }
}
