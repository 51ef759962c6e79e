/*
 * Wraps a TWAIN library behind the scanner plugin interface. The constructor works out the DSM and
 * service paths and extends the process Path, and Init creates a 32-bit device manager, plus a
 * 64-bit one in a 64-bit process, then builds the name-to-device lists that every later call looks
 * names up in. GetScannerProperties probes a device's capabilities on first request and caches
 * options and defaults per device name, and SetDevice relies on that cache when ScanImageAsync
 * applies settings before starting an asynchronous acquisition. Device events are turned into
 * ImageNotificationEvent notifications, and ScanFinished, the cancel path and the error path each
 * unsubscribe, close the device and clear m_currentDevice. Dispose hands devices and managers to
 * the shared disposal container, which Init drains before it creates new managers.
 */
using Vintasoft.WpfTwain;
using Vintasoft.WpfTwain.ImageEncoders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using MelnoTec.Common;
using System.Reflection;
using System.Globalization;

namespace MelnoTec.Scanning.ScanConnect.Twain
{
    /// <summary>
    /// Scanner manager for TWAIN devices.
    /// </summary>
    /// <remarks>
    /// Expects TWAINDSM.dll in the x86 and x64 subfolders of the "Twain" directory
    /// beside the application, and the 32-bit adapter service VintasoftTwainService.exe
    /// in that directory.
    /// </remarks>
    public class TwainScannerManager : IScannerPlugin, IDisposable
    {
        /// <summary>
        /// Folder name joined to the application base directory in the constructor; the DSM
        /// libraries are expected in its x86 and x64 subfolders.
        /// </summary>
        private readonly string m_twainDirectoryName = "Twain";
        /// <summary>
        /// Holds the folder, not the executable: it is passed as the service executable path to
        /// both managers, and Init combines it with the service file name only to test whether the
        /// file exists.
        /// </summary>
        private readonly string m_twainServicePath;
        /// <summary>
        /// Assigned to TwainDllPath of the 32-bit manager in Init.
        /// </summary>
        private readonly string m_twainDsmPath32;
        /// <summary>
        /// Assigned to TwainDllPath of the 64-bit manager in Init, which only happens in a 64-bit
        /// process.
        /// </summary>
        private readonly string m_twainDsmPath64;
        /// <summary>
        /// The user's temporary directory, passed to both managers as the service data path.
        /// </summary>
        private readonly string m_twainDataPath = Path.GetTempPath();
        /// <summary>
        /// German culture, used whenever no culture was given; GetLanguageType and GetCountryCode
        /// also fall back to German for any language they don't list.
        /// </summary>
        private readonly CultureInfo m_defaultCulture = CultureInfo.GetCultureInfo("de");

        /// <summary>
        /// Culture passed to the constructor; may be null, in which case Init uses
        /// m_defaultCulture.
        /// </summary>
        private CultureInfo m_culture;

        /// <summary>
        /// Settings for the next scan. The CurrentSettings setter always stores a new
        /// TwainScannerSettings built from the assigned value, so later changes to the caller's
        /// object don't reach this field.
        /// </summary>
        private TwainScannerSettings m_currentSettings;
        /// <summary>
        /// Device of the scan in progress. ScanImageAsync sets it before preparing the scan; the
        /// ScanFinished handler, HandleDeviceErrorDuringScan, the cancelled and failed preparation
        /// paths and Dispose set it back to null. CancelScan and Dispose act only while it is set.
        /// </summary>
        private Device m_currentDevice;
        /// <summary>
        /// Per-device options cache keyed by the same names as DeviceList; GetScannerProperties
        /// always adds an entry here and in m_scannerDefaults together.
        /// </summary>
        private Dictionary<string, TwainScannerOptions> m_scannerOptions;
        /// <summary>
        /// Per-device default settings cache, filled together with m_scannerOptions.
        /// </summary>
        private Dictionary<string, TwainScannerSettings> m_scannerDefaults;
        /// <summary>
        /// Null until Init, and set to null there when 32-bit TWAIN is unavailable in a 64-bit
        /// process.
        /// </summary>
        private DeviceManager m_deviceManager32;
        /// <summary>
        /// Set only in a 64-bit process, and only when its TWAIN connection is available.
        /// </summary>
        private DeviceManager m_deviceManager64;
        /// <summary>
        /// 32-bit devices keyed by product name, with "_n" added for repeated names;
        /// GenerateDeviceList fills it only while m_deviceManager32 is non-null.
        /// </summary>
        private Dictionary<string, Device> m_scannerList32;
        /// <summary>
        /// 64-bit devices keyed by product name plus " (64bit)", with "_n" before that suffix for
        /// repeated names.
        /// </summary>
        private Dictionary<string, Device> m_scannerList64;
        /// <summary>
        /// Written to the auto-discard-blank-pages capability in SetDevice when blank filtering is
        /// off.
        /// </summary>
        private const int TWBP_DISABLE = -2;
        /// <summary>
        /// Written to the auto-discard-blank-pages capability in SetDevice when blank filtering is
        /// on.
        /// </summary>
        private const int TWBP_AUTO = -1;

        /// <summary>
        /// Compared against the IAutoSize capability value in SetDevice, only to name the value in
        /// the log.
        /// </summary>
        private const int TWAS_NONE = 0;
        private const int TWAS_AUTO = 1;
        private const int TWAS_CURRENT = 2;

        /// <summary>
        /// The TWAIN logging path.
        /// </summary>
        private string m_loggingPath;

        /// <summary>
        /// Whether the scan has been cancelled.
        /// </summary>
        private bool m_scanCancelled;

        /// <summary>
        /// Whether the manager has been disposed.
        /// </summary>
        private bool disposedValue;

        #region Properties

        /// <summary>
        /// The path to write TWAIN DSM logging information to.
        /// </summary>
        public string LoggingPath
        {
            // Returns the path that was last enabled successfully, or empty after any failure or
            // clearing.
            get
            {
                return m_loggingPath;
            }
            set
            {
                // Assigning the current value again returns early, so logging is not restarted.
                if (string.Equals(value, m_loggingPath))
                    return;

                // Any active logging is switched off first. If that fails, the setter returns and
                // keeps the old path, so m_loggingPath still names the log that is actually
                // active.
                if (TwainEnvironment.IsDebuggingEnabled)
                {
                    try
                    {
                        TwainEnvironment.DisableDebugging();
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteDebug("Error: Twain logging could not be disabled. " +
                            "New logging path not set.");
                        Logging.WriteException(ex);
                        return;
                    }
                }

                // If the path is empty, just clear
                if (string.IsNullOrWhiteSpace(value))
                {
                    // Null or whitespace only clears the stored path; logging stays off because it
                    // was disabled just above.
                    m_loggingPath = string.Empty;
                    return;
                }

                // Otherwise try to set the new logging path
                try
                {
                    // Relative paths are rejected: logging stays disabled and the stored path is
                    // cleared.
                    if (!Path.IsPathRooted(value))
                    {
                        Logging.WriteDebug("Twain logging disabled: " +
                            "Invalid path to log file.");
                        m_loggingPath = string.Empty;
                        return;
                    }
                    // Each invalid path character is checked on its own; the first one found
                    // disables logging and is named in the log message.
                    foreach (char c in Path.GetInvalidPathChars())
                    {
                        if (value.Contains(c))
                        {
                            Logging.WriteDebug(
                                $"Twain logging disabled: Path contains invalid character ('{c}')");
                            m_loggingPath = string.Empty;
                            return;
                        }
                    }

                    // Enabling comes before storing the path, so if EnableDebugging throws, the
                    // catch below leaves m_loggingPath empty instead of naming a log that was
                    // never opened.
                    TwainEnvironment.EnableDebugging(value);
                    TwainEnvironment.DebugLevel = DebugLevel.Verbose;
                    Logging.WriteDebug("Twain logging enabled: {0}", value);

                    m_loggingPath = value;
                }
                catch (Exception ex)
                {
                    Logging.WriteDebug("Twain logging disabled.");
                    Logging.WriteDebug(ex.Message);
                    m_loggingPath = string.Empty;
                }
            }
        }

        /// <summary>
        /// List of TWAIN devices.
        /// </summary>
        /// <remarks>
        /// Format: {device name}
        ///  or {device name}_{number} (if devices share the same name)
        /// </remarks>
        public ICollection<string> DeviceList =>
            m_scannerList32?.Keys.Concat(m_scannerList64?.Keys).ToList() ??
            new List<string>();


        /// <summary>
        /// Scan settings that will be used for the next scan.
        /// </summary>
        public IScannerSettings CurrentSettings
        {
            // Returns the stored copy, not the object that was assigned.
            get => m_currentSettings;
            // Wraps the incoming settings in a new TwainScannerSettings; ScanImageAsync depends on
            // this copy when it assigns caller settings or scanner defaults.
            set => m_currentSettings = new TwainScannerSettings(value);
        }
        #endregion

        /// <summary>
        /// Creates a new instance of a scanner manager with the provided settings.
        /// </summary>
        /// <param name="startSettings">Scanner settings to use.</param>
        /// <param name="culture">Display language for scanner driver.</param>
        public TwainScannerManager(IScannerSettings startSettings, CultureInfo culture = null)
            : this(culture)
        {
            // Runs after the culture constructor, so all paths and caches are already set up when
            // the start settings are copied.
            m_currentSettings = new TwainScannerSettings(startSettings);
        }
        /// <summary>
        /// Creates a new instance of a scanner manager with the provided settings.
        /// </summary>
        /// <param name="culture">Display language for scanner driver.</param>
        public TwainScannerManager(CultureInfo culture = null)
        {
            // Every TWAIN file path is resolved relative to the application base directory, not
            // the current working directory.
            string binPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, m_twainDirectoryName);
            m_twainServicePath = binPath;
            // Path.Combine yields ...\Twain\x86\TWAINDSM.dll; TrimEnd removes trailing
            // backslashes, which a path ending in the file name doesn't have.
            m_twainDsmPath32 = Path.Combine(binPath, "x86", "TWAINDSM.dll").TrimEnd('\\');
            m_twainDsmPath64 = Path.Combine(binPath, "x64", "TWAINDSM.dll").TrimEnd('\\');

            // Both caches start empty and are filled lazily by GetScannerProperties.
            m_scannerOptions = new Dictionary<string, TwainScannerOptions>();
            m_scannerDefaults = new Dictionary<string, TwainScannerSettings>();

            m_culture = culture;
            m_currentDevice = null;

            // Stays false until Init finds at least one device.
            IsInitialized = false;

            // Try to set path for Twain driver
            try
            {
                // Add TWAIN folders to the process path
                string[] paths =
                {
                    @"C:\Windows\twain_32",
                    @"C:\Windows\twain_64",
                };
                // The list holds both TWAIN roots followed by their immediate subdirectories.
                // Directory.GetDirectories throws if a root is missing, and the catch below then
                // leaves Path unchanged.
                List<string> scannerDataDirectories = new List<string>(paths);
                scannerDataDirectories.AddRange(paths.SelectMany(tdd => Directory.GetDirectories(tdd)));
                // The list always holds at least the two root entries at this point, so this
                // branch is taken whenever GetDirectories succeeded.
                if (scannerDataDirectories?.Any() == true)
                {
                    // Only the current process's Path is read and changed; the user and machine
                    // environment are left untouched.
                    string oldValue = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Process);
                    // With no existing Path, the TWAIN directories become the whole value.
                    if (string.IsNullOrWhiteSpace(oldValue))
                    {
                        Environment.SetEnvironmentVariable(
                            "Path",
                            string.Join(";", scannerDataDirectories), EnvironmentVariableTarget.Process);
                    }
                    else
                    {
                        // Existing entries are compared exactly, with no case or trailing-slash
                        // normalization. Example: old value "A;C:\Windows\twain_32" keeps that
                        // entry and appends only the other directories.
                        string[] entries = oldValue.Split(';');
                        string newValue = string.Join(";",
                            scannerDataDirectories.Where(sd => !entries.Contains(sd)));
                        // If every directory is already present, newValue is empty and Path stays
                        // as it was, so creating several managers does not append the same entries
                        // again.
                        if (!string.IsNullOrWhiteSpace(newValue))
                            Environment.SetEnvironmentVariable("Path", $"{oldValue};{newValue}",
                            EnvironmentVariableTarget.Process);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged; construction continues and the DSM may still load
                // from its full path.
                Logging.WriteDebug("Unable to add TWAIN directories to path: {0}", ex.Message);
            }

            // Registration with the TWAIN library is done in the constructor, before Init creates
            // any DeviceManager.
            TwainGlobalSettings.Register(
                "Example Licensee",
                "licensing@licensee.example",
                "YOUR_LICENSE_KEY");
        }

        /// <summary>
        /// Gets the equivalent value for the language string used by the TWAIN DSM.
        /// </summary>
        /// <param name="culture">Culture info. If null, culture from language settings is used.</param>
        private LanguageType GetLanguageType(CultureInfo culture)
        {
            // Init already passes m_culture ?? m_defaultCulture, so this null check only matters
            // for other callers.
            if (culture == null)
                culture = m_defaultCulture;
            // Only the two-letter language code counts, so "en-GB" and "en-US" both map to
            // English. Any language not listed, for example "nl", falls through to German.
            switch (culture.TwoLetterISOLanguageName)
            {
                case "en":
                    return LanguageType.English;
                case "es":
                    return LanguageType.Spanish;
                case "fr":
                    return LanguageType.French;
                case "it":
                    return LanguageType.Italian;
                default:
                // The default label and "de" share one branch, so unknown languages get German.
                case "de":
                    return LanguageType.German;
            }
        }

