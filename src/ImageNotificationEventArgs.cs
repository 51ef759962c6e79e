using System;

namespace MelnoTec.Scanning.ScanConnect;

/// <summary>
///     Stellt die Ereignisklasse für das Ereignis <see cref="ScanControl.ImageNotification" />
///     bereit.
/// </summary>
public class ImageNotificationEventArgs : EventArgs
{
    /// <summary>
    ///     Initialisiert eine neue Instanz der
    ///     <see cref="ImageNotificationEventArgs" />-Klasse.
    /// </summary>
    /// <param name="type">
    ///     Ein <see cref="ImageNotificationType" />-Wert, der den Typ der Benachrichtigung
    ///     angibt.
    /// </param>
    /// <param name="imageData">
    ///     Der empfangene Inhalt (falls es sich um eine Benachrichtigung über ein
    ///     empfangenes Bild handelt).
    /// </param>
    public ImageNotificationEventArgs(ImageNotificationType type, byte[] imageData = null)
    {
        // Only the notification type is always set; ImageData stays null unless the caller passes
        // bytes, so handlers must check for null before reading it even when the type suggests an
        // image.
        NotificationType = type;
        // The array reference is stored as given, so the caller and every handler share the same
        // buffer.
        ImageData = imageData;
    }

    /// <summary>
    ///     Der empfangene Inhalt.
    /// </summary>
    public byte[] ImageData { get; }

    /// <summary>
    ///     Der Typ der empfangenen Benachrichtigung.
    /// </summary>
    public ImageNotificationType NotificationType { get; }
}
