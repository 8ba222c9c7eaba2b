namespace PrisaVan.Services.DeviceBridge;

/// <summary>Eine serielle Leitung der Geraete-Bruecke, austauschbar fuer Tests.</summary>
public interface ISerialLink : System.IDisposable
{
    /// <summary>Vom Geraet empfangene Bytes.</summary>
    event System.Action<byte[]>? Empfangen;

    /// <summary>Die Leitung ist abgerissen; der Text nennt den Grund.</summary>
    event System.Action<string>? Abgerissen;

    /// <summary><c>true</c>, solange die Leitung offen und nicht abgerissen ist.</summary>
    bool IsOpen { get; }

    /// <summary>Oeffnet den Port mit Baudrate, Datenbits, Paritaet ("N", "E", "O", "M", "S") und Stoppbits.</summary>
    void Open(string port, int baud, int bits, string parity, int stop);

    /// <summary>Schreibt Bytes auf die Leitung.</summary>
    void Write(byte[] daten);
}
