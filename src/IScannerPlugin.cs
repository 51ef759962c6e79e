using System;
using System.Collections.Generic;

namespace MelnoTec.Scanning.ScanConnect;

/// <summary>
///     Stellt die Schnittstelle bereit, über die eine Anwendung ein Scanner-Plug-in verwendet.
/// </summary>
public interface IScannerPlugin
{
    /// <summary>
    ///     Der Pfad der Protokolldatei des Scannertreibers.
    /// </summary>
    string LoggingPath { get; set; }

    /// <summary>
    ///     Die Namen der verfügbaren Scanner.
    /// </summary>
    ICollection<string> DeviceList { get; }

    /// <summary>
    ///     Die Einstellungen für den nächsten Scanvorgang.
    /// </summary>
    IScannerSettings CurrentSettings { get; set; }

    /// <summary>
    ///     Gibt an, ob das Plug-in initialisiert ist und Scanner gefunden hat.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    ///     Gibt die Fähigkeiten eines Scanners zurück.
    /// </summary>
    /// <param name="device">Der Name des Scanners.</param>
    IScannerOptions GetScannerCapabilities(string device);

    /// <summary>
    ///     Gibt die Standardeinstellungen eines Scanners zurück.
    /// </summary>
    /// <param name="device">Der Name des Scanners.</param>
    IScannerSettings GetDefaultSettings(string device);

    /// <summary>
    ///     Initialisiert das Plug-in.
    /// </summary>
    /// <param name="initParams">Ein Fenster oder ein Fensterhandle der Anwendung.</param>
    void Init(params object[] initParams);

    /// <summary>
    ///     Aktualisiert die Liste der Scanner.
    /// </summary>
    void RefreshDevices();

    /// <summary>
    ///     Startet einen Scanvorgang, der seine Benachrichtigungen an den Handler sendet.
    /// </summary>
    /// <param name="notificationHandler">Der Empfänger der Benachrichtigungen.</param>
    /// <param name="scannerName">Der Name des Scanners.</param>
    /// <param name="settings">
    ///     Die Einstellungen; bei <c>null</c> gelten <see cref="CurrentSettings" />.
    /// </param>
    /// <returns><c>true</c>, wenn der Scanvorgang gestartet wurde.</returns>
    bool ScanImageAsync(EventHandler<ImageNotificationEventArgs> notificationHandler, string scannerName,
        IScannerSettings settings = null);

    /// <summary>
    ///     Bricht den laufenden Scanvorgang ab.
    /// </summary>
    void CancelScan();
}