        /// <summary>
        /// Gets the equivalent value for the language string used by the TWAIN DSM.
        /// </summary>
        /// <param name="culture">Culture info. If null, culture from language settings is used</param>
        private CountryCode GetCountryCode(CultureInfo culture)
        {
            // Same fallback as GetLanguageType: null means the German default culture.
            if (culture == null)
                culture = m_defaultCulture;
            // The country follows the language, not the region: "en-GB" gives USA and "fr-CA"
            // gives France, and unlisted languages give Germany.
            switch (culture.TwoLetterISOLanguageName)
            {
                case "en":
                    return CountryCode.USA;
                case "es":
                    return CountryCode.Spain;
                case "fr":
                    return CountryCode.France;
                case "it":
                    return CountryCode.Italy;
                default:
                case "de":
                    return CountryCode.Germany;
            }
        }
        #region Properties

        /// <summary>
        /// Provides access to options for a scanner.
        /// </summary>
        /// <param name="device">Name of scanner.</param>
        public IScannerOptions GetScannerCapabilities(string device)
        {
            // On a cache miss the full property probe runs. It fills both caches at once, so a
            // later GetDefaultSettings for the same device is served from the cache. If the probe
            // throws, nothing is cached and the exception reaches the caller.
            if (!m_scannerOptions.ContainsKey(device))
                GetScannerProperties(device);
            return m_scannerOptions[device];
        }

        /// <summary>
        /// Provides the default settings for a scanner.
        /// </summary>
        /// <param name="device">Name of scanner.</param>
        public IScannerSettings GetDefaultSettings(string device)
        {
            // Mirror of GetScannerCapabilities: a miss triggers the same probe, which also fills
            // the options cache.
            if (!m_scannerDefaults.ContainsKey(device))
                GetScannerProperties(device);
            return m_scannerDefaults[device];
        }

        #endregion

        #region Device handling

        /// <summary>
        /// Gets properties for a device.
        /// </summary>
        /// <param name="device">Name of scanner.</param>
        private void GetScannerProperties(string device)
        {
            // For a name in neither device list, GetDeviceManager throws ArgumentException through
            // Is32Bit before this check runs; null here means the list knows the name but its
            // manager is missing.
            if (GetDeviceManager(device) == null)
            {
                throw new InvalidOperationException(tr._("ScannerManager nicht initialisiert."));
            }

            Logging.WriteDebug("Getting device properties for scanner: {0}", device);
            // GetScanner also closes the other bitness's manager and opens this one, so probing a
            // device can change which manager is open.
            Device currentDevice = GetScanner(device);
            // The device is opened only if it isn't already open, and it is closed again at the
            // end of the probe. An open failure is wrapped in TwainDeviceException and nothing is
            // cached.
            if (currentDevice.State != DeviceState.Opened)
            {
                try
                {
                    Logging.WriteDebug("Device state: {0}", currentDevice.State.ToString());
                    currentDevice.Open();
                }
                catch (Exception ex)
                {
                    throw new TwainDeviceException(tr._(
                        "Scannereigenschaften können nicht ermittelt werden.", ex));
                }
            }
            // Options and defaults are built fresh. Each capability section below has its own
            // try/catch, so a failing capability leaves only its own option at a fallback value
            // and probing goes on with the next one.
            TwainScannerOptions options = new TwainScannerOptions(device);
            TwainScannerSettings defaults = new TwainScannerSettings();

            // Get ADF/multi-block capability, etc.
            #region Feeder
            Logging.WriteDebug("Feeder:");
            try
            {
                // If reading HasFeeder throws, the feeder is treated as absent.
                options.HasFeeder = currentDevice.HasFeeder;
                Logging.WriteDebug(options.HasFeeder.ToString());
            }
            catch (Exception ex)
            {
                LogDevicePropertyError(device, "HasFeeder", ex);
                options.HasFeeder = false;
            }
            #endregion Feeder

            // Get Duplex availability
            #region Duplex
            Logging.WriteDebug("Duplex:");
            try
            {
                // Standard check: duplex counts only with a feeder, a DocumentFeeder object, and a
                // DuplexMode other than NotSupported.
                options.IsDuplexCapable =
                    currentDevice.HasFeeder &&
                    currentDevice.DocumentFeeder != null &&
                    currentDevice.DocumentFeeder.DuplexMode != DuplexMode.NotSupported;
                // Duplex defaults to off even on capable devices.
                defaults.UseDuplexScanning = false;
                if (!options.IsDuplexCapable)
                {
                    // Some drivers report no duplex through the feeder interface but still expose
                    // the raw Duplex capability, which is read here.
                    Logging.WriteDebug("Testing for non-standard-compliant format...");
                    // Test for non-standard-compliant format.
                    DeviceCapability duplexCap = currentDevice.Capabilities.Find(DeviceCapabilityId.Duplex);
                    if (duplexCap != null)
                    {
                        var duplexData = duplexCap.GetValue();
                        switch (duplexData.ContainerType)
                        {
                            // A single-value container counts as duplex-capable when it yields
                            // more than one array entry, and an enumeration when it has more than
                            // one member; both also require a feeder.
                            case TwainValueContainerType.OneValue:
                                options.IsDuplexCapable = currentDevice.HasFeeder &&
                                    duplexData.GetAsArray() != null &&
                                    duplexData.GetAsArray().Length > 1;
                                break;
                            case TwainValueContainerType.Enumeration:
                                options.IsDuplexCapable = currentDevice.HasFeeder &&
                                    duplexData.GetAsEnumArray() != null &&
                                    duplexData.GetAsEnumArray().Length > 1;
                                break;
                            // Any other container type, such as a range, is treated as not
                            // duplex-capable.
                            default:
                                options.IsDuplexCapable = false;
                                break;
                        }
                    }
                }
                Logging.WriteDebug(options.IsDuplexCapable.ToString());
            }
            catch (Exception ex)
            {
                LogDevicePropertyError(device, "IsDuplexCapable", ex);
                options.IsDuplexCapable = false;
            }
            #endregion Duplex

            // Get color types
            #region Color types
            Logging.WriteDebug("Color settings:");
            try
            {
                // Supported pixel types are sorted by enum value, so the color fallback in
                // SetDevice, which takes First(), picks the lowest enum value.
                PixelType[] pixelTypes = currentDevice.GetSupportedPixelTypes();
                options.Twain_AvailableColorTypes = pixelTypes?.OrderBy(p => p);
                // The default color is the first entry of the IPixelType default container. If the
                // capability is missing, the null result cannot be unboxed to PixelType; the
                // exception is caught below and the default color is left unset.
                defaults.Twain_ColorSetting = (PixelType)GetRawCapabilityDefault(
                    currentDevice, DeviceCapabilityId.IPixelType)?.GetAsEnumArray()?.GetValue(0);
            }
            catch (Exception ex)
            {
                LogDevicePropertyError(device, "AvailableColorTypes", ex);
            }

            // An empty list is turned into null, so later code only needs the ?.Any() check to
            // tell "no color types".
            if (options.Twain_AvailableColorTypes?.Any() == true)
            {
                Logging.WriteDebug(string.Join(",", options.Twain_AvailableColorTypes.Select(ct => ct.ToString())));
            }
            else
            {
                options.Twain_AvailableColorTypes = null;
                Logging.WriteDebug("No compatible color types found.");
            }
            #endregion Color types

            // Get DPIs
            #region DPIs
            Logging.WriteDebug("DPI:");
            try
            {
                // Either capability may be missing; GetCapabilityAsRange then reports failure and
                // the list path below is used.
                DeviceCapability capabilityXResolution = currentDevice.Capabilities.Find(DeviceCapabilityId.IXResolution);
                DeviceCapability capabilityYResolution = currentDevice.Capabilities.Find(DeviceCapabilityId.IYResolution);

                Range<float> xResolutions = GetCapabilityAsRange(capabilityXResolution, out bool xRangeIsAvailable);
                Range<float> yResolutions = GetCapabilityAsRange(capabilityYResolution, out bool yRangeIsAvailable);

                float[] availableDpiSettingsX = Array.Empty<float>();
                float[] availableDpiSettingsY = Array.Empty<float>();
                Resolution[] availableDpiSettings = Array.Empty<Resolution>();

                // The range path is used only when both axes give a valid range; if either fails,
                // both axes are read as value lists.
                bool bothRangesAvailable = xRangeIsAvailable && yRangeIsAvailable;

                if (bothRangesAvailable)
                {
                    Logging.WriteDebug("Using value range...");
                    Logging.WriteDebug("Supported by device (horizontal):");
                    Logging.WriteDebug("Minimum {0}, Maximum {1}, Step {2}",
                        xResolutions.MinValue, xResolutions.MaxValue, xResolutions.StepSize);
                    Logging.WriteDebug("Supported by device (vertical):");
                    Logging.WriteDebug("Minimum {0}, Maximum {1}, Step {2}",
                        yResolutions.MinValue, yResolutions.MaxValue, yResolutions.StepSize);

                    List<Resolution> commonResolutions = new List<Resolution>();
                    // Only predefined values of TwainScannerSettings.SupportedDPI that both ranges
                    // contain are offered, each as a square resolution in inches, in SupportedDPI
                    // order.
                    foreach (float predefinedSetting in TwainScannerSettings.SupportedDPI)
                    {
                        if (xResolutions.Contains(predefinedSetting) && yResolutions.Contains(predefinedSetting))
                        {
                            commonResolutions.Add(new Resolution(predefinedSetting, predefinedSetting,
                                Vintasoft.WpfTwain.UnitOfMeasure.Inch));
                        }
                    }
                    availableDpiSettings = commonResolutions.ToArray();
                }
                else
                {
                    Logging.WriteDebug("Using value list...");
                    // A limit of 0 means GetCapabilityAsFloatArray doesn't cap the list. If either
                    // axis gives no values, the throw below is caught by the outer handler and the
                    // device gets no DPI options.
                    availableDpiSettingsX = GetCapabilityAsFloatArray(capabilityXResolution, 0);
                    availableDpiSettingsY = GetCapabilityAsFloatArray(capabilityYResolution, 0);
                    if (availableDpiSettingsX?.Any() != true || availableDpiSettingsY?.Any() != true)
                    {
                        throw new NotSupportedException("No DPI settings available.");
                    }
                    Logging.WriteDebug("Supported by device (horizontal):");
                    Logging.WriteDebug(string.Join(",", availableDpiSettingsX.Select(hr => hr.ToString())));
                    Logging.WriteDebug("Supported by device (vertical):");
                    Logging.WriteDebug(string.Join(",", availableDpiSettingsY.Select(vr => vr.ToString())));
                    // Only values both axes support are kept, as square resolutions in X order.
                    // Example: X [100, 200, 300] and Y [200, 300, 600] give [200, 300].
                    availableDpiSettings = availableDpiSettingsX.Intersect(availableDpiSettingsY)
                        .Select(r => new Resolution(r, r, Vintasoft.WpfTwain.UnitOfMeasure.Inch))
                        .ToArray();
                }

                // Fetch scanner's default DPI, switch back to vertical default if it's unequal
                float defaultXDpi = 0f;
                // Both defaults start at 0. If the X read works but the Y read throws, they differ
                // and go through the equalizing step below.
                float defaultYDpi = 0f;
                try
                {
                    // Reads each axis's default; a missing capability throws here and is caught
                    // just below.
                    defaultXDpi = capabilityXResolution.GetDefaultValue().GetAsFloat();
                    defaultYDpi = capabilityYResolution.GetDefaultValue().GetAsFloat();
                }
                catch
                {
                    Logging.WriteDebug("No default value for available DPI found.");
                }
                // Unequal defaults are made equal, because only square resolutions are offered.
                // The X default is tried on the Y axis first, then the Y default on the X axis.
                // Example: X 300 and Y 200 with 300 inside the Y range give 300/300.
                if (defaultXDpi != defaultYDpi)
                {
                    if (bothRangesAvailable)
                    {
                        if (yResolutions.Contains(defaultXDpi))
                        {
                            // The X default is valid vertically, so both axes use it.
                            defaultYDpi = defaultXDpi;
                        }
                        else if (xResolutions.Contains(defaultYDpi))
                        {
                            // Otherwise the Y default is used when the horizontal range accepts
                            // it.
                            defaultXDpi = defaultYDpi;
                        }
                        else
                        {
                            // None available, set 0 for further detection.
                            defaultXDpi = defaultYDpi = 0f;
                        }
                    }
                    else
                    {
                        // List path: the same two-step choice, tested against the raw per-axis
                        // value lists instead of ranges.
                        if (availableDpiSettingsY.Contains(defaultXDpi))
                        {
                            defaultYDpi = defaultXDpi;
                        }
                        else if (availableDpiSettingsX.Contains(defaultYDpi))
                        {
                            defaultXDpi = defaultYDpi;
                        }
                        else
                        {
                            // None available, set 0 for further detection.
                            defaultXDpi = defaultYDpi = 0f;
                        }
                    }
                }

                // The default is kept when its X value is a predefined DPI. Otherwise the first
                // predefined value found in availableDpiSettings is used. Example: defaults 0/0
                // after failed reads, with 200 as the first predefined value present, give
                // 200/200.
                Resolution r = new Resolution(defaultXDpi, defaultYDpi, Vintasoft.WpfTwain.UnitOfMeasure.Inch);
                if (!TwainScannerSettings.SupportedDPI.Contains(r.XResolution))
                {
                    foreach (float value in TwainScannerSettings.SupportedDPI)
                    {
                        r = new Resolution(value, value, Vintasoft.WpfTwain.UnitOfMeasure.Inch);
                        if (availableDpiSettings.Contains(r))
                        {
                            break;
                        }
                        // Resetting r on every miss means r is non-null after the loop only when
                        // the break was hit.
                        r = null;
                    }
                    if (r == null)
                    {
                        // No predefined value is available, so the device gets no DPI options; the
                        // throw is caught just below and logged as a property error.
                        options.Twain_AvailableDpi = null;
                        throw new NotSupportedException("No compatible DPI settings available.");
                    }
                }
                // Both are assigned together, after a usable default is known.
                options.Twain_AvailableDpi = availableDpiSettings;
                defaults.Twain_DpiSetting = r;
            }
            catch (Exception ex)
            {
                LogDevicePropertyError(device, "AvailableDpi", ex);
                options.Twain_AvailableDpi = null;
            }
            Logging.WriteDebug("Supported by interface:");
            // Logs the interface-level DPI list taken from options after the Twain-specific list
            // was stored.
            if (options.AvailableDpi?.Any() == true)
            {
                Logging.WriteDebug(string.Join(",", options.AvailableDpi.Select(dpi => dpi.ToString())));
            }
            #endregion DPIs

            #region Brightness
            Logging.WriteDebug("Brightness:");
            try
            {
                // May be null; it is read again below for the default value and the fallback.
                var brightness = currentDevice.Capabilities.Find(DeviceCapabilityId.IBrightness);
                float[] availableBrightnessValues = null;
                try
                {
                    // The library's supported-value list is tried first; a failure only means the
                    // capability is read directly below.
                    availableBrightnessValues = currentDevice.GetSupportedBrightnessValues().GetAsFloatArray();
                }
                catch
                {
                    Logging.WriteDebug("No brightness values found, accessing device properties directly.");
                }

                // More than one value from the library list: the list is capped at 512 entries.
                // The default is read in the same try, so if that read throws, the catch below
                // clears the values just stored.
                if (availableBrightnessValues?.Length > 1)
                {

                    options.Twain_BrightnessValues = availableBrightnessValues.LimitCollectionSize(512).ToArray();
                    defaults.Twain_Brightness = (float)brightness.GetDefaultValue()?.GetAsFloat();
                }
                else if (brightness != null)
                {
                    if (availableBrightnessValues?.Length == 1)
                        Logging.WriteDebug("Single brightness value found.");

                    // Fallback: a value list read straight from the capability, or generated from
                    // its range, capped at 512 entries.
                    float[] res = GetCapabilityAsFloatArray(brightness, 512);
                    if (res?.Any() == true)
                    {
                        // A single value is not offered as an adjustable option, but its default
                        // is still recorded.
                        if (res.Length > 1)
                        {
                            options.Twain_BrightnessValues = res;
                        }
                        else
                        {
                            options.Twain_BrightnessValues = null;
                            Logging.WriteDebug("Single brightness value found via fallback.");
                        }
                        defaults.Twain_Brightness = (float)brightness.GetDefaultValue()?.GetAsFloat();
                    }
                    else
                    {
                        options.Twain_BrightnessValues = null;
                        // No values at all: the throw is caught below and logged as a brightness
                        // property error.
                        throw new NotSupportedException("No compatible brightness values available.");
                    }
                }
                else
                {
                    options.Twain_BrightnessValues = null;
                    // No library list with more than one value and no capability: brightness is
                    // reported as unsupported.
                    throw new NotSupportedException("No compatible brightness values available.");
                }
            }
            catch (Exception ex)
            {
                LogDevicePropertyError(device, "Brightness", ex);
                options.Twain_BrightnessValues = null;
            }
            // Logs the raw value bounds and the display bounds that the options object derives
            // from the value list.
            if (options.Twain_BrightnessValues?.Any() == true)
            {
                Logging.WriteDebug("{0} values between {1} and {2} available.",
                    options.Twain_BrightnessValues.Length,
                    options.Twain_BrightnessValues.Min(), options.Twain_BrightnessValues.Max());
                Logging.WriteDebug("Display between {0} and {1}.",
                    options.BrightnessSpectrum.Item1, options.BrightnessSpectrum.Item2);
            }
            #endregion Brightness

            #region Contrast
            Logging.WriteDebug("Contrast:");
            try
            {
                // Contrast uses the same scheme as brightness: the library list first, then the
                // capability list or range, capped at 512, with a single value not offered.
                var contrast = currentDevice.Capabilities.Find(DeviceCapabilityId.IContrast);
                float[] availableContrastValues = null;
                try
                {
                    availableContrastValues = currentDevice.GetSupportedContrastValues().GetAsFloatArray();
                }
                catch
                {
                    Logging.WriteDebug("No contrast values found, accessing device properties directly.");
                }
                if (availableContrastValues?.Length > 1)
                {
                    // A default read that throws here also clears the values just stored, through
                    // the catch below.
                    options.Twain_ContrastValues = availableContrastValues.LimitCollectionSize(512).ToArray();
                    defaults.Twain_Contrast = (float)contrast.GetDefaultValue()?.GetAsFloat();
                }
                else if (contrast != null)
                {
                    if (availableContrastValues?.Length == 1)
                        Logging.WriteDebug("Single contrast value found.");

                    // Fallback read of the contrast capability, capped at 512 entries.
                    float[] res = GetCapabilityAsFloatArray(contrast, 512);
                    if (res?.Any() == true)
                    {
                        if (res.Length > 1)
                        {
                            options.Twain_ContrastValues = res;
                        }
                        else
                        {
                            options.Twain_ContrastValues = null;
                            Logging.WriteDebug("Single contrast value found via fallback.");
                        }
                        defaults.Twain_Contrast = (float)contrast.GetDefaultValue()?.GetAsFloat();
                    }
                    else
                    {
                        options.Twain_ContrastValues = null;
                        throw new NotSupportedException("No compatible contrast values available.");
                    }
                }
                else
                {
                    options.Twain_ContrastValues = null;
                    throw new NotSupportedException("No compatible contrast values available.");
                }
            }
            catch (Exception ex)
            {
                LogDevicePropertyError(device, "Contrast", ex);
                options.Twain_ContrastValues = null;
            }
            // Logs the contrast bounds only when more than one value was kept.
            if (options.Twain_ContrastValues?.Any() == true)
            {
                Logging.WriteDebug("{0} values between {1} and {2} available.",
                    options.Twain_ContrastValues.Length,
                    options.Twain_ContrastValues.Min(), options.Twain_ContrastValues.Max());
                Logging.WriteDebug("Display between {0} and {1}.",
                    options.ContrastSpectrum.Item1, options.ContrastSpectrum.Item2);
            }
            #endregion Contrast

            #region Threshold
            Logging.WriteDebug("Threshold:");
            try
            {
                // Threshold is probed with the same three-step scheme as brightness and contrast.
                var thresholdCap = currentDevice.Capabilities.Find(DeviceCapabilityId.IThreshold);
                float[] availableThresholdValues = null;
                try
                {
                    availableThresholdValues = currentDevice.GetSupportedThresholdValues().GetAsFloatArray();
                }
                catch
                {
                    Logging.WriteDebug("No threshold values found, accessing device properties directly.");
                }

                if (availableThresholdValues?.Length > 1)
                {
                    // A library list with more than one value is capped at 512; a failing default
                    // read clears it through the catch below.
                    options.Twain_ThresholdValues = availableThresholdValues.LimitCollectionSize(512).ToArray();
                    defaults.Twain_Threshold = (float)thresholdCap.GetDefaultValue()?.GetAsFloat();
                }
                else if (thresholdCap != null)
                {
                    if (availableThresholdValues?.Length == 1)
                        Logging.WriteDebug("Single threshold value found.");

                    // Fallback read of the threshold capability, capped at 512 entries.
                    float[] res = GetCapabilityAsFloatArray(thresholdCap, 512);
                    if (res?.Any() == true)
                    {
                        if (res.Length > 1)
                        {
                            options.Twain_ThresholdValues = res;
                        }
                        else
                        {
                            options.Twain_ThresholdValues = null;
                            Logging.WriteDebug("Single threshold value found via fallback.");
                        }
                        defaults.Twain_Threshold = (float)thresholdCap.GetDefaultValue()?.GetAsFloat();
                    }
                    else
                    {
                        options.Twain_ThresholdValues = null;
                        throw new NotSupportedException("No compatible threshold values available.");
                    }
                }
                else
                {
                    options.Twain_ThresholdValues = null;
                    throw new NotSupportedException("No compatible threshold values available.");
                }
            }
            catch (Exception ex)
            {
                LogDevicePropertyError(device, "Threshold", ex);
                options.Twain_ThresholdValues = null;
            }
            // Logs the threshold bounds when values are available; SetDevice only applies a
            // threshold when this list is non-empty.
            if (options.Twain_ThresholdValues?.Any() == true)
            {
                Logging.WriteDebug("{0} values between {1} and {2} available.",
                    options.Twain_ThresholdValues.Length,
                    options.Twain_ThresholdValues.Min(), options.Twain_ThresholdValues.Max());
                Logging.WriteDebug("Display between {0} and {1}.",
                    options.ThresholdSpectrum.Item1, options.ThresholdSpectrum.Item2);
            }
            #endregion Threshold

            Logging.WriteDebug("Device state: {0}", currentDevice.State.ToString());
            // The device is closed again, so probing capabilities does not leave it open for the
            // next scan.
            if (currentDevice.State == DeviceState.Opened)
            {
                Logging.WriteDebug("Closing device...");
                currentDevice.Close();
                Logging.WriteDebug("Device state: {0}", currentDevice.State.ToString());
            }

            // Callers reach this only on a cache miss, and both dictionaries are always filled
            // together, so Add does not meet an existing key.
            m_scannerOptions.Add(device, options);
            m_scannerDefaults.Add(device, defaults);
        }

