using System.Collections.Generic;
using Vintasoft.WpfTwain;

namespace MelnoTec.Scanning.ScanConnect.Twain
{
    /// <summary>
    /// Scan settings for TWAIN devices.
    /// </summary>
    public class TwainScannerSettings : IScannerSettings
    {
        /// <summary>
        /// The predefined resolutions, ascending.
        /// </summary>
        public static IReadOnlyList<float> SupportedDPI { get; } = new float[] { 100, 150, 200, 300, 400, 600 };

        /// <summary>
        /// Creates empty settings.
        /// </summary>
        public TwainScannerSettings()
        {
        }

        /// <summary>
        /// Creates a copy of other settings.
        /// </summary>
        /// <param name="source">Settings to copy; TWAIN values are copied from TWAIN settings only.</param>
        public TwainScannerSettings(IScannerSettings source)
        {
            UseDuplexScanning = source.UseDuplexScanning;
            FilterEmptyPages = source.FilterEmptyPages;
            UseDriverGui = source.UseDriverGui;
            NativeTransferMode = source.NativeTransferMode;
            CompressionQuality = source.CompressionQuality;
            Twain_ColorSetting = source.ColorSetting;
            if (source is TwainScannerSettings twainSource)
            {
                Twain_DpiSetting = twainSource.Twain_DpiSetting;
                Twain_Brightness = twainSource.Twain_Brightness;
                Twain_Contrast = twainSource.Twain_Contrast;
                Twain_Threshold = twainSource.Twain_Threshold;
            }
        }

        public bool UseDuplexScanning { get; set; }

        public bool FilterEmptyPages { get; set; }

        public bool UseDriverGui { get; set; }

        public bool? NativeTransferMode { get; set; }

        public int? CompressionQuality { get; set; }

        public PixelType? ColorSetting => Twain_ColorSetting;

        /// <summary>
        /// The pixel type to scan with.
        /// </summary>
        public PixelType? Twain_ColorSetting { get; set; }

        /// <summary>
        /// The resolution to scan with.
        /// </summary>
        public Resolution Twain_DpiSetting { get; set; }

        public float Twain_Brightness { get; set; }

        public float Twain_Contrast { get; set; }

        public float Twain_Threshold { get; set; }
    }
}
