using System;
using System.Collections.Generic;
using System.Linq;
using Vintasoft.WpfTwain;

namespace MelnoTec.Scanning.ScanConnect.Twain
{
    /// <summary>
    /// Capabilities of a TWAIN device.
    /// </summary>
    public class TwainScannerOptions : IScannerOptions
    {
        private readonly string m_device;

        /// <summary>
        /// Creates empty capabilities for a scanner.
        /// </summary>
        /// <param name="device">Name of scanner.</param>
        public TwainScannerOptions(string device)
        {
            m_device = device;
        }

        public bool HasFeeder { get; set; }

        public bool IsDuplexCapable { get; set; }

        public IEnumerable<PixelType> Twain_AvailableColorTypes { get; set; }

        /// <summary>
        /// The available resolutions; each is square.
        /// </summary>
        public Resolution[] Twain_AvailableDpi { get; set; }

        public float[] Twain_BrightnessValues { get; set; }

        public float[] Twain_ContrastValues { get; set; }

        public float[] Twain_ThresholdValues { get; set; }

        public IEnumerable<float> AvailableDpi => Twain_AvailableDpi?.Select(r => r.XResolution);

        public Tuple<float, float> Twain_BrightnessSpectrum => GetSpectrum(Twain_BrightnessValues);

        public Tuple<float, float> Twain_ContrastSpectrum => GetSpectrum(Twain_ContrastValues);

        public Tuple<float, float> Twain_ThresholdSpectrum => GetSpectrum(Twain_ThresholdValues);

        public Tuple<float, float> BrightnessSpectrum => Twain_BrightnessSpectrum;

        public Tuple<float, float> ContrastSpectrum => Twain_ContrastSpectrum;

        public Tuple<float, float> ThresholdSpectrum => Twain_ThresholdSpectrum;

        /// <summary>
        /// The lowest and the highest value, or null when there are none.
        /// </summary>
        private static Tuple<float, float> GetSpectrum(float[] values)
        {
            return values?.Any() == true ? Tuple.Create(values.Min(), values.Max()) : null;
        }
    }
}