        /// <summary>
        /// Logs an error retrieving a device property.
        /// </summary>
        /// <param name="device">Name of device.</param>
        /// <param name="property">Name of property.</param>
        /// <param name="deviceEx">Exception encountered.</param>
        private void LogDevicePropertyError(string device, string property, Exception deviceEx)
        {
            // The device and property names are logged at error level and the exception message
            // only at debug level.
            Logging.WriteError("Accessing device property failed.");
            Logging.WriteError("Device: {0}", device);
            if (!string.IsNullOrWhiteSpace(property))
            {
                Logging.WriteError("Property: {0}", property);
            }
            Logging.WriteDebug(deviceEx.Message);
        }

        /// <summary>
        /// Converts the value of a <see cref="DeviceCapability"/> to a float range.
        /// </summary>
        /// <param name="capability">Capability to convert.</param>
        /// <param name="convertSucceeded"> Whether conversion was successfull.</param>
        private Range<float> GetCapabilityAsRange(DeviceCapability capability, out bool convertSucceeded)
        {
            // On failure the default Range value is returned, so callers must check
            // convertSucceeded before using the bounds.
            Range<float> availableRange = default(Range<float>);
            if (capability == null)
            {
                convertSucceeded = false;
                return availableRange;
            }
            string capabilityName = capability.Name ?? "Unknown capability";
            Logging.WriteDebug("{0}: Converting to range", capabilityName);
            try
            {
                // Only range containers convert; a single value, enumeration or array makes the
                // cast give null, and that counts as a failed conversion.
                TwainRangeValueContainer container = capability.GetValue() as TwainRangeValueContainer;
                if (container == null)
                {
                    Logging.WriteDebug("Conversion failed: Unknown value type.");
                    convertSucceeded = false;
                    return availableRange;
                }
                availableRange = container.GetAsRangeOfFloatValues();
                // The three bounds are copied so each can be checked for NaN and logged on its
                // own.
                float minimum = availableRange.MinValue;
                float maximum = availableRange.MaxValue;
                float step = availableRange.StepSize;
                convertSucceeded = true;
                // Each NaN bound clears the flag, but checking goes on so that all three bounds
                // are logged.
                if (float.IsNaN(minimum))
                {
                    Logging.WriteDebug("Invalid value for lower bound.");
                    convertSucceeded = false;
                }
                else
                {
                    Logging.WriteDebug("Lower bound: {0}", minimum);
                }
                if (float.IsNaN(maximum))
                {
                    Logging.WriteDebug("Invalid value for upper bound.");
                    convertSucceeded = false;
                }
                else
                {
                    Logging.WriteDebug("Upper bound: {0}", maximum);
                }
                if (float.IsNaN(step))
                {
                    Logging.WriteDebug("Invalid value for steo.");
                    convertSucceeded = false;
                }
                else
                {
                    Logging.WriteDebug("Step: {0}", step);
                }
                if (convertSucceeded)
                {
                    // The extra sanity check runs only when no bound is NaN.
                    convertSucceeded &= UtilityFunctions.IsSane(availableRange, true);
                }
                if (convertSucceeded)
                {
                    Logging.WriteDebug("{0} converted to value range:", capabilityName);
                    Logging.WriteDebug("Minimum {0}, Maximum {1}, Step {2}", minimum, maximum, step);
                }
                else
                {
                    Logging.WriteDebug("Conversion failed.");
                }
            }
            catch (Exception ex)
            {
                // An exception clears the flag; whatever availableRange already held is still
                // returned, so the flag is the only reliable signal.
                Logging.WriteError("Scanner option '{0}': Conversion to float field failed.", capability.Name);
                Logging.WriteException(ex);
                convertSucceeded = false;
            }
            return availableRange;
        }

