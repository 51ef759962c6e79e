namespace MelnoTec.Scanning.ScanConnect;

/// <summary>
///     Gibt den Typ einer <see cref="ImageNotificationEventArgs" />-Benachrichtigung an.
/// </summary>
public enum ImageNotificationType
{
    /// <summary>
    ///     Ein Bild wird gleich empfangen.
    /// </summary>
    ImageAcquiring,

    /// <summary>
    ///     Ein Bild wurde empfangen.
    /// </summary>
    ImageAcquired,

    /// <summary>
    ///     Der Scanvorgang wurde abgeschlossen.
    /// </summary>
    ScanCompleted,

    /// <summary>
    ///     Der Scanvorgang wurde abgebrochen.
    /// </summary>
    ScanCancelled,

    /// <summary>
    ///     Der Scanvorgang ist fehlgeschlagen.
    /// </summary>
    ScanFailed,

    /// <summary>
    ///     Der Scanvorgang ist beendet (mit oder ohne Fehler); die letzte Benachrichtigung.
    /// </summary>
    ScanFinished,
}
