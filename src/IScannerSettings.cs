using Vintasoft.WpfTwain;

namespace MelnoTec.Scanning.ScanConnect;

/// <summary>
///     Stellt die Einstellungen für einen Scanvorgang bereit.
/// </summary>
public interface IScannerSettings
{
    /// <summary>
    ///     Gibt an, ob beidseitig gescannt wird.
    /// </summary>
    bool UseDuplexScanning { get; }

    /// <summary>
    ///     Gibt an, ob leere Seiten herausgefiltert werden.
    /// </summary>
    bool FilterEmptyPages { get; }

    /// <summary>
    ///     Gibt an, ob die Oberfläche des Scannertreibers verwendet wird.
    /// </summary>
    bool UseDriverGui { get; }

    /// <summary>
    ///     Gibt an, ob die native Übertragung verwendet wird (<c>null</c>: automatisch).
    /// </summary>
    bool? NativeTransferMode { get; }

    /// <summary>
    ///     Die JPEG-Qualität der Bilder (<c>null</c>: TIFF).
    /// </summary>
    int? CompressionQuality { get; }

    /// <summary>
    ///     Die Farbeinstellung.
    /// </summary>
    PixelType? ColorSetting { get; }
}
