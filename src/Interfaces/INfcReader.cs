namespace PrisaVan.Interfaces;

/// <summary>
/// Interface für NFC-Lesegeräte, um UID zu empfangen
/// </summary>
public interface INfcReader
{
    /// <summary>
    /// Aktueller ausgelesene UID-Wert
    /// </summary>
    string CurrentSerial { get; }

    /// <summary>
    /// Zeigt an, ob ein NFC-Lesegerät am PC angeschlossen ist
    /// </summary>
    bool HaveCardReader { get; }

    /// <summary>
    /// Starten der Lesegeräte-Überwachung
    /// </summary>
    void Start();

    /// <summary>
    /// Stoppen der Lesegeräte-Überwachung
    /// </summary>
    void Stop();

    /// <summary>
    /// Aktiver Betriebsmodus des Lesegeräts: "Brp", "KeyboardEmulation" oder "Unknown".
    /// Default: "Unknown" (kein Mode-Concept auf dem Reader-Treiber, z.B. UART-NFCReader).
    /// Implementierungen überschreiben das bei aktiver Tastatur-Emulation.
    /// </summary>
    public string ReaderMode { get => "Unknown"; }

    /// <summary>
    /// Wechselt ein NFC-Lesegerät in den Tastatur-Emulation-Modus.
    /// Default: kein-Op (Modelle ohne BRP-Mode-Concept lehnen LANG2=00 ab und
    /// müssen ihr Kodier-IC nativ in Tastatur-Modus konfiguriert haben — kein Re-Switch nötig).
    /// </summary>
    /// <returns>true nur wenn die Implementierung den LANG2=00-Set-Befehl sendet und ACK kommt</returns>
    public Task<bool> SwitchToKeyboardModeAsync() => Task.FromResult(false);

    /// <summary>
    /// Wechselt ein NFC-Lesegerät in den BRP-Modus.
    /// Default: kein-Op. Implementierungen ohne BRP-Support lassen den Default.
    /// </summary>
    /// <returns>true nur wenn die Implementierung den LANG2=01-Set-Befehl sendet und ACK kommt</returns>
    public Task<bool> SwitchToBrpModeAsync() => Task.FromResult(false);
}