        /// <summary>
        /// Converts the value of a <see cref="DeviceCapability"/> to a float array.
        /// </summary>
        /// <param name="capability">Capability to convert.</param>
        /// <param name="maxNumberOfEntries">Maximum number of entries.</param>
        private float[] GetCapabilityAsFloatArray(DeviceCapability capability, int maxNumberOfEntries = 512)
        {
            // The empty array is the result for a missing capability or a negative limit; a limit
            // of 0 means no cap.
            float[] value = Array.Empty<float>();
            if (capability == null || maxNumberOfEntries < 0) return value;

            try
            {
                // First attempt: read the capability's value directly as a float list, which works
                // for single values, enumerations and arrays.
                value = capability.GetValue().GetAsFloatArray();
                if (!string.IsNullOrWhiteSpace(capability.Name))
                {
                    Logging.WriteDebug("Capability {0}:", capability);

                }
                else Logging.WriteDebug("Unknown Capability:");
                if (value?.Any() == true)
                {
                    Logging.WriteDebug("{0} values between {1} and {2}",
                        value.Length, value.Min(), value.Max());
                    // Example: 1000 values with a limit of 512 are thinned by LimitCollectionSize
                    // to at most 512 entries.
                    if (maxNumberOfEntries > 0 && value.Length > maxNumberOfEntries)
                    {
                        Logging.WriteDebug("Reducing to {0} values...", maxNumberOfEntries);
                        value = value.LimitCollectionSize(maxNumberOfEntries).ToArray();
                    }
                    // Only a non-empty direct list returns here; an empty list or an exception
                    // falls through to the range conversion below.
                    return value;
                }
                else Logging.WriteDebug("Received empty value list.");
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException is the expected result for range-type capabilities, so
                // it is logged without the message.
                Logging.WriteDebug("Scanner option '{0}' not available as float field.", capability.Name);
            }
            catch (Exception ex)
            {
                Logging.WriteDebug(
                    "Scanner option '{0}' not available as float field: {1}",
                    capability.Name, ex.Message);
            }

            Logging.WriteDebug("Trying to convert...");
            try
            {
                // Second attempt: treat the capability as a range and generate its values. If that
                // fails, the empty or partial array from above is returned.
                Range<float> range = GetCapabilityAsRange(capability, out bool convertSucceeded);
                if (!convertSucceeded) return value;
                float step = range.StepSize;
                // Counts the grid points including both ends. Example: min 0, max 1000, step 1
                // gives 1001.
                float numSteps = ((range.MaxValue - range.MinValue) / range.StepSize) + 1;
                if (maxNumberOfEntries > 0 && numSteps > maxNumberOfEntries)
                {
                    Logging.WriteDebug("Adjusting step...");
                    // The step is multiplied by a whole factor to fit the limit. Example: 1001
                    // points with limit 512 give a factor of ceil(1.955) = 2, so the step becomes
                    // 2.
                    step *= (float)Math.Ceiling(numSteps / maxNumberOfEntries);
                    Logging.WriteDebug("Adjusted step: {0}", step);
                }
                List<float> lst = new List<float>();
                // The loop stops one step before the maximum, and the maximum is added afterwards.
                // Example: 0..1000 with step 2 gives 0, 2, …, 998 and then 1000, which is 501
                // values.
                for (float i = range.MinValue; i <= range.MaxValue - step; i = i + step)
                {
                    lst.Add(i);
                }
                // The maximum is always the last value even when it isn't on the step grid.
                // Example: 0..10 with step 3 gives [0, 3, 6, 10].
                lst.Add(range.MaxValue);
                value = lst.ToArray();
                Logging.WriteDebug("Scanner option '{0}' converted to float field.", capability.Name);
            }
            catch (Exception ex)
            {
                // If generating the values throws, the array from the first attempt is returned,
                // usually empty.
                Logging.WriteError("Scanner option '{0}': Conversion to float field failed.", capability.Name);
                Logging.WriteException(ex);
            }
            return value;
        }

        /// <summary>
        /// Fetches the device's default capability value.
        /// </summary>
        /// <param name="device">Device to query.</param>
        /// <param name="capId">Capability to query.</param>
        private TwainValueContainerBase GetRawCapabilityDefault(Device device, DeviceCapabilityId capId)
        {
            // Returns null when the device lacks the capability, so callers chain ?. on the
            // result.
            DeviceCapability c = device.Capabilities.Find(capId);
            return c?.GetDefaultValue();
        }
        #endregion

        #region Manager handling

        /// <summary>
        /// Whether the device has been initialized.
        /// </summary>
        /// <remarks>
        /// This variable is set when Init() is called, and we
        /// determine that a device is available.
        /// </remarks>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Initializes the scanner manager.
        /// </summary>
        /// <param name="initParams">Parameters. Provide a <see cref="Window"/> instance or a window handle.</param>
        /// <exception cref="ArgumentException">
        /// <paramref name="initParams"/> doesn't specify a window or handle.
        /// </exception>
        /// <exception cref="TwainDeviceManagerException">
        /// No device manager is available.
        /// </exception>
        public void Init(params object[] initParams)
        {
            // Check params
            if (initParams == null || initParams.Length == 0)
            {
                // At least one argument is required before anything else runs.
                throw new ArgumentException(tr._("Fenster oder Handle erwartet."));
            }

            // Wait until all disposals have been performed and force a clear
            if (!TwainDisposalContainer.Instance.TryDisposeAll())
            {
                // Disposals scheduled by an earlier Dispose, on this or any other manager, must
                // finish before new DeviceManagers are created; if they can't, Init throws and
                // creates nothing.
                throw new ScannerStateException(tr._(
                    "Teile der Scanneranbindung konnten nicht bereinigt werden.", true));
            }

            // Try to identify window
            IntPtr? windowHandle = null;
            // Exactly one of window and windowHandle ends up set; the loop rejects a second window
            // or handle.
            System.Windows.Window window = null;

            // Parameters shouldn't specify scanner, so find first window/handle
            foreach (object obj in initParams)
            {
                // Null entries and objects that are neither a Window nor an IntPtr are skipped.
                if (obj != null)
                {
                    if (obj is System.Windows.Window)
                    {
                        // A second window, or a window after a handle, is rejected.
                        if (window != null || windowHandle.HasValue)
                        {
                            throw new ArgumentException(tr._("Fensterverweis doppelt übergeben."));
                        }

                        window = obj as Window;
                    }
                    else if (obj is IntPtr?)
                    {
                        if (window != null || windowHandle.HasValue)
                        {
                            throw new ArgumentException(tr._("Fensterverweis doppelt übergeben."));
                        }

                        windowHandle = obj as IntPtr?;
                    }
                }
            }

            // Create DeviceManager according to available initParams
            DeviceManager deviceManager32 = null;
            DeviceManager deviceManager64 = null;

            // Language and country both come from the same culture, so they stay consistent, for
            // example English with USA.
            LanguageType lang = GetLanguageType(m_culture ?? m_defaultCulture);
            CountryCode country = GetCountryCode(m_culture ?? m_defaultCulture);

            // Only one of the two can be set, so the order of these branches does not decide
            // anything.
            if (windowHandle.HasValue)
            {
                deviceManager32 = new DeviceManager(windowHandle.Value, country, lang);
            }
            else if (window != null)
            {
                deviceManager32 = new DeviceManager(window, country, lang);
            }
            else
            {
                // Any other arguments without a window or handle end here.
                throw new ArgumentException(tr._("Kein Fensterverweis übergeben."));
            }

            // Both managers point at the same service folder and temporary data folder but at
            // different DSM libraries.
            deviceManager32.TwainDllPath = m_twainDsmPath32;
            Logging.WriteDebug("Twain path (x86): {0}", deviceManager32.TwainDllPath);
            deviceManager32.VintasoftTwainServiceExePath = m_twainServicePath;
            Logging.WriteDebug("Twain service path (Exe, x86): {0}", deviceManager32.VintasoftTwainServiceExePath);
            deviceManager32.VintasoftTwainServiceDataPath = m_twainDataPath;
            Logging.WriteDebug("Twain service path (Data, x86): {0}", deviceManager32.VintasoftTwainServiceDataPath);

            // This manager always works with 32-bit devices, even inside a 64-bit process.
            if (!deviceManager32.Are32BitDevicesUsed)
            {
                deviceManager32.Use32BitDevices();
            }
            // TWAIN 2 is tried first and, if not available, 1.x compatibility. The flag that stays
            // set is what SetDevice later reads to decide whether PageAutoSize is tried.
            deviceManager32.IsTwain2Compatible = true;
            if (!deviceManager32.IsTwainAvailable)
            {
                deviceManager32.IsTwain2Compatible = false;
            }
            if (!deviceManager32.IsTwainAvailable)
            {
                // A 64-bit process may continue without 32-bit TWAIN, because the 64-bit manager
                // can still supply devices; the unavailable manager is discarded. A 32-bit process
                // has no other option, so it throws here.
                if (Environment.Is64BitProcess)
                {
                    // The missing service executable is only reported as a warning, to help
                    // explain why 32-bit TWAIN is unavailable.
                    if (!File.Exists(Path.Combine(m_twainServicePath, "VintasoftTwainService.exe")))
                    {
                        Logging.WriteWarn(
                            "32-bit adapter service not found.");
                    }
                    Logging.WriteWarn("No 32-bit Twain connection available.");
                    // The unusable manager is disposed at once, and the null stored below makes
                    // GetDeviceManager and GenerateDeviceList skip 32-bit devices.
                    deviceManager32.Dispose();
                    deviceManager32 = null;
                }
                else
                {
                    // In a 32-bit process this is the only manager, so Init stops here without
                    // assigning any manager field.
                    throw new TwainDeviceManagerException(tr._(
                        "Keine Twain-Anbindung möglich. Überprüfen Sie die Twain-DSM-Installation."));
                }
            }

            // Null when 32-bit TWAIN is unavailable in a 64-bit process; GenerateDeviceList then
            // lists only the 64-bit devices.
            m_deviceManager32 = deviceManager32;

            // If 64bit process type: Create 64bit version
            if (Environment.Is64BitProcess)
            {
                // The 64-bit manager gets the same window or handle, language and country as the
                // 32-bit one.
                Logging.WriteDebug("64bit process found.");
                if (windowHandle.HasValue)
                {
                    deviceManager64 = new DeviceManager(windowHandle.Value, country, lang);
                }
                else if (window != null)
                {
                    deviceManager64 = new DeviceManager(window, country, lang);
                }

                // Same setup as the 32-bit manager, except for the 64-bit DSM library and TWAIN 2
                // only.
                deviceManager64.TwainDllPath = m_twainDsmPath64;
                Logging.WriteDebug("Twain path (x64): {0}", deviceManager64.TwainDllPath);
                deviceManager64.VintasoftTwainServiceExePath = m_twainServicePath;
                Logging.WriteDebug("Twain service path (Exe, x64): {0}", deviceManager64.VintasoftTwainServiceExePath);
                deviceManager64.VintasoftTwainServiceDataPath = m_twainDataPath;
                Logging.WriteDebug("Twain service path (Data, x64): {0}", deviceManager64.VintasoftTwainServiceDataPath);

                deviceManager64.IsTwain2Compatible = true;

                // Switches to 64-bit devices only when the manager starts out on 32-bit devices.
                if (deviceManager64.Are32BitDevicesUsed)
                {
                    deviceManager64.Use64BitDevices();
                }

                // An unavailable 64-bit connection is only a warning; the 32-bit manager may still
                // supply devices.
                if (!deviceManager64.IsTwainAvailable)
                {
                    Logging.WriteWarn("No 64-bit Twain connection available.");
                    deviceManager64.Dispose();
                    deviceManager64 = null;
                }
                else
                {
                    // The field is set only for an available manager.
                    m_deviceManager64 = deviceManager64;
                }
            }

            // Check which manager is active/available
            if (m_deviceManager32 == null && m_deviceManager64 == null)
            {
                // Reached when neither bitness gives a TWAIN connection, for example a 64-bit
                // process with both DSMs unavailable.
                throw new TwainDeviceManagerException(tr._(
                    "Keine Twain-Anbindung möglich. Überprüfen Sie die Twain-DSM-Installation."));
            }

            try
            {
                // Any failure while enumerating devices is logged and rethrown as TwainException
                // with the original as inner exception.
                GenerateDeviceList();
            }
            catch (Exception ex)
            {
                Logging.WriteError("Device list could not be created.", ex);
                throw new TwainException(tr._("Scanner konnte nicht initialisiert werden.", ex));
            }

            // No devices is not an error: Init returns without throwing and IsInitialized stays
            // false, while the managers and empty lists remain assigned.
            if (m_scannerList32?.Any() != true && m_scannerList64?.Any() != true)
            {
                Logging.WriteError("No compatible devices found.");
                return;
            }

            // All done
            IsInitialized = true;
        }

        /// <summary>
        /// Creates a list of available scanners.
        /// </summary>
        private void GenerateDeviceList()
        {
            // The old device lists are replaced, not merged, so names can change their "_n" suffix
            // between refreshes.
            Logging.WriteDebug("Creating scanner list...");

            // Device objects from the previous listing are disposed one by one; a failure for one
            // is logged and the rest are still disposed.
            if (m_scannerList32 != null)
            {
                foreach (var d in m_scannerList32)
                {
                    try
                    {
                        d.Value.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteDebug(ex.Message);
                    }
                }
            }
            m_scannerList32 = new Dictionary<string, Device>();

            if (m_scannerList64 != null)
            {
                foreach (var d in m_scannerList64)
                {
                    try
                    {
                        d.Value.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteDebug(ex.Message);
                    }
                }
            }
            m_scannerList64 = new Dictionary<string, Device>();

            // Managers not in their initial state are closed first, so the Open calls below start
            // from a closed manager.
            if (m_deviceManager32 != null && m_deviceManager32.State != DeviceManagerState.Initial)
            {
                Logging.WriteDebug("Closing device manager (x32) from state {0}...",
                    m_deviceManager32.State.ToString());
                m_deviceManager32.Close();
            }
            if (m_deviceManager64 != null && m_deviceManager64.State != DeviceManagerState.Initial)
            {
                Logging.WriteDebug("Closing device manager (x64) from state {0}",
                    m_deviceManager64.State.ToString());
                m_deviceManager64.Close();
            }

            // 64-bit devices are listed first, while no other manager is open, and that manager is
            // closed again before the 32-bit one opens.
            if (Environment.Is64BitProcess && m_deviceManager64 != null)
            {
                m_deviceManager64.Open();
                if (m_deviceManager64.Devices != null && m_deviceManager64.Devices.Count > 0)
                {
                    foreach (Device dev in m_deviceManager64.Devices)
                    {
                        // Every 64-bit entry has the " (64bit)" suffix, so it cannot clash with a
                        // 32-bit name.
                        string deviceName = dev.Info.ProductName + " (64bit)";
                        if (!m_scannerList64.ContainsKey(deviceName))
                        {
                            m_scannerList64.Add(deviceName, dev);
                        }
                        else
                        {
                            // The counter is the number of keys that start with the product name.
                            // Example: a second "ScanX" gives "ScanX_1 (64bit)", a third "ScanX_2
                            // (64bit)".
                            int num = m_scannerList64.Count(d => d.Key.StartsWith(dev.Info.ProductName));
                            m_scannerList64.Add(dev.Info.ProductName + "_" + num + " (64bit)", dev);
                        }
                        Logging.WriteDebug("Device driver found: {0}", deviceName);
                        PrintDeviceInfo(dev);
                    }
                }
                // The manager is closed after listing; GetScanner reopens it when a device is
                // requested.
                m_deviceManager64.Close();
            }

            if (m_deviceManager32 != null)
            {
                m_deviceManager32.Open();
                if (m_deviceManager32.Devices != null && m_deviceManager32.Devices.Count > 0)
                {
                    foreach (Device dev in m_deviceManager32.Devices)
                    {
                        // 32-bit names have no suffix. Example: a second "ScanX" becomes
                        // "ScanX_1", a third "ScanX_2".
                        if (!m_scannerList32.ContainsKey(dev.Info.ProductName))
                        {
                            m_scannerList32.Add(dev.Info.ProductName, dev);
                        }
                        else
                        {
                            int num = m_scannerList32.Count(d => d.Key.StartsWith(dev.Info.ProductName));
                            m_scannerList32.Add(dev.Info.ProductName + "_" + num, dev);
                        }
                        Logging.WriteDebug("Device driver found: {0}", dev.Info.ProductName);
                        PrintDeviceInfo(dev);
                    }
                }
                // Both managers end up closed, so neither is open when GenerateDeviceList returns.
                m_deviceManager32.Close();
            }

            Logging.WriteDebug("Scanner list created.");
        }

