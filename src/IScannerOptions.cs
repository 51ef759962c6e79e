using System;
using System.Collections.Generic;

namespace MelnoTec.Scanning.ScanConnect;

/// <summary>
///     Stellt die Fähigkeiten eines Scanners bereit.
/// </summary>
public interface IScannerOptions
{
    /// <summary>
    ///     Gibt an, ob der Scanner einen Einzug hat.
    /// </summary>
    bool HasFeeder { get; }

    /// <summary>
    ///     Gibt an, ob der Scanner beidseitig scannen kann.
    /// </summary>
    bool IsDuplexCapable { get; }

    /// <summary>
    ///     Die verfügbaren Auflösungen in DPI.
    /// </summary>
    IEnumerable<float> AvailableDpi { get; }

    /// <summary>
    ///     Der kleinste und der größte Helligkeitswert.
    /// </summary>
    Tuple<float, float> BrightnessSpectrum { get; }

    /// <summary>
    ///     Der kleinste und der größte Kontrastwert.
    /// </summary>
    Tuple<float, float> ContrastSpectrum { get; }

    /// <summary>
    ///     Der kleinste und der größte Schwellwert.
    /// </summary>
    Tuple<float, float> ThresholdSpectrum { get; }
}
