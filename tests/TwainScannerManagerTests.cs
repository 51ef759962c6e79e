// The jobs of TwainScannerManager that run on this machine. WPF doesn't run on Linux: Init names
// System.Windows.Window, so everything that calls Init (device lists, capabilities, scanning) is
// left out here. The tests share the TWAIN SDK's static debugging state, so they stay in this one
// class, which xunit runs sequentially.
using System;
using System.IO;
using MelnoTec.Scanning.ScanConnect.Twain;
using Vintasoft.WpfTwain;
using Xunit;

namespace MelnoTec.Scanning.ScanConnect.Tests
{
    public sealed class TwainScannerManagerTests : IDisposable
    {
        /// <summary>
        /// xunit creates a new instance for each test, so every test gets its own fresh temporary
        /// folder.
        /// </summary>
        private readonly string m_folder = Directory.CreateTempSubdirectory("twain-tests").FullName;

        /// <summary>
        /// Runs after every test, even a failed one, so debugging switched on by one test never
        /// carries into the next. The recursive delete also removes any log files written into the
        /// folder.
        /// </summary>
        public void Dispose()
        {
            TwainEnvironment.DisableDebugging();
            Directory.Delete(m_folder, true);
        }

        /// <summary>
        /// Valid logging is switched on again before each rejected path, so each check shows that
        /// this path alone turns logging off. The rejected paths are a relative name, a name with
        /// an invalid character and a file in a folder that doesn't exist.
        /// </summary>
        [Fact]
        public void LoggingPath_RootedPathEnablesDebugging_InvalidPathsAndEmptyValueTurnItOff()
        {
            using TwainScannerManager manager = new TwainScannerManager();
            string logFile = Path.Combine(m_folder, "twain.log");
            string[] rejected =
            {
                "twain.log",
                Path.Combine(m_folder, "bad" + Path.GetInvalidPathChars()[0] + ".log"),
                Path.Combine(m_folder, "missing", "twain.log"),
            };
            foreach (string path in rejected)
            {
                manager.LoggingPath = logFile;
                Assert.Equal(logFile, manager.LoggingPath);
                Assert.True(TwainEnvironment.IsDebuggingEnabled);

                manager.LoggingPath = path;
                Assert.Equal(string.Empty, manager.LoggingPath);
                Assert.False(TwainEnvironment.IsDebuggingEnabled, path);
            }

            // Clearing with an empty string also turns logging off. The log file still exists
            // afterwards, which shows the valid path really created one.
            manager.LoggingPath = logFile;
            manager.LoggingPath = "";
            Assert.Equal(string.Empty, manager.LoggingPath);
            Assert.False(TwainEnvironment.IsDebuggingEnabled);
            Assert.True(File.Exists(logFile));
        }

        [Fact]
        public void CurrentSettings_StoresACopyOfEveryValue()
        {
            TwainScannerSettings settings = NewSettings();
            using TwainScannerManager fromConstructor = new TwainScannerManager(settings);
            using TwainScannerManager fromSetter = new TwainScannerManager { CurrentSettings = settings };

            // These changes come after both managers took the settings, so the stored values can
            // only match a fresh NewSettings() if both the constructor and the setter copied them.
            settings.UseDuplexScanning = false;
            settings.Twain_ColorSetting = PixelType.RGB;
            settings.Twain_Threshold = 1;

            foreach (TwainScannerManager manager in new[] { fromConstructor, fromSetter })
            {
                TwainScannerSettings stored = Assert.IsType<TwainScannerSettings>(manager.CurrentSettings);
                Assert.NotSame(settings, stored);
                // The strict flag makes Assert.Equivalent compare every public member both ways,
                // so a value missing from the copy fails the test.
                Assert.Equivalent(NewSettings(), stored, true);
            }
        }

        /// <summary>
        /// Each call builds a new object with the same values, so it serves as the expected value
        /// that the changes above cannot reach.
        /// </summary>
        private static TwainScannerSettings NewSettings()
        {
            return new TwainScannerSettings
            {
                UseDuplexScanning = true,
                FilterEmptyPages = true,
                UseDriverGui = true,
                NativeTransferMode = false,
                CompressionQuality = 75,
                Twain_ColorSetting = PixelType.Gray,
                Twain_DpiSetting = new Resolution(300, 300),
                Twain_Brightness = 10,
                Twain_Contrast = -20,
                Twain_Threshold = 128,
            };
        }

        [Fact]
        public void BeforeInit_NothingIsListedAndScannerCallsAreRefused()
        {
            using TwainScannerManager manager = new TwainScannerManager(NewSettings());

            Assert.False(manager.IsInitialized);
            Assert.Empty(manager.DeviceList);
            // An empty device name is refused with ArgumentNullException, while an unknown name
            // gets ArgumentException, because no devices are listed before Init.
            Assert.Throws<ArgumentNullException>(() => manager.ScanImageAsync((s, e) => { }, ""));
            Assert.Throws<ArgumentException>(() => manager.ScanImageAsync((s, e) => { }, "Unknown"));
            Assert.Throws<ArgumentException>(() => manager.GetScannerCapabilities("Unknown"));
            Assert.Throws<ArgumentException>(() => manager.GetDefaultSettings("Unknown"));
            // CancelScan with no scan running must return without throwing.
            manager.CancelScan();
        }

        [Fact]
        public void Dispose_SwitchesDebuggingOff()
        {
            // No using here, since Dispose is the call under test.
            TwainScannerManager manager = new TwainScannerManager();
            manager.LoggingPath = Path.Combine(m_folder, "twain.log");
            Assert.True(TwainEnvironment.IsDebuggingEnabled);

            manager.Dispose();

            Assert.False(TwainEnvironment.IsDebuggingEnabled);
        }
    }
}