        /// <summary>
        /// Prints partial information for a device.
        /// </summary>
        /// <param name="device">Device to print infos for.</param>
        private void PrintDeviceInfo(Device device)
        {
            // Debug output only; a device without Info is skipped.
            if (device?.Info != null)
            {
                try
                {
                    // Every public DeviceInfo property is logged through reflection. If one getter
                    // throws, the remaining properties are skipped and a single message is logged.
                    foreach (PropertyInfo info in typeof(DeviceInfo).GetProperties())
                    {
                        Logging.WriteDebug("[DeviceInfo] {0}: {1}", info.Name, info.GetValue(device.Info));
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteDebug("Unable to print device info: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Refreshes the list of available scanners.
        /// </summary>
        public void RefreshDevices()
        {
            // Re-lists devices and replaces both lists and their Device objects, but leaves the
            // cached options and defaults as they are.
            GenerateDeviceList();
        }

        #endregion

        #region Scanner handling

        /// <summary>
        /// Scans an image and raises asynchronous events when the scan is in progress/complete.
        /// </summary>
        /// <param name="notificationHandler">Handler which handles the events.</param>
        /// <param name="scannerName">The scanner to use.</param>
        /// <param name="settings">
        /// Settings to use. If null, <see cref="CurrentSettings"/> will be used, or the scanner's
        /// default settings if there are none.
        /// </param>
        /// <exception cref="ArgumentNullException">If scanner name is null or empty.</exception>
        /// <exception cref="InvalidOperationException">
        /// Manager hasn't been initialized or device is currently in use.
        /// </exception>
        /// <returns>True if the scan operation has been successfully initiated.</returns>
        public bool ScanImageAsync(EventHandler<ImageNotificationEventArgs> notificationHandler, string scannerName, IScannerSettings settings = null)
        {
            // Null, empty and whitespace names are rejected before any lookup.
            if (string.IsNullOrWhiteSpace(scannerName))
            {
                throw new ArgumentNullException(tr._("Kein Scanner übergeben."));
            }

            // Check device manager
            if (GetDeviceManager(scannerName) == null)
            {
                // An unknown name already throws ArgumentException inside GetDeviceManager; this
                // branch handles a known name whose manager is null.
                throw new InvalidOperationException(tr._("ScannerManager nicht initialisiert."));
            }

            // The flag is reset before preparing, so a CancelScan during preparation is seen by
            // the check before Acquire.
            m_scanCancelled = false;
            Device selected = GetScanner(scannerName);
            // A device already ready to transfer or transferring is rejected before any state
            // changes.
            if (selected.State == DeviceState.TransferReady || selected.State == DeviceState.Transferring)
            {
                throw new InvalidOperationException(tr._("Scanner wird bereits verwendet."));
            }
            Logging.WriteDebug("Device state: {0}", selected.State.ToString());
            // The device is stored before preparation, so CancelScan can cancel it and the error
            // paths can clean it up.
            m_currentDevice = selected;


            try
            {
                // Apply settings
                if (settings != null)
                {
                    // Explicit settings replace CurrentSettings through the copying setter; with
                    // no settings and no current settings, the scanner defaults are used, which
                    // may start the capability probe.
                    CurrentSettings = settings;
                }
                else if (CurrentSettings == null)
                {
                    CurrentSettings = GetDefaultSettings(scannerName);
                }

                // The driver UI is never modal. With the driver GUI, the driver's dialog is shown
                // and the device is disabled after acquiring; without it, only progress indicators
                // are shown.
                selected.ModalUI = false;
                // ShowUI and ShowIndicators are always opposites, both driven by UseDriverGui.
                selected.ShowUI = CurrentSettings.UseDriverGui;
                selected.ShowIndicators = !CurrentSettings.UseDriverGui;
                selected.DisableAfterAcquire = CurrentSettings.UseDriverGui;
                Logging.WriteInfo("Using driver GUI: {0}", CurrentSettings.UseDriverGui);

                // Set parameters
                if (!CurrentSettings.UseDriverGui)
                {
                    // Settings are pushed to the device only without the driver GUI. SetDevice
                    // copies CurrentSettings and throws if no options are cached for this device,
                    // which the catch below turns into cleanup and a rethrow.
                    SetDevice(scannerName);
                }

                // Open device if not yet open
                if (selected.State == DeviceState.Closed)
                {
                    // SetDevice usually opens the device already; this covers the driver GUI path,
                    // where SetDevice is skipped.
                    selected.Open();
                }

                // Enable eventing
                SubscribeToDeviceEvents(selected);

                // Determine native transfer mode
                bool? nativeTransferMode = CurrentSettings.NativeTransferMode;
                // Only when the settings leave transfer mode unset is native transfer chosen
                // automatically, for one manufacturer matched case-insensitively in the device
                // info whose driver major version is 3.
                if (nativeTransferMode == null)
                {
                    string manufacturer = selected.Info?.Manufacturer?.ToLower();
                    if (manufacturer?.Contains("kyocera") == true)
                    {
                        // Force native transfer
                        CKVersion version = new CKVersion(selected.Info.DriverVersion);
                        if (version.Major == 3)
                        {
                            // Forcing native here makes the mode choice below skip memory transfer
                            // even when the device supports it.
                            nativeTransferMode = true;
                        }
                    }
                }

                // Set up transfer method
                Logging.WriteDebug("Transfer mode:");
                // Memory transfer is used when the device lists it and native is not forced.
                // Example: NativeTransferMode false still gets native transfer if Memory isn't
                // listed.
                if (selected.GetSupportedTransferModes()?.Contains(TransferMode.Memory) == true &&
                            nativeTransferMode != true)
                {
                    Logging.WriteDebug("Memory.");
                    selected.TransferMode = TransferMode.Memory;
                }
                else
                {
                    Logging.WriteDebug("Native.");
                    selected.TransferMode = TransferMode.Native;
                }
            }
            catch (Exception ex)
            {
                // Preparation failed: the event handlers are removed, the device is closed if
                // possible, m_currentDevice is cleared and the original exception is rethrown.
                Logging.WriteError("Scan preparation failed.", ex);
                try
                {
                    UnsubscribeFromDeviceEvents(selected);
                }
                catch { }
                try
                {
                    if (selected.State != DeviceState.Closed)
                    {
                        selected.Close();
                    }
                }
                catch (Exception cex)
                {
                    Logging.WriteDebug("Cannot close device: {0}", cex.Message);
                }
                // Cleared before rethrowing so CancelScan and Dispose no longer act on this
                // device.
                m_currentDevice = null;

                throw;
            }

            // Start acquiration
            try
            {
                // The caller's handler is added only after preparation succeeded; it is removed
                // again by ScanFinished, the cancel branch below or the error cleanup.
                ImageNotificationEvent += notificationHandler;

                Logging.WriteDebug("Device state: {0}", selected.State.ToString());
                // A CancelScan that arrived during preparation stops the scan here, before Acquire
                // is sent.
                if (!m_scanCancelled)
                {
                    Logging.WriteInfo("Starting scan.");
                    Logging.WriteDebug("State before transfer: {0}", selected.State.ToString());
                    Logging.WriteDebug("Sending scan request...");
                    // Acquire returns once the scan has started; images and completion arrive
                    // later through the device events.
                    selected.Acquire();
                    return true;
                }
                else
                {
                    Logging.WriteDebug("Scan cancelled.");
                    Logging.WriteDebug("Device state: {0}", selected.State.ToString());
                    // The cancelled path removes every subscriber and closes the device itself,
                    // because no ScanFinished event will follow.
                    ImageNotificationEvent = null;
                    UnsubscribeFromDeviceEvents(selected);
                    if (selected.State != DeviceState.Closed)
                    {
                        selected.Close();
                    }
                    m_currentDevice = null;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.WriteError("Scan failed.", ex);
                // A failing Acquire gets the same cleanup as a device error, then the exception is
                // rethrown.
                HandleDeviceErrorDuringScan();
                throw;
            }
        }

        /// <summary>
        /// Called when the device encounters an error while scanning.
        /// </summary>
        private void HandleDeviceErrorDuringScan()
        {
            // Without a current device there is nothing to clean up, so repeated calls are
            // harmless.
            if (m_currentDevice == null) return;

            // Avoid further events
            ImageNotificationEvent = null;

            // The device is kept in a local because m_currentDevice is cleared at the end.
            Device d = m_currentDevice;
            // Reset device handler to allow future scans.
            Logging.WriteDebug("Attempting to shutdown scanning process...");
            Logging.WriteDebug("Device state: {0}", d.State.ToString());

            // Disable events
            try
            {
                // Removing handlers comes before cancelling and closing, so those steps don't
                // raise notifications to the caller.
                UnsubscribeFromDeviceEvents(d);
            }
            catch { }

            // Try to cancel transfer
            try
            {
                Logging.WriteDebug("Attempting to cancel transfer...");
                // Inner try-catch since not all states are compatible.
                d.CancelTransfer();
            }
            catch (Exception ex)
            {
                Logging.WriteDebug("Cannot cancel transfer: {0}", ex.Message);
            }

            Logging.WriteDebug("Device state: {0}", d.State.ToString());

            // Close device
            try
            {
                // Inner try-catch since not all states are compatible.
                if (d.State != DeviceState.Closed)
                {
                    d.Close();
                }
            }
            catch (Exception cex)
            {
                Logging.WriteDebug("Cannot close device: {0}", cex.Message);
            }
            // Cleared even if cancel or close failed, so a new scan can start.
            m_currentDevice = null;
            Logging.WriteDebug("Scanning process shutdown finished.");
        }

        /// <summary>
        /// Cancels the current scan operation.
        /// </summary>
        public void CancelScan()
        {
            Logging.WriteDebug("Cancelling scan...");
            // Only acts while a scan is set up; otherwise the call only logs.
            if (m_currentDevice != null)
            {
                Logging.WriteDebug("Device state: {0}", m_currentDevice.State.ToString());
                // The flag is seen before Acquire in ScanImageAsync and in each ImageAcquiring
                // event, which cancels later pages.
                m_scanCancelled = true;
                try
                {
                    // Asks the device to stop a running transfer; before Acquire this usually
                    // throws, which is only logged.
                    m_currentDevice.CancelTransfer();
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
            }
        }

        #region Notification handling

        /// <summary>
        /// Progress event handler.
        /// </summary>
        private event EventHandler<ImageNotificationEventArgs> ImageNotificationEvent;

        /// <summary>
        /// Image about to be acquired event handler.
        /// </summary>
        private void Device_ImageAcquiring(object sender, ImageAcquiringEventArgs e)
        {
            Logging.WriteDebug("Event: ImageAcquiring.");
            Logging.WriteDebug("Format: {0}", e.FileFormat.ToString());
            // After a cancel, every following page is cancelled through the event arguments.
            if (m_scanCancelled)
            {
                Logging.WriteDebug("Sending cancel request.");
                // Stop acquisition
                e.Cancel = true;
            }

            // Subscribers are notified even when the page is being cancelled.
            ImageNotificationEventArgs imageEvent = new ImageNotificationEventArgs(
                    ImageNotificationType.ImageAcquiring, null);
            ImageNotificationEvent?.Invoke(this, imageEvent);
        }

        /// <summary>
        /// Scan progress event handler.
        /// </summary>
        private void Device_ImageAcquiringProgress(object sender, ImageAcquiringProgressEventArgs e)
        {
            // Logs only at multiples of ten percent to keep the log short.
            if (e.Progress % 10 == 0)
                Logging.WriteDebug("Scan progress: {0}", e.Progress);
        }

        /// <summary>
        /// Image acquired event handler.
        /// </summary>
        private void Device_ImageAcquired(object sender, ImageAcquiredEventArgs e)
        {
            Logging.WriteDebug("Event: ImageAcquired");
            // Missing or already disposed images are skipped without a notification.
            if (e.Image == null || e.Image.IsDisposed)
            {
                Logging.WriteDebug("No valid image received.");
                return;
            }

            // The try covers the blank-page early return as well, so the finally block disposes
            // the image in every case.
            try
            {
                // Blank filter
                if (CurrentSettings.FilterEmptyPages)
                {
                    // Software blank-page check, run whenever filtering is on, whether or not the
                    // device accepted the hardware blank filter in SetDevice. Blank pages send no
                    // notification.
                    if (e.Image.IsBlank(0.01f))
                    {
                        Logging.WriteDebug("Empty page found and filtered.");
                        return;
                    }
                }

                // Transfer image to memory
                TwainImageEncoderSettings settings = null;
                // Black and white, or no compression quality, gives single-page TIFF with CCITT
                // Group 4; otherwise JPEG at CompressionQuality.
                if (CurrentSettings.ColorSetting == PixelType.BlackWhite || CurrentSettings.CompressionQuality == null)
                {
                    settings = new TwainTiffEncoderSettings
                    {
                        TiffMultiPage = false,
                        TiffCompression = TwainTiffCompression.CcittFax4Compression,
                    };
                }
                else
                {
                    settings = new TwainJpegEncoderSettings
                    {
                        JpegQuality = (int)CurrentSettings.CompressionQuality
                    };
                }
                Logging.WriteDebug("Acquired image dimensions: ({0}, {1})",
                    e.Image.ImageInfo?.Height ?? -1, e.Image.ImageInfo?.Width ?? -1);
                // Resolution is only logged; values in other units are converted to DPI for the
                // log.
                Resolution res = e.Image.ImageInfo?.Resolution;
                if (res != null)
                {
                    Logging.WriteDebug("Acquired image resolution: ({0}, {1}) {2}",
                        res.YResolution, res.XResolution,
                        Enum.GetName(typeof(Vintasoft.WpfTwain.UnitOfMeasure), res.UnitOfMeasure));
                    if (res.UnitOfMeasure != Vintasoft.WpfTwain.UnitOfMeasure.Inch)
                    {
                        Logging.WriteDebug("Acquired image resolution: ({0}, {1}) DPI",
                            res.GetYResolutionInDpi(), res.GetXResolutionInDpi());
                    }
                }
                else
                {
                    Logging.WriteDebug("Acquired image resolution: N/A");
                }
                // The encoded bytes are copied out with ToArray, so subscribers get an array that
                // stays valid after the stream and image are disposed.
                using (MemoryStream stream = new MemoryStream())
                {
                    e.Image.SaveToStream(stream, settings);
                    ImageNotificationEventArgs imageEvent = new ImageNotificationEventArgs(
                        ImageNotificationType.ImageAcquired, stream.ToArray());
                    ImageNotificationEvent?.Invoke(this, imageEvent);
                }
            }
            finally
            {
                try
                {
                    // The image is always disposed after handling; failures in Dispose are
                    // ignored.
                    e.Image.Dispose();
                }
                catch
                {
                    // Ignore everything
                }
            }

        }

        /// <summary>
        /// Scan completed event handler.
        /// </summary>
        private void Device_ScanCompleted(object sender, EventArgs e)
        {
            Logging.WriteDebug("Event: ScanCompleted");
            // Completion is passed on as ScanCompleted; clean-up waits for ScanFinished.
            ImageNotificationEventArgs imageEvent = new ImageNotificationEventArgs(
                ImageNotificationType.ScanCompleted, null);
            ImageNotificationEvent?.Invoke(this, imageEvent);
        }

        /// <summary>
        /// Scan was canceled event handler.
        /// </summary>
        private void Device_ScanCanceled(object sender, EventArgs e)
        {
            Logging.WriteDebug("Event: ScanCanceled");
            // Driver-side cancellation is reported as ScanCancelled without cleaning up; clean-up
            // waits for ScanFinished.
            ImageNotificationEventArgs imageEvent = new ImageNotificationEventArgs(
                ImageNotificationType.ScanCancelled, null);
            ImageNotificationEvent?.Invoke(this, imageEvent);
        }

        /// <summary>
        /// Scan failed event handler.
        /// </summary>
        private void Device_ScanFailed(object sender, ScanFailedEventArgs e)
        {
            Logging.WriteDebug("Event: ScanFailed");
            // The driver's error text is only logged; subscribers get a ScanFailed notification
            // without details.
            Logging.WriteDebug("Error: {0}", e.ErrorString);
            ImageNotificationEventArgs imageEvent = new ImageNotificationEventArgs(
                ImageNotificationType.ScanFailed, null);
            ImageNotificationEvent?.Invoke(this, imageEvent);
        }

        /// <summary>
        /// Scan completed (with or without error) event handler.
        /// </summary>
        private void Device_ScanFinished(object sender, EventArgs e)
        {
            Logging.WriteDebug("Event: ScanFinished");

            // ScanFinished is the last notification: subscribers get it before the event is
            // cleared.
            ImageNotificationEventArgs imageEvent = new ImageNotificationEventArgs(
                ImageNotificationType.ScanFinished, null);
            ImageNotificationEvent?.Invoke(this, imageEvent);
            // Unsubscribe handler
            ImageNotificationEvent = null;
            // Clearing the current device here lets a new ScanImageAsync use it.
            m_currentDevice = null;
            // The device that raised the event is unsubscribed and closed; errors are only logged.
            if (sender is Device d)
            {
                try
                {
                    UnsubscribeFromDeviceEvents(d);
                    if (d.State != DeviceState.Closed)
                    {
                        d.Close();
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
            }
        }

        /// <summary>
        /// User interface closed event handler.
        /// </summary>
        private void Device_UserInterfaceClosed(object sender, EventArgs e)
        {
            // Logged only; closing the driver UI does not end the scan here.
            Logging.WriteDebug("Event: UserInterfaceClosed.");
        }

        /// <summary>
        /// Handles device asynchronous events (non-standard events).
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void Device_AsyncEvent(object sender, DeviceAsyncEventArgs e)
        {
            Logging.WriteDebug("Event: AsyncEvent, ID {0}.", e.DeviceEvent.ToString());
            // Every async event is logged, but only the ones ProcessDeviceEvent handles change
            // anything.
            ProcessDeviceEvent(e.DeviceEvent);
        }

        /// <summary>
        /// Processes events related to devices.
        /// </summary>
        /// <param name="eventId">ID of event.</param>
        private void ProcessDeviceEvent(DeviceEventId eventId)
        {
            // Paper jam
            if (eventId == DeviceEventId.PaperJam)
            {
                // Send special scan failed notification
                ImageNotificationEventArgs imageEvent = new ImageNotificationEventArgs(
                    ImageNotificationType.ScanFailed, null);
                // A paper jam is reported as ScanFailed and followed by full cleanup, so no
                // ScanFinished reaches the caller afterwards; other event IDs are ignored.
                ImageNotificationEvent?.Invoke(this, imageEvent);

                // Cleanup
                HandleDeviceErrorDuringScan();
                return;
            }
        }

        /// <summary>
        /// Enables event listeners.
        /// </summary>
        /// <param name="device">Device to enable notifications for.</param>
        private void SubscribeToDeviceEvents(Device device)
        {
            // The core scan events are always subscribed; the async-event part may fail on its
            // own.
            device.ImageAcquiring += Device_ImageAcquiring;
            device.ImageAcquired += Device_ImageAcquired;
            device.ScanCompleted += Device_ScanCompleted;
            device.ScanCanceled += Device_ScanCanceled;
            device.ScanFailed += Device_ScanFailed;
            device.ScanFinished += Device_ScanFinished;
            try
            {
                // If registering async events throws, the AsyncEvent handler is not attached, and
                // the remaining handlers below are still added.
                RegisterDeviceEvents(device);
                // Async event, not supported by every driver
                device.AsyncEvent += Device_AsyncEvent;
            }
            catch (Exception ex)
            {
                Logging.WriteError("Unable to register device events.", ex);
            }
            device.UserInterfaceClosed += Device_UserInterfaceClosed;
            device.ImageAcquiringProgress += Device_ImageAcquiringProgress;
        }

        private void RegisterDeviceEvents(Device device)
        {
            // Devices without async-event support are left unchanged.
            if (device?.IsAsyncEventsSupported != true)
                return;
            var registerThese = new DeviceEventId[] { DeviceEventId.PaperJam };
            var available = device.GetSupportedAsyncEvents();
            // Only paper jam is requested, and only if the device offers it. Example: offered
            // [PaperJam, CheckBattery] gives [PaperJam]; offered none gives an empty array.
            device.AsyncEvents = available.Intersect(registerThese).ToArray();
        }

        /// <summary>
        /// Disables event listeners.
        /// </summary>
        /// <param name="device">Device to disable notifications for.</param>
        private void UnsubscribeFromDeviceEvents(Device device)
        {
            // Removing a handler that was never added is a no-op for C# events, so this is safe to
            // call from every cleanup path.
            device.ImageAcquiring -= Device_ImageAcquiring;
            device.ImageAcquired -= Device_ImageAcquired;
            device.ScanCompleted -= Device_ScanCompleted;
            device.ScanCanceled -= Device_ScanCanceled;
            device.ScanFailed -= Device_ScanFailed;
            device.ScanFinished -= Device_ScanFinished;
            device.AsyncEvent -= Device_AsyncEvent;
            try
            {
                // Clearing the async-event list may throw on some drivers; that is logged, and the
                // remaining handlers are still removed.
                ClearDeviceEvents(device);
            }
            catch (Exception ex)
            {
                Logging.WriteError("Unable to clear device events.", ex);
            }
            device.UserInterfaceClosed -= Device_UserInterfaceClosed;
            device.ImageAcquiringProgress -= Device_ImageAcquiringProgress;
        }

        private void ClearDeviceEvents(Device device)
        {
            if (device?.IsAsyncEventsSupported != true)
                return;
            // An empty array turns off all async events on the device.
            device.AsyncEvents = new DeviceEventId[] { };
        }
        #endregion

        #endregion

        #region Additional AQS methods

        /// <summary>
        /// Returns the device manager for a given name.
        /// </summary>
        private DeviceManager GetDeviceManager(string device)
        {
            // Is32Bit throws ArgumentException for unknown names, so this overload never returns a
            // manager for an unlisted device.
            bool is32bit = Is32Bit(device);
            return GetDeviceManager(is32bit);
        }

        /// <summary>
        /// Returns a device manager matching the pattern.
        /// Null is returned if there is no active manager.
        /// </summary>
        private DeviceManager GetDeviceManager(bool is32bit)
        {
            if (is32bit)
            {
                // May be null when 32-bit TWAIN was unavailable in a 64-bit process.
                return m_deviceManager32;
            }
            return m_deviceManager64;
        }

        /// <summary>
        /// Checks whether a device is 32bit.
        /// </summary>
        private bool Is32Bit(string scannerName)
        {
            // The 32-bit list is checked first; names from the two lists can't clash because of
            // the 64-bit suffix.
            if (m_scannerList32?.ContainsKey(scannerName) == true) return true;
            else if (m_scannerList64?.ContainsKey(scannerName) == true) return false;
            throw new ArgumentException(tr._("Scanner nicht registriert."));
        }

        /// <summary>
        /// Returns the specified device.
        /// </summary>
        private Device GetScanner(string scanner)
        {
            // Null, empty and whitespace names are rejected before any manager is touched.
            if (string.IsNullOrWhiteSpace(scanner))
            {
                throw new ArgumentNullException(tr._("Kein Scanner gewählt."));
            }

            // Opening one manager always comes after closing the other, so only one DSM session is
            // open. The 32-bit manager is used without a null check because this list is filled
            // only while that manager exists.
            if (m_scannerList32.ContainsKey(scanner))
            {
                // Close x64 and open x32
                if (m_deviceManager64 != null && m_deviceManager64.State != DeviceManagerState.Initial)
                {
                    // A 64-bit manager left open by an earlier 64-bit device is closed before the
                    // 32-bit one opens.
                    m_deviceManager64.Close();
                }
                if (m_deviceManager32.State != DeviceManagerState.Opened)
                {
                    // Opened only when needed, so repeated calls for devices of the same bitness
                    // keep the session.
                    m_deviceManager32.Open();
                }
                // Get x32 device
                return m_scannerList32[scanner];
            }
            else if (m_scannerList64.ContainsKey(scanner))
            {
                // Close x32 and open x64
                if (m_deviceManager32 != null && m_deviceManager32.State != DeviceManagerState.Initial)
                {
                    // Mirror case: the 32-bit manager is closed before the 64-bit one opens.
                    m_deviceManager32.Close();
                }
                if (m_deviceManager64.State != DeviceManagerState.Opened)
                {
                    // The 64-bit list is filled only while m_deviceManager64 exists, so it is not
                    // null here.
                    m_deviceManager64.Open();
                }
                // Get x64 device
                return m_scannerList64[scanner];
            }

            // No match
            throw new TwainDeviceException(tr._("Gewählter Scanner nicht gefunden."));
        }

        /// <summary>
        /// Sets device parameters for a given <see cref="TwainScannerSettings"/>.
        /// </summary>
        /// <param name="device">Device name.</param>
        /// <param name="set">Settings to set. If null, <see cref="CurrentSettings"/> are used.</param>
        /// <exception cref="TwainDeviceException">
        /// No device found, device is offline or adjustments have failed.
        /// </exception>
        private void SetDevice(string device, TwainScannerSettings set = null)
        {
            // Same name check as GetScanner, but without a message.
            if (string.IsNullOrWhiteSpace(device))
                throw new ArgumentNullException();
            Logging.WriteDebug("Applying device settings...");
            Logging.WriteDebug("Selected scanner: {0}", device);
            // The explicit argument wins, then a copy of CurrentSettings, then a copy of the
            // device defaults, which may start the capability probe. ScanImageAsync passes no
            // argument.
            TwainScannerSettings settings = null;
            if (set != null)
            {
                settings = set;
            }
            else if (CurrentSettings != null)
            {
                settings = new TwainScannerSettings(CurrentSettings);
            }
            else
            {
                Logging.WriteDebug("Using default settings.");
                settings = new TwainScannerSettings(GetDefaultSettings(device));
            }

            // Get device and update properties
            Device selected = GetScanner(device);
            try
            {
                // A closed device is opened; an open failure is wrapped in TwainDeviceException.
                if (selected.State == DeviceState.Closed)
                {
                    selected.Open();
                }
            }
            catch (Exception ex)
            {
                throw new TwainDeviceException(tr._(
                    "Geräteeinstellungen konnten nicht übernommen werden: " +
                    "Scanner konnte nicht geöffnet werden.", ex));
            }
            // Verify that device is open
            if (selected.State != DeviceState.Opened)
            {
                // Any state other than Opened after the open attempt stops here, and the state is
                // named in the message.
                throw new TwainDeviceException(tr._(
                    "Geräteeinstellungen konnten nicht übernommen werden: " +
                    "Scanner konnte nicht geöffnet werden (Zustand: '{0}').", selected.State.ToString()));
            }

            // Check if device is online/accessible
            bool isOnline = true;
            try
            {
                // Drivers that can't report online status are treated as online.
                isOnline = selected.Online;
            }
            catch (Exception ex)
            {
                Logging.WriteDebug("Access to online status failed.");
                Logging.WriteDebug(ex.Message);
                // Doesn't work, ignore state
            }

            if (!isOnline)
            {
                // A device reporting offline stops the whole setup before any capability is
                // changed.
                throw new InvalidOperationException(tr._(
                    "Geräteeinstellungen konnten nicht übernommen werden: " +
                    "Scanner nicht erreichbar."));
            }

            // Precondition: GetScannerCapabilities or GetDefaultSettings must already have run for
            // this device, otherwise setup fails here.
            TwainScannerOptions deviceOptions
                = m_scannerOptions.ContainsKey(device) ? m_scannerOptions[device] : null;
            if (deviceOptions == null)
            {
                throw new Exception(tr._(
                    "Geräteeinstellungen konnten nicht übernommen werden: " +
                    "Scannerparameter nicht gefunden."));
            }

            #region Page size
            try
            {
                // Page size uses up to three strategies in order: TWAIN 2 PageAutoSize, automatic
                // border detection, then a fixed standard size.
                bool pageAutoSizeSet = false;
                string pageAutoSizeErrorSummary = string.Empty;
                Logging.WriteDebug("Enabling automatic page size recoginition...");
                // Uses the TWAIN version flag chosen for this device's manager in Init.
                if (GetDeviceManager(device).IsTwain2Compatible)
                {
                    try
                    {
                        // Use TWAIN 2 capability
                        selected.PageAutoSize = PageAutoSize.Auto;
                        // No additional steps necessary
                        pageAutoSizeSet = true;
                    }
                    catch (TwainDeviceCapabilityException)
                    {
                        // A capability exception means PageAutoSize is unsupported and is only
                        // logged; any other error is kept and logged only if all automatic methods
                        // fail.
                        Logging.WriteDebug("PageAutoSize not supported. " +
                            "Falling back to AutomaticBorderDetecion capability...");
                    }
                    catch (Exception ex)
                    {
                        pageAutoSizeErrorSummary = string.Format("Error enabling PageAutoSize: {0}", ex.Message);
                    }
                }
                else
                {
                    Logging.WriteDebug("PageAutoSize not supported in a Twain 1.x environment. " +
                        "Falling back to AutomaticBorderDetecion capability...");
                }

                // No success with PageAutoSize, fall back to AutomaticBorderDetecion capability
                // Some drivers (mostly TWAIN 1.9) need this setting for blank page size recognition
                if (!pageAutoSizeSet)
                {
                    try
                    {
                        // Both capabilities must exist; they are then set together, so that
                        // undefined image size and border detection work as a pair.
                        DeviceCapability undefinedSizeCap =
                            selected.Capabilities.Find(DeviceCapabilityId.IUndefinedImageSize);
                        DeviceCapability autoBorderCap =
                            selected.Capabilities.Find(DeviceCapabilityId.IAutomaticBorderDetection);
                        if (undefinedSizeCap != null && autoBorderCap != null)
                        {
                            undefinedSizeCap.SetValue(true);
                            autoBorderCap.SetValue(true);
                            pageAutoSizeSet = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        pageAutoSizeErrorSummary = string.Format("Error setting AutomaticBorderDetecion: {0}", ex.Message);
                    }
                }

                // Fall back to standard page sizes
                if (!pageAutoSizeSet)
                {
                    // Fixed size fallback: A4 is preferred, then US Letter. If the supported sizes
                    // can't be read, the list stays empty and no size is set.
                    Logging.WriteInfo("Automatic page size recognition not supported.");
                    if (!string.IsNullOrWhiteSpace(pageAutoSizeErrorSummary))
                    {
                        Logging.WriteDebug(pageAutoSizeErrorSummary);
                    }

                    PageSize[] supportedSizes = Array.Empty<PageSize>();
                    try
                    {
                        supportedSizes = selected.GetSupportedPageSizes();
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteDebug("Error accessing supported page sizes: {0}", ex.Message);
                    }

                    if (supportedSizes.Contains(PageSize.A4))
                    {
                        Logging.WriteInfo("Setting page size to A4.");
                        selected.PageSize = PageSize.A4;
                    }
                    else if (supportedSizes.Contains(PageSize.UsLetter))
                    {
                        Logging.WriteInfo("Setting page size to US Letter.");
                        selected.PageSize = PageSize.UsLetter;
                    }
                    else
                    {
                        Logging.WriteWarn("Page size could not be set.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.WriteWarn("Page size could not be set.");
                Logging.WriteException(ex);
            }

            // Both names are only logged; a failure reading either leaves "N/A".
            string resultNamePageAutoSize = "N/A";
            string resultNameAutoSize = "N/A";
            try
            {
                resultNamePageAutoSize = Enum.GetName(typeof(PageAutoSize), selected.PageAutoSize);
            }
            catch { }
            try
            {
                DeviceCapability autoSizeCap =
                    selected.Capabilities.Find(DeviceCapabilityId.IAutoSize);
                if (autoSizeCap != null)
                {
                    // A missing value becomes -1, which falls to "Unknown"; the three constants
                    // match the raw values TWAIN uses for None, Auto and Current.
                    switch(autoSizeCap.GetValue()?.GetAsUInt16() ?? -1)
                    {
                        case TWAS_NONE:
                            resultNameAutoSize = "None";
                            break;
                        case TWAS_AUTO:
                            resultNameAutoSize = "Auto";
                            break;
                        case TWAS_CURRENT:
                            resultNameAutoSize = "Current";
                            break;
                        default:
                            resultNameAutoSize = "Unknown";
                            break;
                    }
                }
            }
            catch { }

            Logging.WriteDebug("PageAutoSize: {0}/{1} (raw)", resultNamePageAutoSize, resultNameAutoSize);
            Logging.WriteDebug("Current page size: {0}", selected.PageSize);
            #endregion Page size

            #region Page source selection

            #region ADF page source
            // Set page source (order of priority: ADF, Flatbed)
            bool pageSourceSet = false;
            // WIA-backed drivers skip all feeder handling by marking the page source as already
            // set.
            if (selected.Info.IsWIA)
            {
                // Three-step initialization process (flatbed, ADF, duplex)
                // cannot be compared to TWAIN usage
                pageSourceSet = true;
                Logging.WriteDebug("Using WIA driver: ADF disabled.");
            }

            try
            {
                if (!pageSourceSet)
                {
                    // Feeder interface path: the feeder is enabled first, then kept only if paper
                    // is detected or no flatbed exists.
                    if (selected.HasFeeder)
                    {
                        Logging.WriteDebug("ADF found.");
                        var feeder = selected.DocumentFeeder;
                        // Enable page source
                        feeder.Enabled = true;
                        // With paper detected in the feeder, the transfer count is unlimited so
                        // the driver keeps scanning until the feeder is empty, and AutoFeed is
                        // tried on top.
                        if (feeder.PaperDetectable && feeder.Loaded)
                        {
                            // Allow driver to scan as many pages as the document feeder can hold
                            selected.XferCount = -1;
                            try
                            {
                                // Use automatic page source when loaded
                                feeder.AutoFeed = true;
                            }
                            catch
                            {
                                Logging.WriteDebug("AutoFeed not supported.");
                            }

                        }
                        else if (selected.HasFlatbed)
                        {
                            // With an empty feeder and a flatbed present, the feeder is disabled
                            // again so the flatbed is scanned.
                            feeder.Enabled = false;
                        }
                        Logging.WriteDebug("Loading recognition available: {0}", feeder.PaperDetectable);
                        Logging.WriteInfo("ADF active: {0}", feeder.Enabled);
                        // The page source counts as set once the feeder was handled, whether it
                        // ended enabled or not.
                        pageSourceSet = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.WriteDebug("Error accessing document feeder control: {0}", ex.Message);
            }
            #endregion ADF page source

            #region ADF page source, fallback for older devices
            // Capability fallback for drivers whose feeder interface failed or that report no
            // feeder.
            if (!pageSourceSet)
            {
                Logging.WriteDebug("Document feeder interaction not supported. Falling back to device capabilities...");
                try
                {
                    var feeder = selected.Capabilities.Find(DeviceCapabilityId.FeederEnabled);
                    var feederLoaded = selected.Capabilities.Find(DeviceCapabilityId.FeederLoaded);
                    bool feederAvailable = false;
                    bool feederIsEnabled = false;
                    if (feeder != null)
                    {
                        // Try to enabled feeder
                        try
                        {
                            // Whether the feeder can be enabled is what tells that an ADF exists;
                            // a failing set means none.
                            feeder.SetValue(true);
                            feederAvailable = true;
                            Logging.WriteDebug("ADF found.");
                        }
                        catch
                        {
                            Logging.WriteDebug("No ADF available.");
                        }
                        if (feederAvailable)
                        {
                            if (feederLoaded != null)
                            {
                                try
                                {
                                    // Holds the loaded state of the feeder; only a loaded feeder
                                    // keeps it enabled.
                                    feederIsEnabled = feederLoaded.GetCurrentValue().GetAsBool();
                                }
                                catch (Exception ex)
                                {
                                    Logging.WriteDebug(
                                        "Error accessing feeder load status: {0}", ex.Message);
                                }
                            }
                            else
                            {
                                Logging.WriteDebug("Automatic loading recognition not supported.");
                            }
                        }
                        // A loaded feeder gives an unlimited transfer count; otherwise the feeder
                        // is switched off again if it exists.
                        if (feederIsEnabled)
                        {
                            selected.XferCount = -1;
                        }
                        else if (feeder != null)
                        {
                            try
                            {
                                feeder.SetValue(false);
                            }
                            catch
                            {
                                Logging.WriteDebug("ADF cannot be disabled.");
                            }
                        }
                    }
                    // Reached even when the FeederEnabled capability is missing, so the page
                    // source counts as set unless an exception skipped this line.
                    pageSourceSet = true;
                    Logging.WriteDebug("Loading recognition available: {0}", feederLoaded != null);
                    Logging.WriteInfo("ADF active: {0}", feederIsEnabled);
                }
                catch (Exception ex)
                {
                    Logging.WriteDebug("Error accessing document feeder capabilities: {0}", ex.Message);
                }

            }
            #endregion ADF page source, fallback for older devices

            if (!pageSourceSet)
            {
                Logging.WriteWarn("Unable to select page source.");
            }
            #endregion Page source selection

            #region Duplex
            // Duplex parameters
            bool useDuplex = settings.UseDuplexScanning;
            Logging.WriteDebug("Duplex setting: {0}", useDuplex);
            // Duplex is skipped only when duplex is wanted and no page source was chosen; turning
            // duplex off is still attempted.
            if (useDuplex && !pageSourceSet)
            {
                Logging.WriteInfo("Unable to apply duplex setting: Page source not set.");
            }
            else
            {
                bool duplexSet = false;
                try
                {
                    // The interface path applies only with an enabled feeder.
                    if (selected.HasFeeder && selected.DocumentFeeder.Enabled)
                    {
                        // Skip setting DuplexMode - not compatible with some drivers
                        if (!useDuplex || selected.DocumentFeeder.DuplexMode != DuplexMode.NotSupported)
                        {
                            // Turning duplex off is always written; turning it on only when the
                            // feeder reports duplex support.
                            selected.DocumentFeeder.DuplexEnabled = useDuplex;
                            duplexSet = true;
                            Logging.WriteDebug("Duplex mode enabled: {0}", selected.DocumentFeeder.DuplexEnabled);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteDebug("Error accessing duplex control: {0}", ex.Message);
                }

                if (!duplexSet)
                {
                    // Fall back to capabilities, especially older devices
                    Logging.WriteDebug("Setting duplex properties via device capabilities...");
                    try
                    {
                        var feeder = selected.Capabilities.Find(DeviceCapabilityId.FeederEnabled);
                        // Capability path: duplex is only changed while the FeederEnabled
                        // capability reads true.
                        if (feeder?.GetCurrentValue().GetAsBool() != true)
                        {
                            Logging.WriteDebug("Duplex mode not set: ADF not enabled.");
                        }
                        else
                        {
                            var duplexMode = selected.Capabilities.Find(DeviceCapabilityId.Duplex).GetValue();
                            var duplexEnable = selected.Capabilities.Find(DeviceCapabilityId.DuplexEnabled);
                            if (duplexEnable != null)
                            {
                                // Writes the wanted duplex state and logs the value read back from
                                // the device.
                                duplexEnable.SetValue(useDuplex);
                                Logging.WriteDebug("Duplex mode enabled: {0}", duplexEnable.GetCurrentValue().GetAsBool());
                            }
                            else
                            {
                                Logging.WriteDebug("Duplex mode not supported.");
                            }
                                
                        }
                        // Marked as handled even when the feeder is disabled or DuplexEnabled is
                        // missing, so the warning below appears only after an exception.
                        duplexSet = true;
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteDebug("Error accessing duplex capabilities: {0}", ex.Message);
                    }
                }
                if (!duplexSet)
                {
                    Logging.WriteWarn("Unable to apply duplex settings.");
                }
            }
            #endregion Duplex

            #region Blank filter
            // Blank filter
            try
            {
                bool filterBlankPages = settings.FilterEmptyPages;
                Logging.WriteDebug("Filter blank pages: {0}", filterBlankPages);
                DeviceCapability c = selected.Capabilities.Find(DeviceCapabilityId.IAutoDiscardBlankPages);
                // The hardware filter is used only when the capability exists and allows setting;
                // otherwise only the software check in Device_ImageAcquired filters pages.
                if (c != null && c.UsageMode.HasFlag(Vintasoft.WpfTwain.DeviceCapabilityUsageMode.Set))
                {
                    // On means automatic discarding and off means discarding disabled, using the
                    // TWAIN raw values.
                    c.SetValue(filterBlankPages ? TWBP_AUTO : TWBP_DISABLE);
                }
                else
                {
                    Logging.WriteWarn(
                        "Filtering blank pages not supported by scanner; using software solution.");
                }
            }
            catch (Exception ex)
            {
                Logging.WriteWarn(
                    "Filtering blank pages not supported by scanner; using software solution.");
                Logging.WriteException(ex);
            }
            #endregion Blank filter

            #region DPI
            bool dpiSet = false;

            // Resolution
            Vintasoft.WpfTwain.Resolution dpiSetting = settings.Twain_DpiSetting;
            // The requested resolution is applied only if it appears in the cached DPI options.
            if (dpiSetting != null && deviceOptions.Twain_AvailableDpi != null)
            {
                Logging.WriteDebug("Selected DPI setting: {0}", dpiSetting);
                // Uses Resolution equality, so the units and both axes must match a cached entry.
                if (deviceOptions.Twain_AvailableDpi.Contains(dpiSetting))
                {
                    try
                    {
                        selected.Resolution = dpiSetting;
                        dpiSet = true;
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteWarn("Selected resolution could not be applied.");
                        Logging.WriteException(ex);
                    }
                }
                else
                {
                    Logging.WriteWarn(
                        "Selected resolution could not be applied: " +
                        "Resolution '{0}' not supported by scanner.", dpiSetting);
                }
            }
            // Fallback chain: lowest cached option first, then the device's own default.
            if (!dpiSet)
            {
                if (dpiSetting == null)
                {
                    Logging.WriteDebug("No DPI setting selected.");
                }
                if (deviceOptions.Twain_AvailableDpi?.Any() == true)
                {
                    Logging.WriteDebug("Fallback: Setting lowest compatible resolution.");
                    try
                    {
                        // AvailableDpi is ordered ascendingly, first is lowest.
                        selected.Resolution = deviceOptions.Twain_AvailableDpi.First();
                        // Reached only if the assignment above did not throw.
                        dpiSet = true;
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteDebug("Fallback resolution could not be applied: {0}", ex.Message);
                    }
                }
                else
                {
                    Logging.WriteDebug("No compatible resolution found.");
                }
                // Try to set device default instead
                if (!dpiSet)
                {
                    Logging.WriteDebug("Fallback: Setting device default resolution.");
                    try
                    {
                        // The device default is used only when both axes have one and they are
                        // equal. Example: 300/300 is applied; 300/600 is logged and skipped.
                        float? hDpi = GetRawCapabilityDefault(
                            selected, DeviceCapabilityId.IXResolution)?.GetAsFloat();
                        float? vDpi = GetRawCapabilityDefault(
                            selected, DeviceCapabilityId.IYResolution)?.GetAsFloat();
                        if (hDpi.HasValue && vDpi.HasValue && hDpi == vDpi)
                        {
                            selected.Resolution = new Vintasoft.WpfTwain.Resolution(
                                hDpi.Value, vDpi.Value);
                        }
                        else
                        {
                            Logging.WriteDebug("No suitable default resolution found.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteDebug("Fallback resolution could not be applied: {0}", ex.Message);
                    }
                }
            }
            // Failing every DPI step is only a warning; the scan still goes ahead at whatever
            // resolution the device has.
            if (!dpiSet)
            {
                Logging.WriteWarn(
                    "Resolution could not be set. This might result in unexpected behaviour. " +
                    "Consider using the driver GUI.");
            }
            try
            {
                Logging.WriteDebug("Current DPI setting: {0}", selected.Resolution);
            }
            catch { }
            #endregion DPI

            #region Color
            bool colorSet = false;
            // Null means no color was chosen; the fallback below still runs.
            PixelType? pxt = settings.Twain_ColorSetting;
            if (pxt != null)
            {
                Logging.WriteDebug("Selected color setting: {0}",
                    pxt.GetValueOrDefault().ToString());
                // Check if supported
                if (deviceOptions.Twain_AvailableColorTypes?.Contains(pxt.Value) == true)
                {
                    try
                    {
                        // Applied only when the cached color types include the request, so
                        // unsupported values never reach the driver.
                        selected.PixelType = pxt.Value;
                        colorSet = true;
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteWarn("Color settings could not be applied.");
                        Logging.WriteException(ex);
                    }
                }
                else
                {
                    Logging.WriteWarn(
                        "Color settings could not be applied: " +
                        "Selected color setting '{0}' not supported by scanner.", pxt.GetValueOrDefault().ToString());
                }
            }
            else
            {
                Logging.WriteDebug("No color setting selected.");
            }

            // Fallback: a compatible current color is kept; otherwise the first cached type, the
            // lowest enum value, is set.
            if (!colorSet && deviceOptions.Twain_AvailableColorTypes?.Any() == true)
            {
                try
                {
                    if (deviceOptions.Twain_AvailableColorTypes.Contains(selected.PixelType))
                    {
                        Logging.WriteDebug("Fallback: Keeping current color {0}.",
                            selected.PixelType.ToString());
                        colorSet = true;
                    }
                    else
                    {
                        Logging.WriteDebug("Fallback: Setting first compatible color.");
                        selected.PixelType = deviceOptions.Twain_AvailableColorTypes.First();
                        colorSet = true;
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteDebug("Fallback color could not be applied: {0}", ex);
                }
            }
            // As with DPI, failing to set color is only a warning.
            if (!colorSet)
            {
                Logging.WriteWarn(
                    "Color could not be set. This might result in unexpected behaviour. " +
                    "Consider using the driver GUI.");
            }
            #endregion Color

            #region Additional parameters
            Logging.WriteDebug("Checking color setting...");
            // The color is read back from the device, because the threshold, brightness and
            // contrast choices below depend on what the device actually uses.
            PixelType? actualPixelType = null;
            try
            {
                actualPixelType = selected.PixelType;
                Logging.WriteDebug("Current color setting: {0}", actualPixelType);
            }
            catch (Exception ex)
            {
                Logging.WriteDebug("Color setting could not be retrieved: {0}", ex.Message);
            }

            #region Threshold
            // Threshold applies only to black and white, and only when a color was set and could
            // be read back.
            if (colorSet && actualPixelType != null)
            {
                if (actualPixelType == PixelType.BlackWhite)
                {
                    Logging.WriteDebug("Setting threshold...");
                    try
                    {
                        Logging.WriteDebug("Selected value: {0}", settings.Twain_Threshold);
                        if (deviceOptions == null ||
                            deviceOptions.Twain_ThresholdValues?.Any() != true)
                        {
                            Logging.WriteDebug("Scanner does not support threshold.");
                        }
                        else if (settings.Twain_Threshold < deviceOptions.Twain_ThresholdSpectrum.Item1 ||
                            settings.Twain_Threshold > deviceOptions.Twain_ThresholdSpectrum.Item2)
                        {
                            Logging.WriteDebug("Selected threshold value is out of bounds.");
                        }
                        else
                        {
                            int index = 0;
                            // Picks the first cached value not below the request. Example: values
                            // [0, 64, 128, 192, 255] and request 100 stop at index 2, giving 128.
                            while (deviceOptions.Twain_ThresholdValues[index] < settings.Twain_Threshold &&
                                index < deviceOptions.Twain_ThresholdValues.Length)
                            {
                                ++index;
                            }
                            // Threshold mode is switched on before the threshold value is written.
                            selected.BitDepthReductionMode = BitDepthReductionMode.Threshold;
                            selected.Threshold = deviceOptions.Twain_ThresholdValues[index];
                            Logging.WriteDebug("Current threshold: {0}", selected.Threshold);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteWarn("Threshold settings could not be applied.");
                        Logging.WriteException(ex);
                    }
                }
                else
                {
                    Logging.WriteDebug("Threshold not set: " +
                        "Scanner color not set to B/W");
                }
            }
            else
            {
                Logging.WriteDebug("Threshold not set: Scanner color not set.");
            }
            #endregion Threshold

            #region Brightness
            if (colorSet && actualPixelType != null)
            {
                // Brightness is set for any color except black and white, or for black and white
                // when the device has no threshold values.
                if (actualPixelType != PixelType.BlackWhite ||
                    deviceOptions.Twain_ThresholdValues?.Any() != true)
                {
                    if (actualPixelType == PixelType.BlackWhite)
                        Logging.WriteDebug("Fallback: Setting brightness...");
                    else Logging.WriteDebug("Setting brightness...");
                    try
                    {
                        Logging.WriteDebug("Selected value: {0}", settings.Twain_Brightness);
                        if (deviceOptions == null ||
                            deviceOptions.Twain_BrightnessValues?.Any() != true)
                        {
                            Logging.WriteDebug("Scanner does not support brightness.");
                        }
                        else if (settings.Twain_Brightness < deviceOptions.Twain_BrightnessSpectrum.Item1 ||
                            settings.Twain_Brightness > deviceOptions.Twain_BrightnessSpectrum.Item2)
                        {
                            Logging.WriteDebug("Selected brightness value is out of bounds.");
                        }
                        else
                        {
                            int index = 0;
                            // Same search as threshold: the first cached brightness value that is
                            // not below the request.
                            while (deviceOptions.Twain_BrightnessValues[index] < settings.Twain_Brightness &&
                                index < deviceOptions.Twain_BrightnessValues.Length)
                            {
                                ++index;
                            }
                            selected.Brightness = deviceOptions.Twain_BrightnessValues[index];
                            Logging.WriteDebug("Current brightness: {0}", selected.Brightness);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteWarn("Brightness settings could not be applied.");
                        Logging.WriteException(ex);
                    }
                }
                else
                {
                    Logging.WriteDebug("Brightness not set: " +
                        "Scanner color set to B/W");
                }
            }
            else
            {
                Logging.WriteDebug("Brightness not set: Scanner color not set.");
            }
            #endregion Brightness

            #region Contrast
            if (colorSet && actualPixelType != null)
            {
                // Contrast is set only for color and gray modes, never for black and white.
                if (actualPixelType != PixelType.BlackWhite)
                {
                    Logging.WriteDebug("Setting contrast...");
                    try
                    {
                        Logging.WriteDebug("Selected value: {0}", settings.Twain_Contrast);
                        if (deviceOptions == null ||
                            deviceOptions.Twain_ContrastValues?.Any() != true)
                        {
                            Logging.WriteDebug("Scanner does not support contrast.");
                        }
                        else if (settings.Twain_Contrast < deviceOptions.Twain_ContrastSpectrum.Item1 ||
                            settings.Twain_Contrast > deviceOptions.Twain_ContrastSpectrum.Item2)
                        {
                            Logging.WriteDebug("Selected contrast value is out of bounds.");
                        }
                        else
                        {
                            int index = 0;
                            // Same search: the first cached contrast value not below the request.
                            while (deviceOptions.Twain_ContrastValues[index] < settings.Twain_Contrast &&
                                index < deviceOptions.Twain_ContrastValues.Length)
                            {
                                ++index;
                            }
                            selected.Contrast = deviceOptions.Twain_ContrastValues[index];
                            Logging.WriteDebug("Current contrast: {0}", selected.Contrast);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteWarn("Contrast settings could not be applied.");
                        Logging.WriteException(ex);
                    }
                }
                else
                {
                    Logging.WriteDebug("Contrast not set: " +
                        "Scanner color set to B/W");
                }
            }
            else
            {
                Logging.WriteDebug("Contrast not set: Scanner color not set.");
            }
            #endregion Contrast
            #endregion Additional parameters
        }
        #endregion


        #region Dispose logic
        /// <summary>
        /// Dispose managed ressources.
        /// </summary>
        /// <param name="disposing">
        /// True if called by Dispose(). False when called by the
        /// finalizer thread (if implemented).
        /// </param>
        private void Dispose(bool disposing)
        {
            // Runs once; later calls only find disposedValue already set.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Force cancel if currently scanning
                    if (m_currentDevice != null)
                    {
                        // Subscribers of a running scan get a final ScanFinished before the event
                        // is cleared, the same last notification as a normal scan end.
                        ImageNotificationEventArgs imageEvent = new ImageNotificationEventArgs(
                            ImageNotificationType.ScanFinished, null);
                        ImageNotificationEvent?.Invoke(this, imageEvent);
                        ImageNotificationEvent = null;
                        try
                        {
                            // Handlers are removed so that no events reach this disposed manager;
                            // the device itself is scheduled for disposal below with the rest.
                            UnsubscribeFromDeviceEvents(m_currentDevice);
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                        }
                        m_currentDevice = null;
                    }

                    if (m_scannerList32?.Values?.Any() == true)
                    {
                        // Device objects are handed to the shared disposal container instead of
                        // being disposed at once; ToArray takes a snapshot of the values.
                        foreach (Device d in m_scannerList32.Values.ToArray())
                        {
                            TwainDisposalContainer.Instance.ScheduleDisposal(
                                TwainDisposableFactory.GetDisposeWrapper(d));
                        }
                    }
                    if (m_scannerList64?.Values?.Any() == true)
                    {
                        foreach (Device d in m_scannerList64.Values.ToArray())
                        {
                            TwainDisposalContainer.Instance.ScheduleDisposal(
                                TwainDisposableFactory.GetDisposeWrapper(d));
                        }
                    }

                    if (m_deviceManager32 != null)
                    {
                        // Managers are scheduled after their devices, so the devices are queued
                        // first.
                        TwainDisposalContainer.Instance.ScheduleDisposal(
                            TwainDisposableFactory.GetDisposeWrapper(m_deviceManager32));
                    }
                    if (m_deviceManager64 != null)
                    {
                        TwainDisposalContainer.Instance.ScheduleDisposal(
                            TwainDisposableFactory.GetDisposeWrapper(m_deviceManager64));
                    }

                    // Might not complete, but at least schedule them
                    if (TwainEnvironment.IsDebuggingEnabled)
                    {
                        // Logging set through LoggingPath is switched off, while m_loggingPath
                        // keeps its last value.
                        TwainEnvironment.DisableDebugging();
                    }
                }

                // Set even when disposing is false, so no later call schedules anything again.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Managed disposal only; this class defines no finalizer.
            Dispose(true);
        }
        #endregion
    }
}
