using System;

namespace MelnoTec.Scanning.ScanConnect;

/// <summary>
///     Stellt eine Ausnahme für einen nicht zulässigen Status des Scanners bereit.
/// </summary>
public class ScannerStateException : Exception
{
    /// <summary>
    ///     Initialisiert eine neue Instanz der <see cref="ScannerStateException" />-Klasse.
    /// </summary>
    /// <param name="message">Eine Fehlermeldung.</param>
    public ScannerStateException(string message) : base(message)
    {
    }

    /// <summary>
    ///     Initialisiert eine neue Instanz der <see cref="ScannerStateException" />-Klasse.
    /// </summary>
    /// <param name="message">Eine Fehlermeldung.</param>
    /// <param name="inner">Eine mit der Ausnahme verbundene Stammausnahme.</param>
    public ScannerStateException(string message, Exception inner) : base(message, inner)
    {
    }
}
