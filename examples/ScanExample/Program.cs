/*
 * Runs a console scan through TwainScannerManager. It builds grayscale 300 DPI settings and
 * initializes the manager with a window that is never shown, since Init must succeed before
 * DeviceList or any scan can be used. It then prints each device's capabilities and defaults,
 * starts one asynchronous scan, and holds the thread in a nested dispatcher frame until the
 * callback reports ScanFinished. Each acquired image is written to the working folder. The program
 * returns 0 after a scan, or when the scan never starts, and 1 when no scanner is found or any
 * exception escapes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using MelnoTec.Scanning.ScanConnect;
using MelnoTec.Scanning.ScanConnect.Twain;
using Vintasoft.WpfTwain;

namespace ScanExample;

/// <summary>
///     Übernimmt den Teil der Anwendung: listet die Scanner auf und scannt einmal.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Creating the WPF Window below needs a single-threaded apartment; on an MTA thread its
    /// constructor throws.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Sends Trace output from any code in the process to the console as well.
        Trace.Listeners.Add(new ConsoleTraceListener());
        try
        {
            // The host hands its main window to the plug-in; it need not be shown.
            Window window = new Window();
            TwainScannerSettings settings = new TwainScannerSettings
            {
                Twain_ColorSetting = PixelType.Gray,
                Twain_DpiSetting = new Resolution(300, 300),
                CompressionQuality = 80,
            };
            using TwainScannerManager manager = new TwainScannerManager(settings);
            // The temp folder exists and the path is rooted, so logging stays on; the tests show
            // that a relative path or one in a missing folder switches logging off instead.
            manager.LoggingPath = Path.Combine(Path.GetTempPath(), "twain-example.log");
            manager.Init(window);
            if (!manager.IsInitialized)
            {
                Console.Error.WriteLine("No scanner found.");
                return 1;
            }
            foreach (string name in manager.DeviceList)
            {
                IScannerOptions options = manager.GetScannerCapabilities(name);
                // The cast throws InvalidCastException if the defaults are not
                // TwainScannerSettings, and the catch below turns that into exit code 1.
                TwainScannerSettings defaults = (TwainScannerSettings)manager.GetDefaultSettings(name);
                // A null AvailableDpi is replaced by an empty sequence, so the DPI list prints as
                // nothing rather than throwing.
                Console.WriteLine($"{name}: feeder {options.HasFeeder}, duplex {options.IsDuplexCapable}, " +
                    $"DPI {string.Join(",", options.AvailableDpi ?? Enumerable.Empty<float>())}, " +
                    $"brightness {options.BrightnessSpectrum}, contrast {options.ContrastSpectrum}, " +
                    $"threshold {options.ThresholdSpectrum}");
                Console.WriteLine($"  defaults: color {defaults.ColorSetting}, DPI {defaults.Twain_DpiSetting}, " +
                    $"brightness {defaults.Twain_Brightness}, contrast {defaults.Twain_Contrast}, " +
                    $"threshold {defaults.Twain_Threshold}");
            }

            // PushFrame below runs the dispatcher loop on this thread until the callback sets
            // Continue to false; if ScanFinished never arrives, it never returns.
            DispatcherFrame frame = new DispatcherFrame();
            int page = 0;
            // The device is the first argument or else the first listed device; First throws on an
            // empty DeviceList, which ends in exit code 1.
            bool started = manager.ScanImageAsync((sender, e) =>
            {
                Console.WriteLine($"Notification: {e.NotificationType}");
                // With null ImageData the lifted comparison yields false, so null and empty data
                // are both skipped.
                if (e.NotificationType == ImageNotificationType.ImageAcquired && e.ImageData?.Length > 0)
                {
                    // TIFF data starts with "II" or "MM", JPEG data with 0xFF.
                    string extension = e.ImageData[0] == 'I' || e.ImageData[0] == 'M' ? "tif" : "jpg";
                    // The pre-increment makes the first file page-1 and numbers later pages in
                    // order of arrival.
                    File.WriteAllBytes($"page-{++page}.{extension}", e.ImageData);
                }
                if (e.NotificationType == ImageNotificationType.ScanFinished)
                    frame.Continue = false;
            }, args.Length > 0 ? args[0] : manager.DeviceList.First());
            // When ScanImageAsync reports false, no frame is pushed and the program still returns
            // 0.
            if (started)
                Dispatcher.PushFrame(frame);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Scan failed: {ex.Message}");
            return 1;
        }
    }
}
